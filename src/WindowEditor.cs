/*
 * Edits a fixed number of rectangular windows over the input picture, measured in input-picture
 * pixels, through a drag canvas, numeric fields and chips. The caller's build delegate turns each
 * window into a device command. Edits are stored under settingsKey with X rounded to even, and in
 * live mode they are sent after a 450 ms pause for field edits or at once for canvas commits.
 * After LayoutChanged, sends are held until the settle time passes, and then the latest held send
 * runs once. A source-size change rescales every window, and optional bezel sliders rebuild the
 * grid with gaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Vwp19Control {

public sealed class WindowEditor : Card {
    readonly MainForm app;
    public readonly WindowCanvas Canvas = new WindowCanvas();
    readonly bool withAngle;
    readonly string settingsKey;
    readonly Func<int,Win,string> build;   // item number, geometry -> command
    readonly Chip[] chips;
    readonly NumericUpDown nx, ny, nw, nh, na;
    readonly CheckBox live;
    readonly ComboBox sourceSize;
    readonly Timer debounce = new Timer { Interval = 450 };
    /// <summary>
    /// Sets how many windows, from 1 up to Windows.Length, are shown on the canvas and as chips.
    /// </summary>
    int visible;
    int edited; // the window whose field edit the debounce timer is to send
    /// <summary>
    /// Set while ShowSelected writes the fields, so FieldChanged ignores the ValueChanged events it
    /// causes.
    /// </summary>
    bool loading;

    public int SendAllCount; // 0 = the windows shown

    public WindowEditor(MainForm app, string title, int count, bool withAngle,
        string settingsKey, Func<int,Win,string> build) : base(title) {
        this.app = app;
        this.withAngle = withAngle;
        this.settingsKey = settingsKey;
        this.build = build;
        // Starts as an array of nulls. Load or SetWindows must fill it before anything selects a
        // window, because ShowSelected reads the selected window's fields.
        Windows = new Win[count];
        visible = count;

        Canvas.Location = new Point(18, 50);
        Canvas.Size = new Size(416, 234);
        Canvas.SourceWidth = app.SourceWidth;
        Canvas.SourceHeight = app.SourceHeight;
        Canvas.SelectedChanged += delegate { ShowSelected(); };
        Canvas.WindowEdited += delegate { ShowSelected(); };
        // A drag commit on the canvas is stored and, in live mode, sent immediately without the
        // debounce used for typed values.
        Canvas.WindowCommitted += delegate { Store(); if (live.Checked) SendSelected(); };
        Controls.Add(Canvas);

        int px = 452;
        Controls.Add(Theme.Label("Source resolution (what the input sends)",
            px, 50, Theme.Small, Theme.Muted));
        sourceSize = Theme.Combo(MainForm.SourceSizes, px, 68, 230);
        sourceSize.DropDownStyle = ComboBoxStyle.DropDown;
        sourceSize.Text = app.SourceWidth + " x " + app.SourceHeight;
        sourceSize.SelectionChangeCommitted += delegate {
            // Deferred with BeginInvoke so the combo's Text has taken the newly picked item before
            // it is read.
            BeginInvoke((Action) delegate { app.SetSourceSize(sourceSize.Text, true); });
        };
        // The combo is editable, so typed sizes are applied when focus leaves or Return is
        // pressed.
        sourceSize.Leave += delegate { app.SetSourceSize(sourceSize.Text, true); };
        sourceSize.KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) app.SetSourceSize(sourceSize.Text, true);
        };
        Controls.Add(sourceSize);
        app.SourceSizeChanged += delegate { OnSourceSizeChanged(); };

        Controls.Add(Theme.Label("Window", px, 104, Theme.Small, Theme.Muted));
        chips = new Chip[count];
        // More than six windows use rows of five 42-pixel chips, otherwise rows of six 34-pixel
        // chips. Nine windows therefore give rows of 5 and 4.
        int perRow = count > 6 ? 5 : 6, w = count > 6 ? 42 : 34;
        for (int i = 0; i < count; i++) {
            int n = i;
            chips[i] = new Chip((i + 1).ToString(), px + i % perRow * (w + 5), 122 + i / perRow * 32, w);
            chips[i].Click += delegate { SelectWindow(n); };
            Controls.Add(chips[i]);
        }

        // Moves the fields down when the chips take two rows.
        int row = count > 6 ? 192 : 160;
        nx = Field("X", px, row, 0);
        ny = Field("Y", px + 118, row, 0);
        // Width and height cannot go below 16, while X and Y start at 0.
        nw = Field("Width", px, row + 46, 16);
        nh = Field("Height", px + 118, row + 46, 16);
        if (withAngle) {
            na = Field("Angle", px, row + 92, 0);
            na.Maximum = 359;
            int[] standard = { 0, 90, 180, 270 };
            for (int i = 0; i < standard.Length; i++) {
                int angle = standard[i];
                Chip c = new Chip(angle + "°", px + 118 + i * 29, row + 110, 26);
                c.Font = Theme.Small;
                // Setting the angle field raises its ValueChanged event, so a preset angle goes
                // through FieldChanged like a typed one.
                c.Click += delegate { na.Value = angle; };
                Controls.Add(c);
            }
        }

        int buttons = 300;
        PillButton send = new PillButton("Send window", ButtonKind.Primary, 18, buttons, 130);
        PillButton all = new PillButton("Send all", ButtonKind.Soft, 156, buttons, 100);
        PillButton fit = new PillButton(withAngle ? "Reset to 3x2 grid" : "Fit to layout",
            ButtonKind.Soft, 264, buttons, 150);
        send.Click += delegate { SendSelected(); };
        all.Click += delegate { SendAll(); };
        // Reset only rearranges the windows, and the explicit SendAll sends them when live mode is
        // on.
        fit.Click += delegate { if (Reset != null) Reset(); if (live.Checked) SendAll(); };
        Controls.Add(send); Controls.Add(all); Controls.Add(fit);

        live = new CheckBox {
            Text = "Send changes immediately", Location = new Point(px, buttons + 6),
            AutoSize = true, Font = Theme.Body, BackColor = Color.Transparent, ForeColor = Theme.Text,
        };
        // Live sending defaults to on and is saved per editor under settingsKey plus "Live".
        live.Checked = app.Settings.Get(settingsKey + "Live", "1") == "1";
        live.CheckedChanged += delegate { app.Settings.Set(settingsKey + "Live", live.Checked ? "1" : "0"); };
        Controls.Add(live);

        Controls.Add(Theme.Label(
            "Drag a window to move it; drag its corner handle to resize. Values are in input-picture pixels.",
            18, buttons + 42, Theme.Small, Theme.Muted));
        Controls.Add(Theme.Label(
            "If displays show only part of the picture, check that Source resolution matches what the source actually sends.",
            18, buttons + 58, Theme.Small, Theme.Muted));
        // Sends the window that was edited, which may differ from the one selected now.
        debounce.Tick += delegate { debounce.Stop(); if (live.Checked) SendSelected(edited); };
        // Clears held before running it, so an action that holds itself again is not wiped out.
        hold.Tick += delegate { hold.Stop(); Action a = held; held = null; if (a != null) a(); };
    }

    public Win[] Windows;
    public Action Reset;

    // The unit briefly shows its own message while it rebuilds a video path or
    // relearns the layout, and acting during that window does nothing at all.
    // So after a layout change we hold any send until the unit has settled.
    Action held;
    DateTime holdUntil = DateTime.MinValue;
    readonly Timer hold = new Timer();

    public void LayoutChanged() {
        // Any send inside the next Api.LayoutSettleMs is held.
        holdUntil = DateTime.UtcNow.AddMilliseconds(Api.LayoutSettleMs);
        hold.Stop();
        // A send held for the previous layout is dropped rather than run.
        held = null;
    }

    // Returns true when the send has been held (and will run once it is allowed).
    bool Held(Action send) {
        // Returns false once the settle time has passed. For example, with 1500 ms remaining the
        // timer is set to 1520 ms, so the replayed send finds the wait over and goes through.
        int wait = (int) (holdUntil - DateTime.UtcNow).TotalMilliseconds;
        if (wait <= 0) return false;
        // Only one send is kept. A later SendAll replaces an earlier held SendSelected.
        held = send;
        hold.Stop();
        hold.Interval = wait + 20;
        hold.Start();
        // Integer division, so a settle time of 2500 ms is reported as 2 s.
        app.Status("Waiting " + (Api.LayoutSettleMs / 1000) + " s for the unit to finish changing "
            + "layout before placing windows...", Theme.Warn);
        return true;
    }

    // Bezel compensation. A wall of physical displays hides part of the picture
    // behind the panels' bezels. Spacing the windows apart by the bezel width keeps
    // the picture lined up across the cuts. The adjustment applies to all windows,
    // or to the selected window only.
    FlatSlider bezelX, bezelY;
    Label bezelXValue, bezelYValue;
    Chip bezelAll, bezelOne;
    /// <summary>
    /// Selects whether a bezel change rebuilds every window or only the selected one.
    /// </summary>
    bool bezelForAll = true;

    /// <summary>Bezel sliders that sit under a wall's grid settings.</summary>
    public void AddBezelControls(int y) {
        Controls.Add(Theme.Label("Bezel adjustment", 18, y + 6, Theme.Bold, Theme.Text));
        bezelAll = new Chip("All outputs", 150, y, 104);
        bezelOne = new Chip("Only window 1", 260, y, 124);
        bezelAll.Selected = true;
        bezelAll.Click += delegate { SetBezelTarget(true); };
        bezelOne.Click += delegate { SetBezelTarget(false); };
        Controls.Add(bezelAll);
        Controls.Add(bezelOne);
        bezelX = BezelSlider("Side bezels", y + 42, out bezelXValue);
        bezelY = BezelSlider("Top/bottom bezels", y + 74, out bezelYValue);
        Controls.Add(Theme.Label(
            "Drag until lines run straight across the gap between displays. The wall updates when you let go.",
            18, y + 106, Theme.Small, Theme.Muted));
        UpdateBezelRanges();
        ShowBezelFromWindows();
    }

    FlatSlider BezelSlider(string label, int y, out Label valueLabel) {
        Controls.Add(Theme.Label(label, 18, y + 4, Theme.Body, Theme.Text));
        FlatSlider slider = new FlatSlider { Location = new Point(150, y), Size = new Size(420, 24), Minimum = 0 };
        Label value = Theme.Label("0 px", 580, y + 4, Theme.Body, Theme.Text);
        slider.ValueChanged += delegate { value.Text = slider.Value + " px"; };
        // Dragging only updates the pixel label. The windows change and are sent once the slider
        // is released.
        slider.Committed += delegate { ApplyBezel(); };
        Controls.Add(slider);
        Controls.Add(value);
        valueLabel = value;
        return slider;
    }

    void SetBezelTarget(bool all) {
        bezelForAll = all;
        bezelAll.Selected = all;
        bezelOne.Selected = !all;
    }

    void UpdateBezelRanges() {
        if (bezelX == null) return;
        bezelX.Maximum = Api.MaxSideBezel(app.SourceWidth);
        bezelY.Maximum = Api.MaxTopBezel(app.SourceHeight);
        // A gap is only meaningful between cells, so each slider is disabled when its direction
        // has a single column or row.
        bezelX.Enabled = Canvas.GridCols > 1;
        bezelY.Enabled = Canvas.GridRows > 1;
    }

    void ShowBezelFromWindows() {
        if (bezelX == null || Windows[0] == null) return;
        // Reads the current bezel back from the size of window 1, clamped to the slider's maximum.
        bezelX.Value = Api.BezelOf(app.SourceWidth, Canvas.GridCols, Windows[0].W, bezelX.Maximum);
        bezelY.Value = Api.BezelOf(app.SourceHeight, Canvas.GridRows, Windows[0].H, bezelY.Maximum);
        ShowBezelText();
    }

    void ShowBezelText() {
        bezelXValue.Text = bezelX.Enabled ? bezelX.Value + " px" : "not used in this layout";
        bezelYValue.Text = bezelY.Enabled ? bezelY.Value + " px" : "not used in this layout";
    }

    void ApplyBezel() {
        int w = app.SourceWidth, h = app.SourceHeight;
        int c = Canvas.GridCols, r = Canvas.GridRows, b = bezelX.Value, t = bezelY.Value;
        Win[] grid = GridWithBezel(Windows.Length, c, r, w, h, b, t);
        if (bezelForAll) {
            // In all-outputs mode every window is replaced and all are sent. Otherwise only the
            // selected window takes its cell from the new grid and only it is sent.
            for (int i = 0; i < Windows.Length; i++) Windows[i] = grid[i];
            ApplyWindows();
            Store();
            SendAll();
            return;
        }
        Windows[Canvas.Selected] = grid[Canvas.Selected];
        ApplyWindows();
        Store();
        SendSelected();
    }

    /// <summary>The grid that exactly covers the input (bezels 0) reworked with bezels.</summary>
    public static Win[] GridWithBezel(int count, int cols, int rows, int width, int height, int bezelX, int bezelY) {
        Win[] grid = new Win[count];
        // Every window gets the same size from Api.BezelWindowSize. Each column starts winW plus
        // bezelX after the previous one, and each row starts winH plus bezelY lower.
        int winW = Api.BezelWindowSize(width, cols, bezelX);
        int winH = Api.BezelWindowSize(height, rows, bezelY);
        for (int i = 0; i < count; i++) {
            // Windows beyond the cell count wrap. In a 2x2 grid, window 5 (index 4) reuses cell 0.
            int n = i % (cols * rows);
            int col = n % cols, row = n / cols;
            grid[i] = new Win(col * (winW + bezelX), row * (winH + bezelY), winW, winH);
        }
        return grid;
    }

    public void SendAllWindows() { SendAll(); }

    NumericUpDown Field(string label, int x, int y, int min) {
        Controls.Add(Theme.Label(label, x, y, Theme.Small, Theme.Muted));
        // Each field ranges from its minimum to 8192 and starts at the minimum.
        NumericUpDown n = Theme.Number(x, y + 16, 108, min, 8192, min);
        n.ValueChanged += delegate { FieldChanged(); };
        Controls.Add(n);
        return n;
    }

    public void Load(Win[] defaults) {
        // ParseWindows returns null unless the stored text has exactly one entry per window. In
        // that case every window takes its default.
        Win[] saved = ParseWindows(app.Settings.Get(settingsKey, ""), Windows.Length);
        for (int i = 0; i < Windows.Length; i++)
            Windows[i] = saved != null && saved[i] != null ? saved[i] : defaults[i];
        ApplyWindows();
        ShowBezelFromWindows();
    }

    /// <summary>Windows stored as "x,y,w,h;x,y,w,h;…".</summary>
    public static Win[] ParseWindows(string text, int count) {
        // Each entry needs at least four integers with positive width and height. An optional
        // fifth integer is the angle and defaults to 0. A bad entry leaves that slot null, while a
        // wrong entry count returns null.
        string[] parts = (text ?? "").Split(';');
        if (parts.Length != count) return null;
        Win[] wins = new Win[count];
        for (int i = 0; i < count; i++) {
            string[] f = parts[i].Split(',');
            int x, y, w, h, a = 0;
            if (f.Length >= 4 && Int32.TryParse(f[0], out x) && Int32.TryParse(f[1], out y)
                && Int32.TryParse(f[2], out w) && Int32.TryParse(f[3], out h) && w > 0 && h > 0
                && (f.Length < 5 || Int32.TryParse(f[4], out a)))
                wins[i] = new Win(x, y, w, h) { Angle = a };
        }
        return wins;
    }

    public string WindowsText() {
        string[] parts = new string[Windows.Length];
        for (int i = 0; i < Windows.Length; i++) {
            Win w = Windows[i];
            // Always writes five fields, angle included, so ParseWindows reads the text back
            // unchanged.
            parts[i] = w.X + "," + w.Y + "," + w.W + "," + w.H + "," + w.Angle;
        }
        return String.Join(";", parts);
    }

    public void SetWindows(Win[] wins) {
        // Takes the first Windows.Length entries of wins, which must be at least that long.
        for (int i = 0; i < Windows.Length; i++) Windows[i] = wins[i];
        ApplyWindows();
        Store();
        ShowBezelFromWindows();
    }

    public void SetVisibleCount(int n) {
        // Clamps the count. Zero becomes 1, and 12 with nine windows becomes 9.
        visible = Math.Max(1, Math.Min(Windows.Length, n));
        ApplyWindows();
    }

    public void SetGrid(int cols, int rows) {
        Canvas.ShowGrid = true;
        Canvas.GridCols = cols;
        Canvas.GridRows = rows;
        Canvas.Invalidate();
        UpdateBezelRanges();
        ShowBezelFromWindows();
    }

    /// <summary>The chip-display path decodes windows in pairs starting at port 1, so
    /// an odd X mixes two windows in one chip pair and the bottom strip fails. Card
    /// positions must therefore have an even X.</summary>
    void EvenAll() {
        foreach (Win w in Windows) if (w != null) w.X = Api.EvenX(w.X);
    }

    void ApplyWindows() {
        EvenAll();
        Win[] shown = new Win[visible];
        // The canvas gets only the first visible windows, as a new array holding the same Win
        // objects.
        Array.Copy(Windows, shown, visible);
        Canvas.Windows = shown;
        for (int i = 0; i < chips.Length; i++) {
            chips[i].Enabled = i < visible;
            chips[i].Visible = i < visible;
        }
        // A selection that has become hidden moves to window 1.
        if (Canvas.Selected >= visible) Canvas.Selected = 0;
        SelectWindow(Canvas.Selected);
    }

    void SelectWindow(int i) {
        Canvas.Selected = i;
        foreach (Chip ch in chips) ch.Selected = ch == chips[i];
        ShowSelected();
    }

    void ShowSelected() {
        int i = Canvas.Selected;
        for (int n = 0; n < chips.Length; n++) chips[n].Selected = n == i;
        if (bezelOne != null) bezelOne.Text = "Only window " + (i + 1);
        Win w = Windows[i];
        w.X = Api.EvenX(w.X);
        loading = true;
        // Lets X and Y show negative values a canvas drag may produce. Validate still rejects them
        // on send.
        nx.Minimum = ny.Minimum = -8192;
        // Width and height are raised to the field minimum of 16 only for display, and the window
        // itself is unchanged.
        nx.Value = w.X; ny.Value = w.Y; nw.Value = Math.Max(nw.Minimum, w.W);
        nh.Value = Math.Max(nh.Minimum, w.H);
        if (na != null) na.Value = Math.Max(0, Math.Min(359, w.Angle));
        loading = false;
    }

    void FieldChanged() {
        if (loading) return;
        Win w = Windows[Canvas.Selected];
        int x = (int) nx.Value;
        // Rounds an odd X in the direction of the change. Typing 101 over 100 gives 102, and
        // stepping down from 100 to 99 gives 98.
        if ((x & 1) != 0) x += x > w.X ? 1 : -1;  // two-pixel grid
        w.X = x;
        w.Y = (int) ny.Value;
        w.W = (int) nw.Value;
        w.H = (int) nh.Value;
        // Writes the rounded X back without re-entering this method.
        if (nx.Value != x) { loading = true; nx.Value = x; loading = false; }
        if (na != null) w.Angle = (int) na.Value;
        Canvas.Invalidate();
        Store();
        // An edit of another window still waiting for the pause is sent now, before this one takes the timer.
        if (debounce.Enabled && edited != Canvas.Selected && live.Checked) SendSelected(edited);
        edited = Canvas.Selected;
        debounce.Stop();
        // Restarting the timer means only the last of a burst of edits is sent, 450 ms after
        // typing stops.
        debounce.Start();
    }

    void Store() {
        EvenAll();
        app.Settings.Set(settingsKey, WindowsText());
    }

    string Validate(Win w) {
        if (w.X < 0 || w.Y < 0) return "X and Y can't be negative.";
        // The edge check applies only to editors without an angle.
        if (!withAngle && (w.X + w.W > app.SourceWidth || w.Y + w.H > app.SourceHeight))
            return "The window runs past the edge of the " + app.SourceWidth + " x " + app.SourceHeight
                + " input picture.";
        return null;
    }

    void SendSelected(int i = -1) {
        // A debounced edit names its window, which may no longer be the selected one.
        if (i < 0) i = Canvas.Selected;
        // The held retry captures i, so it resends the same window even if the selection changes
        // meanwhile.
        if (Held(delegate { SendSelected(i); })) return;
        // Cancels the pending debounce for this window so the same edit is not sent twice.
        if (i == edited) debounce.Stop();
        string bad = Validate(Windows[i]);
        if (bad != null) { app.Status("Window " + (i + 1) + ": " + bad, Theme.Bad); return; }
        // The build delegate takes 1-based window numbers.
        app.Send(build(i + 1, Windows[i]));
    }

    void SendAll() {
        if (Held(SendAll)) return;
        List<string> cmds = new List<string>();
        // Uses SendAllCount when it is set, capped at the array length, and otherwise sends the
        // visible windows.
        int count = SendAllCount > 0 ? Math.Min(Windows.Length, SendAllCount) : visible;
        for (int i = 0; i < count; i++) {
            string bad = Validate(Windows[i]);
            // One invalid window stops the whole batch before anything is sent.
            if (bad != null) { app.Status("Window " + (i + 1) + ": " + bad, Theme.Bad); return; }
            cmds.Add(build(i + 1, Windows[i]));
        }
        app.SendAll(cmds);
    }

    void OnSourceSizeChanged() {
        // Uses the canvas's old size as the reference, which is updated just below. Going from
        // 1920 to 1280 wide gives about 0.667, so X 960 becomes 640.
        float sx = (float) app.SourceWidth / Canvas.SourceWidth;
        float sy = (float) app.SourceHeight / Canvas.SourceHeight;
        foreach (Win w in Windows) {
            w.X = (int) Math.Round(w.X * sx);
            w.W = (int) Math.Round(w.W * sx);
            w.Y = (int) Math.Round(w.Y * sy);
            w.H = (int) Math.Round(w.H * sy);
        }
        Canvas.SourceWidth = app.SourceWidth;
        Canvas.SourceHeight = app.SourceHeight;
        sourceSize.Text = app.SourceWidth + " x " + app.SourceHeight;
        Store();
        ShowSelected();
        Canvas.Invalidate();
        UpdateBezelRanges();
        ShowBezelFromWindows();
        // Sends only in live mode, while this editor is visible and the device is connected.
        if (live.Checked && Visible && app.Device.IsConnected) SendAll();
    }

    /// <summary>Equal grid over the input picture.</summary>
    public static Win[] Grid(int count, int cols, int rows, int width, int height) {
        Win[] wins = new Win[count];
        for (int i = 0; i < count; i++) {
            int n = i % (cols * rows);
            int col = n % cols, row = n / cols;
            // Cell edges come from integer division, so widths differ by at most one and add up to
            // the full width. With 1920 across 7 columns the edges are 0, 274, 548, 822, 1097 and
            // so on.
            int x1 = width * col / cols, x2 = width * (col + 1) / cols;
            int y1 = height * row / rows, y2 = height * (row + 1) / rows;
            wins[i] = new Win(x1, y1, x2 - x1, y2 - y1);
        }
        return wins;
    }
}
}
