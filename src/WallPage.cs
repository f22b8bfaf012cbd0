/*
 * Builds the video-wall page from four cards: layout tiles, output routing, a window editor and
 * wall presets. The chosen layout index and the custom grid are kept in app settings. Choosing a
 * tile sends the layout to the unit, and only after the unit reports success does the page update
 * the selection. It then starts the editor's settle hold and refits the windows to an equal grid.
 * Saving a preset here also records the layout, custom grid, source size and window text, so
 * recalling it can restore the editor, since the unit cannot report them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Vwp19Control {

/// <summary>The VWP19 as a video processor: it divides one input picture across up
/// to nine outputs, each showing a window of it.</summary>
public sealed class WallPage : Page {
    readonly WindowEditor editor;
    readonly PresetCard presets;
    /// <summary>
    /// Holds one tile per built-in layout plus a final Custom tile. With six built-in layouts there
    /// would be seven tiles, and index 6 would be Custom.
    /// </summary>
    readonly Tile[] tiles = new Tile[Api.WallLayouts.Length + 1];
    int layout;       // index into the full list; tiles.Length-1 is Custom
    /// <summary>
    /// Holds the custom grid that was last applied or read from settings. The Custom tile draws it,
    /// and Current returns it only while layout equals CustomIndex.
    /// </summary>
    WallLayout custom;

    int CustomIndex { get { return tiles.Length - 1; } }
    WallLayout Current { get { return layout == CustomIndex ? custom : Api.WallLayouts[layout]; } }

    public WallPage(MainForm app) : base(app, "Video Wall", "Divide the input picture across the nine outputs.") {
        // A missing or malformed "WallCustom" setting falls back to a 9 by 1 grid inside
        // ParseCustom.
        custom = ParseCustom(app.Settings.Get("WallCustom", "9x1"));
        Card layoutCard = AddCard(new Card("Layout"), 328);
        for (int i = 0; i < tiles.Length; i++) {
            if (i == CustomIndex) {
                tiles[i] = new Tile("Custom...", delegate(Graphics g, Rectangle r, bool sel) {
                    Tile.DrawGrid(g, r, custom.Cols, custom.Rows, sel);
                });
                tiles[i].Click += delegate { ChooseCustom(); };
            } else {
                WallLayout L = Api.WallLayouts[i];
                tiles[i] = new Tile(L.IsFull ? "Full screen" : L.Label, delegate(Graphics g, Rectangle r, bool sel) {
                    Tile.DrawGrid(g, r, L.Cols, L.Rows, sel);
                });
                // Copies the loop index because a for-loop variable is shared by all iterations.
                // Without the copy, every tile would call ChooseLayout with the loop's final
                // value.
                int n = i;
                tiles[i].Click += delegate { ChooseLayout(n); };
            }
            // Tiles wrap seven to a row. Index 7 lands at x 12, y 136, starting the second row.
            tiles[i].Location = new Point(12 + i % 7 * 96, 44 + i / 7 * 92);
            tiles[i].Size = new Size(92, 86);
            layoutCard.Controls.Add(tiles[i]);
        }

        AddCard(RoutingCard("Output routing", "Choose which HDMI port each output shows.", Api.Outputs, Api.WallWindows,
            "WallRoute", Api.SetWallRoute), Page.RoutingCardHeight(Api.Outputs));

        // Passing false for the angle flag makes Validate reject windows that run past the input's
        // edges. It also labels the reset button "Fit to layout".
        editor = AddCard<WindowEditor>(new WindowEditor(app, "Crop & position", Api.WallWindows, false, "WallWin",
            delegate(int n, Win w) { return Api.SetWallWindow(n, w.X, w.Y, w.W, w.H); }), 520);
        editor.Reset = delegate { FitToLayout(); };
        editor.AddBezelControls(384);

        presets = AddCard<PresetCard>(new PresetCard(app, "Wall presets", "WallPreset",
            Api.SaveWallPreset, Api.LoadWallPreset), 104);
        // A wall preset covers the layout *and* the windows, so the editor has to
        // follow it or the next Send would put the old windows back.
        presets.Saved = RememberPreset;
        presets.Recalled = ShowPreset;

        // Clamps a stored index that is out of range, for example one saved when there were more
        // tiles, onto a real tile.
        layout = Math.Max(0, Math.Min(tiles.Length - 1, app.Settings.GetInt("WallLayout", 0)));
        WallLayout l = Current;
        // Load keeps any saved windows that parse. It falls back to an equal grid for the current
        // layout for those that do not.
        editor.Load(WindowEditor.Grid(Api.WallWindows,
            l.Cols, l.Rows, app.SourceWidth, app.SourceHeight));
        ShowLayout();
    }

    /// <summary>
    /// Accepts text such as "3X2" or "3x2" (case is ignored) as 3 columns by 2 rows. Both numbers
    /// must be at least 1 and their product must not exceed Api.Outputs. Null, "3x", "0x4" or extra
    /// parts all yield 9 by 1.
    /// </summary>
    static WallLayout ParseCustom(string text) {
        string[] p = (text ?? "").ToLowerInvariant().Split('x');
        int c, r;
        if (p.Length == 2 && Int32.TryParse(p[0], out c) && Int32.TryParse(p[1], out r)
            && c >= 1 && r >= 1 && c * r <= Api.Outputs) return Api.CustomWallLayout(c, r);
        return Api.CustomWallLayout(9, 1);
    }

    void ChooseLayout(int i) {
        WallLayout L = Api.WallLayouts[i];
        // Nothing local changes until the unit accepts the layout, so a failed send leaves the old
        // tile selected.
        App.Send(Api.SetWallLayout(L), delegate(CommandResult r) {
            if (r != CommandResult.Success) return;
            // Starts the editor's settle hold first, so any window send that follows in this
            // handler or from the user is deferred.
            editor.LayoutChanged();   // the unit shows its own message now
            layout = i;
            App.WallKnown = true;
            App.Settings.Set("WallLayout", i.ToString());
            ShowLayout();
            // Runs after ShowLayout has updated layout, so Current and the grid already describe
            // the new choice.
            FitToLayout();
        });
    }

    void ChooseCustom() {
        using (CustomLayoutDialog dlg = new CustomLayoutDialog(custom.Cols, custom.Rows)) {
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            ApplyCustom(dlg.Cols, dlg.Rows);
        }
    }

    void ApplyCustom(int cols, int rows) {
        // A custom grid that matches a built-in layout is routed to that tile instead of being
        // sent as a custom layout.
        int index = Api.FindWallLayout(cols, rows);
        if (index >= 0) { ChooseLayout(index); return; }
        WallLayout wanted = Api.CustomWallLayout(cols, rows);
        App.Send(Api.SetWallLayout(wanted), delegate(CommandResult r) {
            if (r != CommandResult.Success) return;
            editor.LayoutChanged();
            custom = wanted;
            layout = CustomIndex;
            App.WallKnown = true;
            App.Settings.Set("WallLayout", CustomIndex.ToString());
            App.Settings.Set("WallCustom", cols + "x" + rows);
            ShowLayout();
            FitToLayout();
            // For a custom layout, ShowLayout has set SendAllCount to every window, so all of them
            // are sent. They go out once the hold started above has expired.
            editor.SendAllWindows();
        });
    }

    // A preset is an opaque store of the unit's whole output config: the layout and
    // every window travel together. Remember what was saved so recalling can show
    // it, since the unit will not report the windows back.
    void RememberPreset(int n) {
        // Stores four '|'-separated fields: tile index, custom grid, source size and window text.
        // An example is "9|3x2|1920x1080|0,0,640,540,0;…". The window text uses only ';' and ',',
        // so ShowPreset's split yields exactly four fields.
        App.Settings.Set("WallPresetState" + n, layout + "|" + custom.Cols + "x" + custom.Rows + "|"
            + App.SourceWidth + "x" + App.SourceHeight + "|" + editor.WindowsText());
    }

    void ShowPreset(int n) {
        // Any send held for the previous layout is dropped, and the settle hold restarts, because
        // the unit is switching to the recalled preset.
        editor.LayoutChanged();   // the recalled layout may grow or shrink the grid
        string[] fields = App.Settings.Get("WallPresetState" + n, "").Split('|');
        string[] dims = fields.Length == 4 ? fields[2].Split('x') : new string[0];
        Win[] wins = fields.Length == 4 ? WindowEditor.ParseWindows(fields[3], Api.WallWindows) : null;
        int preset = 0, width = 0, height = 0;
        // Falls back to a warning if the record is missing or from another format. The same
        // happens if any window fails to parse, the tile index is out of range, or the saved
        // source size is not positive.
        if (wins == null || Array.IndexOf(wins, null) >= 0
            || !Int32.TryParse(fields[0], out preset) || preset < 0 || preset >= tiles.Length
            || dims.Length != 2 || !Int32.TryParse(dims[0], out width) || !Int32.TryParse(dims[1], out height)
            || width <= 0 || height <= 0) {
            App.Status("Recalled preset " + n + " (" + presets.PresetName(n) + "). It was not saved from "
                + "this app, so Crop & position still shows the earlier layout: the unit cannot report what "
                + "a preset holds. Save it here once to keep its layout.", Theme.Warn);
            return;
        }
        layout = preset;
        custom = ParseCustom(fields[1]);
        App.Settings.Set("WallLayout", layout.ToString());
        App.Settings.Set("WallCustom", custom.Cols + "x" + custom.Rows);
        ShowLayout();
        // The windows were authored for the source size they were saved at.
        float sx = (float) App.SourceWidth / width, sy = (float) App.SourceHeight / height;
        foreach (Win w in wins) {
            w.X = (int) Math.Round(w.X * sx);
            w.W = (int) Math.Round(w.W * sx);
            w.Y = (int) Math.Round(w.Y * sy);
            w.H = (int) Math.Round(w.H * sy);
        }
        // Only the editor and settings are updated here. No window commands are sent, because the
        // unit already holds the recalled preset.
        editor.SetWindows(wins);
        App.WallKnown = true;
        App.Status("Recalled preset " + n + " (" + presets.PresetName(n)
            + "). Its layout and windows are shown under Crop & position.", Theme.Good);
    }

    /// <summary>
    /// Returns false without sending when the wall state is unknown. Otherwise it resends the
    /// current layout and, on success, every window. True means the send was issued, not that it
    /// succeeded.
    /// </summary>
    public bool ResendLayout() {
        if (!App.WallKnown) return false;
        App.Send(Api.SetWallLayout(Current), delegate(CommandResult r) {
            if (r != CommandResult.Success) return;
            App.WallKnown = true;
            editor.LayoutChanged();
            editor.SendAllWindows();
        });
        return true;
    }

    /// <summary>
    /// Windows beyond the layout's cell count wrap back onto the first cells, because Grid takes
    /// the index modulo cols times rows.
    /// </summary>
    void FitToLayout() {
        WallLayout L = Current;
        editor.SetWindows(WindowEditor.Grid(Api.WallWindows, L.Cols, L.Rows, App.SourceWidth, App.SourceHeight));
    }

    void ShowLayout() {
        for (int i = 0; i < tiles.Length; i++) tiles[i].Selected = i == layout;
        tiles[CustomIndex].Text = layout == CustomIndex ? custom.Label : "Custom...";
        tiles[CustomIndex].Invalidate();
        WallLayout l = Current;
        editor.SetGrid(l.Cols, l.Rows);
        editor.SetVisibleCount(l.Cols * l.Rows);
        // Built-in layouts send only the visible windows, which is what 0 means. Custom layouts
        // send all of them.
        editor.SendAllCount = l.IsCustom ? Api.WallWindows : 0;
    }

    /// <summary>
    /// Reloads the preset names each time the page is shown.
    /// </summary>
    public override void OnShown() { presets.RefreshNames(); }
}
}
