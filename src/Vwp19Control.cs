/*
 * Builds the main window of a desktop tool that drives a device over a Telnet command connection.
 * The window has a header, a left column with connection controls and page navigation,
 * configuration pages in the center, an output column on the right and a status bar. Device events
 * raised off the UI thread pass through Ui, which updates the console log, status bar and
 * connection indicators on the UI thread. Pages send commands through Send or SendAll, which queue
 * them on the TelnetClient and report each result later in a callback run through Ui. The form
 * also holds state that pages read: the WallKnown flag, the source size saved in Settings, saved
 * output names and the last discovered device, each with an event so pages can react.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Vwp19Control
{
    /// <summary>
    /// Main window: connection column on the left, configuration pages in the
    /// middle and the device output on the right.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// The single device connection shared by every page; its events are wired in the
        /// constructor and it is disposed when the form closes.
        /// </summary>
        public readonly TelnetClient Device = new TelnetClient();
        /// <summary>
        /// Persisted key/value store; this form reads and writes the keys Host, Page, SourceSize
        /// and OutputName followed by an output number.
        /// </summary>
        public readonly Settings Settings = new Settings();
        /// <summary>
        /// navButtons and pages are parallel lists: ShowPage indexes both with the same index, so
        /// the nav labels in BuildLeftColumn must stay in the same order as the AddPage calls.
        /// </summary>
        private readonly List<NavButton> navButtons = new List<NavButton>();
        private readonly List<Page> pages = new List<Page>();
        private readonly Panel pageHost = new Panel();

        /// <summary>
        /// Kept in its own field because connection, sent-line and received-line events append to
        /// it directly, whichever page is visible.
        /// </summary>
        private ConsolePage console;
        private TextBox hostBox;
        private PillButton connectButton, findButton;
        private Label connState;
        private Panel connDot;
        private Label statusText;
        private Label busyText;
        /// <summary>
        /// True while a connect attempt runs on a worker thread; it blocks a second attempt and
        /// drives the "..." and "Connecting..." states in UpdateConnectionUi.
        /// </summary>
        private bool connecting;
        private OutputPanel outputPanel;

        // Cleared whenever the cached wall state may no longer match the device.
        public bool WallKnown;

        // Source sizes the content layer can be set to.
        public static readonly string[] SourceSizes =
            { "1920 x 1080", "3840 x 2160", "4096 x 2160", "1280 x 720" };

        /// <summary>
        /// Set only through SetSourceSize; both start at 0, so the first call in the constructor
        /// always differs from them and stores a value.
        /// </summary>
        public int SourceWidth { get; private set; }
        public int SourceHeight { get; private set; }

        /// <summary>
        /// Raised by SetSourceSize only when the size actually changed and the caller asked for
        /// notification.
        /// </summary>
        public event EventHandler SourceSizeChanged;

        /// <summary>
        /// Upper length in characters enforced by SetOutputName.
        /// </summary>
        public const int MaxOutputName = 16;

        public MainForm()
        {
            Text = AppInfo.Title;
            Font = Theme.Body;
            BackColor = Theme.Frame;
            ForeColor = Theme.Text;
            ClientSize = new Size(1380, 900);
            MinimumSize = new Size(1180, 760);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            // If the icon cannot be extracted the error is ignored and the window keeps the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            // Runs before BuildLayout with notify false, so pages built there already see the
            // stored size and no SourceSizeChanged handler fires during construction.
            SetSourceSize(Settings.Get("SourceSize", SourceSizes[0]), false);
            BuildLayout();

            // The client raises these events from its own threads, so each handler goes through Ui
            // and controls are touched only on the UI thread.
            Device.ConnectionChanged += delegate(bool on, string why)
            {
                Ui(delegate
                {
                    OnConnectionChanged(on, why);
                });
            };
            Device.LineSent += delegate(string line)
            {
                Ui(delegate { console.Append(LogKind.Sent, line); });
            };
            Device.LineReceived += delegate(string line)
            {
                Ui(delegate
                {
                    // A received line containing Api.FailedToken anywhere, compared without regard
                    // to case, is logged as an error; any other line is logged as received.
                    LogKind kind = line.IndexOf(Api.FailedToken, StringComparison.OrdinalIgnoreCase) >= 0
                        ? LogKind.Error : LogKind.Received;
                    console.Append(kind, line);
                });
            };
            Device.PendingChanged += delegate(int n)
            {
                Ui(delegate
                {
                    // n is the count of commands still awaiting an answer; at 0 the label is
                    // emptied.
                    busyText.Text = n > 0 ? "Waiting for device (" + n + ")" : "";
                });
            };
            // Sets the starting button and indicator state, since no ConnectionChanged event has
            // fired yet.
            UpdateConnectionUi();
        }

        // ------------------------------------------------------------------
        // Layout
        // ------------------------------------------------------------------
        private void BuildLayout()
        {
            // Content pages fill the center from top to bottom; the connection
            // column on the left and the output console on the right. They are
            // added after the page host so they dock first and the host fills
            // what is left.
            pageHost.Dock = DockStyle.Fill;
            pageHost.BackColor = Theme.Page;
            pageHost.Padding = new Padding(0);
            Controls.Add(pageHost);
            // Docking runs from the last-added control back to the first: the header takes the
            // full top edge, the status bar the full bottom edge, then the left and right columns
            // sit between them and the page host fills the rest.
            Controls.Add(BuildOutputColumn());
            Controls.Add(BuildLeftColumn());
            Controls.Add(BuildStatusBar());
            Controls.Add(BuildHeader());

            // Pages; the console page is created first.
            console = new ConsolePage(this);
            AddPage("Video Wall", new WallPage(this));
            AddPage("Rotation Fixed", new RotationFixedPage(this));
            AddPage("Rotation Any", new RotationAnyPage(this));
            AddPage("EDID", new EdidPage(this));
            AddPage("System", new SystemPage(this));
            AddPage("Console", console);

            // The stored page index is clamped to the page range; with six pages a stored 9 opens
            // page 5 and a negative value opens page 0.
            int first = Math.Max(0, Math.Min(pages.Count - 1, Settings.GetInt("Page", 0)));
            ShowPage(first);
        }

        private Control BuildHeader()
        {
            // Banner: a white card on a gray band with the product heading.
            Panel band = new Panel();
            band.Dock = DockStyle.Top;
            band.Height = 96;
            band.Padding = new Padding(16, 14, 16, 8);
            band.BackColor = Theme.Frame;

            Card card = new Card(null);
            card.Dock = DockStyle.Fill;

            // Logo on a transparent field, so the white banner card shows through.
            PictureBox logo = new PictureBox();
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Location = new Point(18, 10);
            logo.Size = new Size(170, 52);
            logo.BackColor = Color.Transparent;
            try
            {
                // The logo comes from an embedded resource; a missing resource yields null and
                // leaves the box empty, and any load error is swallowed so the header is still
                // built.
                Stream s = Assembly.GetExecutingAssembly()
                                   .GetManifestResourceStream("OBTALIX.png");
                if (s != null) logo.Image = Image.FromStream(s);
            }
            catch { }
            card.Controls.Add(logo);

            card.Controls.Add(Theme.Label(AppInfo.Model, 206, 14, Theme.H2, Theme.Text));
            card.Controls.Add(Theme.Label(AppInfo.Tagline, 207, 40, Theme.Body, Theme.Muted));
            Label ver = Theme.Label("v" + AppInfo.Version + "  ·  Telnet API V3", 0, 0,
                                    Theme.Small, Theme.Muted);
            ver.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            card.Controls.Add(ver);
            // The version label is repositioned on every layout pass, 20 pixels in from the card's
            // right edge, so it follows the card as the window is resized.
            card.Layout += delegate
            {
                ver.Location = new Point(card.Width - ver.Width - 20, 30);
            };

            band.Controls.Add(card);
            return band;
        }

        // Left column: connection card with the input, and the list of pages.
        private Control BuildLeftColumn()
        {
            Panel column = new Panel();
            column.Dock = DockStyle.Left;
            column.Width = 236;
            column.Padding = new Padding(16, 8, 12, 16);
            column.BackColor = Theme.Frame;

            Card connection = new Card("Device");
            connection.Location = new Point(16, 8);
            connection.Size = new Size(208, 172);

            connection.Controls.Add(Theme.Label("IP address", 16, 44, Theme.Small, Theme.Muted));
            hostBox = new TextBox();
            hostBox.Location = new Point(16, 62);
            hostBox.Width = 176;
            hostBox.Font = Theme.Body;
            hostBox.Text = Settings.Get("Host", "192.168.1.100");
            // Enter in the address box acts like the Connect button; SuppressKeyPress keeps the
            // key from reaching the text box.
            hostBox.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    ToggleConnect();
                }
            };
            connection.Controls.Add(hostBox);

            findButton = new PillButton("Find", ButtonKind.Soft, 16, 94, 84);
            findButton.Click += delegate { FindDevices(); };
            connectButton = new PillButton("Connect", ButtonKind.Primary, 108, 94, 84);
            connectButton.Click += delegate { ToggleConnect(); };
            connection.Controls.Add(findButton);
            connection.Controls.Add(connectButton);

            connDot = new Panel();
            connDot.Location = new Point(18, 142);
            connDot.Size = new Size(10, 10);
            // The dot is drawn by hand: the panel is cleared to the card colour and a filled
            // circle is drawn in the Color held in Tag, which UpdateConnectionUi sets before
            // invalidating.
            connDot.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.Clear(Theme.Card);
                using (SolidBrush b = new SolidBrush((Color)connDot.Tag))
                    e.Graphics.FillEllipse(b, 0, 0, 9, 9);
            };
            // Tag must hold a Color before the first paint, because the paint handler casts it.
            connDot.Tag = Theme.Bad;
            connection.Controls.Add(connDot);
            connState = Theme.Label("Not connected", 34, 138, Theme.Body, Theme.Muted);
            connection.Controls.Add(connState);
            column.Controls.Add(connection);

            Card nav = new Card(null);
            nav.Location = new Point(16, 192);
            nav.Size = new Size(208, 318);
            // These labels map to pages by position, since button i calls ShowPage(i), so they
            // must match the AddPage order in BuildLayout.
            string[] names = { "Video Wall", "Rotation Fixed", "Rotation Any", "EDID", "System", "Console" };
            for (int i = 0; i < names.Length; i++)
            {
                NavButton button = new NavButton(names[i]);
                button.Location = new Point(16, 16 + i * 48);
                button.Size = new Size(176, 40);
                // Copies the loop variable so each click handler captures its own index rather
                // than the final value of i.
                int index = i;
                button.Click += delegate { ShowPage(index); };
                navButtons.Add(button);
                nav.Controls.Add(button);
            }
            column.Controls.Add(nav);

            // Contact card.
            Card contact = new Card("Need help?");
            contact.Location = new Point(16, 522);
            contact.Size = new Size(208, 128);

            contact.Controls.Add(Link("support@vendor.example", "mailto:support@vendor.example", 16, 46));
            contact.Controls.Add(Theme.Label("(555) 010-0199", 16, 70, Theme.Body, Theme.Text));
            contact.Controls.Add(Link("vendor.example", "https://vendor.example", 16, 94));
            column.Controls.Add(contact);
            return column;
        }

        // A borderless, blue link that opens its target in the default app.
        private static LinkLabel Link(string text, string target, int x, int y)
        {
            LinkLabel link = new LinkLabel();
            link.Text = text;
            link.AutoSize = true;
            link.Location = new Point(x, y);
            link.LinkColor = Theme.Accent;
            link.ActiveLinkColor = Theme.AccentHover;
            link.Font = Theme.Body;
            link.BackColor = Color.Transparent;
            link.LinkClicked += delegate
            {
                // Process.Start passes the target to the shell to open; any failure to open it is
                // ignored.
                try { Process.Start(target); } catch { }
            };
            return link;
        }

        // Right column: the live device output. Stays visible on every page.
        private Control BuildOutputColumn()
        {
            Panel column = new Panel();
            column.Dock = DockStyle.Right;
            column.Width = 384;
            column.Padding = new Padding(12, 8, 16, 16);
            column.BackColor = Theme.Frame;
            outputPanel = new OutputPanel(this);
            outputPanel.Dock = DockStyle.Fill;
            column.Controls.Add(outputPanel);
            return column;
        }

        private Control BuildStatusBar()
        {
            Panel bar = new Panel();
            bar.Dock = DockStyle.Bottom;
            bar.Height = 30;
            bar.BackColor = Color.FromArgb(210, 213, 225);
            bar.Padding = new Padding(16, 0, 16, 0);

            statusText = new Label();
            statusText.Dock = DockStyle.Fill;
            statusText.TextAlign = ContentAlignment.MiddleLeft;
            statusText.Font = Theme.Body;
            statusText.ForeColor = Theme.Text;
            statusText.Text = "Ready";
            busyText = new Label();
            busyText.Dock = DockStyle.Right;
            busyText.Width = 260;
            busyText.TextAlign = ContentAlignment.MiddleRight;
            busyText.Font = Theme.Body;
            busyText.ForeColor = Theme.Warn;

            // statusText is added before busyText, so busyText is docked to the right edge first
            // and statusText fills the remaining width.
            bar.Controls.Add(statusText);
            bar.Controls.Add(busyText);
            return bar;
        }

        private void AddPage(string name, Page page)
        {
            // Pages start hidden; ShowPage makes exactly one visible.
            page.Visible = false;
            pages.Add(page);
            pageHost.Controls.Add(page);
        }

        public void ShowPage(int index)
        {
            // Visibility and nav selection are set in one pass, so index must be valid for both
            // lists; the chosen page then gets OnShown and the index is saved so the next launch
            // reopens it.
            for (int i = 0; i < pages.Count; i++)
            {
                navButtons[i].Selected = i == index;
                pages[i].Visible = (i == index);
            }
            pages[index].OnShown();
            Settings.Set("Page", index.ToString());
        }

        // ------------------------------------------------------------------
        // Connection
        // ------------------------------------------------------------------
        private void ToggleConnect()
        {
            // While connected the same button disconnects; the status change then arrives through
            // ConnectionChanged.
            if (Device.IsConnected)
            {
                Device.Disconnect("Disconnected");
                return;
            }
            if (connecting) return;
            string host = hostBox.Text.Trim();
            int port = Api.TelnetPort;
            int colon = host.LastIndexOf(':');
            if (colon > 0)
            {
                if (!int.TryParse(host.Substring(colon + 1), out port) || port < 1 || port > 65535)
                {
                    Status("Port after ':' must be 1-65535", Theme.Bad);
                    return;
                }
                host = host.Substring(0, colon);
            }
            if (host.Length == 0)
            {
                Status("Enter the device IP address", Theme.Bad);
                return;
            }
            // The text is saved as typed, port included, so the next start shows the same entry.
            Settings.Set("Host", hostBox.Text.Trim());
            // Connect on a worker thread so a dead address does not hang the UI.
            connecting = true;
            UpdateConnectionUi();
            Status("Connecting to " + host + " ...", Theme.Text);
            // Device.Connect receives 4000 as its timeout argument. Only failure is reported here;
            // success shows up through ConnectionChanged, and in both cases connecting is cleared
            // on the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null;
                try { Device.Connect(host, port, 4000); }
                catch (Exception x) { error = x.Message; }
                Ui(delegate
                {
                    connecting = false;
                    UpdateConnectionUi();
                    if (error != null) Status("Could not connect: " + error, Theme.Bad);
                });
            });
        }

        // Start a connection to the given address. Used when a device is
        // discovered automatically, without the user typing the IP address.
        public void ConnectTo(string address)
        {
            // Ignored while connected or during an attempt, so an automatic discovery cannot
            // interrupt a session.
            if (Device.IsConnected || connecting) return;
            hostBox.Text = address;
            ToggleConnect();
        }

        private void OnConnectionChanged(bool on, string why)
        {
            // A new session may be a different device that is already running;
            // drop the cached snapshot so Open re-reads instead of trusting it.
            WallKnown = false;
            UpdateConnectionUi();
            Status(why, on ? Theme.Good : Theme.Warn);
            console.Append(LogKind.Info, why);
        }

        private void UpdateConnectionUi()
        {
            bool on = Device.IsConnected;
            // While connecting, the button shows "..." and is disabled. When connected it shows
            // Disconnect in Danger style. The address box and Find are enabled only when idle and
            // disconnected.
            connectButton.Text = connecting ? "..." : (on ? "Disconnect" : "Connect");
            connectButton.Kind = on ? ButtonKind.Danger : ButtonKind.Primary;
            connectButton.Enabled = !connecting;
            hostBox.Enabled = !on && !connecting;
            findButton.Enabled = !on && !connecting;
            connState.Text = connecting ? "Connecting..." : (on ? "Connected" : "Not connected");
            connState.ForeColor = on ? Theme.Good : Theme.Muted;
            connDot.Tag = connecting ? Theme.Warn : (on ? Theme.Good : Theme.Bad);
            connDot.Invalidate();
            connectButton.Invalidate();
        }

        // Let the user pick a device found on the network, fill in its IP
        // address and connect.
        private void FindDevices()
        {
            using (DiscoveryDialog f = new DiscoveryDialog())
            {
                // Only an OK result with a chosen device fills the address, records the device
                // through SetDiscovered, which raises DiscoveredChanged, and starts a connect.
                if (f.ShowDialog(this) == DialogResult.OK && f.Chosen != null)
                {
                    hostBox.Text = f.Chosen.Ip;
                    SetDiscovered(f.Chosen);
                    ToggleConnect();
                }
            }
        }

        // ------------------------------------------------------------------
        // Sending
        // ------------------------------------------------------------------
        // Commands that rewrite a device's picture geometry (content layout,
        // output layout, rotation). Sending one changes the cached snapshot,
        // so the next Open refetches rather than trusting it.
        private static bool ChangesWall(string command)
        {
            // The command is normalized first and then matched by ordinal prefix, so any
            // normalized command beginning "SET WAL LAY" or "SET SYS" counts as a wall change.
            string n = Api.Normalize(command);
            foreach (string s in new[] { "SET WAL LAY", "SET WAL LOD", "SET ROT LAY",
                                         "SET ROT LOD", "SET ROT ANY", "SET SYS" })
                if (n.StartsWith(s, StringComparison.Ordinal)) return true;
            return false;
        }

        // A size change altered the picture on each device. The wall page resends
        // its layout; if it cannot, the user is told to choose the layout again.
        public void AfterResolutionChange()
        {
            WallPage wall = null;
            // The last WallPage in the list is used; if there is none, or ResendLayout returns
            // false, a warning is shown instead.
            foreach (Page p in pages) if (p is WallPage) wall = (WallPage)p;
            if (wall != null && wall.ResendLayout())
                return;
            Status("Resolution changed. If a display now shows only part of its picture, choose the wall layout again.",
                   Theme.Warn);
        }

        // Raised when a device found by a scan is chosen.
        public event EventHandler DiscoveredChanged;

        // The last device chosen from a scan.
        public DiscoveredDevice LastDiscovered { get; private set; }

        public void SetDiscovered(DiscoveredDevice d)
        {
            LastDiscovered = d;
            // The event is raised on every call, even when the same device is set again.
            if (DiscoveredChanged != null) DiscoveredChanged(this, EventArgs.Empty);
        }

        // Output names are kept in the local settings only.
        public event EventHandler OutputNamesChanged;

        // The saved name for an output, or the supplied fallback if it has none.
        public string OutputName(int output, string fallback)
        {
            // An empty or whitespace-only saved name falls back; output 3 with no "OutputName3"
            // entry returns fallback.
            string n = Settings.Get("OutputName" + output, "").Trim();
            return n.Length > 0 ? n : fallback;
        }

        // Save an output's name, trimmed and cut to the maximum length.
        public void SetOutputName(int output, string name)
        {
            // Null counts as empty, and a 20-character name is cut to its first 16. An empty name
            // is saved as empty, so OutputName then returns the fallback. OutputNamesChanged is
            // raised on every call.
            name = (name ?? "").Trim();
            if (name.Length > MaxOutputName) name = name.Substring(0, MaxOutputName);
            Settings.Set("OutputName" + output, name);
            if (OutputNamesChanged != null) OutputNamesChanged(this, EventArgs.Empty);
        }

        // Send one command; the reply is read on a worker thread so the window
        // never freezes while the device answers.
        public bool Send(string command, Action<CommandResult> after = null)
        {
            // When disconnected, nothing is queued, the address box flashes and false is returned;
            // true means only that the command was queued, and its outcome arrives later through
            // after.
            if (!Device.IsConnected)
            {
                Status("Not connected. Enter the device IP and press Connect first.", Theme.Bad);
                FlashConnection();
                return false;
            }
            Status("Sending: " + command, Theme.Text);
            // The completion callback is raised from the client side, so all handling is
            // marshalled through Ui and after therefore runs on the UI thread.
            Device.Enqueue(command, delegate(CommandResult result, string reply)
            {
                Ui(delegate
                {
                    switch (result)
                    {
                        case CommandResult.Success:
                            Status(command + "  ->  OK", Theme.Good);
                            break;
                        case CommandResult.Failed:
                            Status(command + "  ->  rejected by the device (" + reply + ")", Theme.Bad);
                            break;
                        case CommandResult.Timeout:
                            // The timeout is shown in whole seconds by integer division, so a
                            // TimeoutFor of 4500 ms reads as 4 s.
                            Status(command + "  ->  no answer within " + (Api.TimeoutFor(command) / 1000)
                                   + " s", Theme.Bad);
                            console.Append(LogKind.Error, "Timeout: " + command);
                            break;
                        default:
                            Status(command + "  ->  not sent (not connected)", Theme.Bad);
                            break;
                    }
                    // A command that rewrites the device's picture geometry
                    // (content layout, output layout, rotation) leaves its
                    // cached state out of date. Forget that state so the next
                    // visit to Open refetches rather than trusting the stale
                    // snapshot.
                    if (result == CommandResult.Success && ChangesWall(command)) WallKnown = false;
                    // after runs for every result, including rejections and timeouts, and after
                    // WallKnown has been updated.
                    if (after != null) after(result);
                });
            });
            return true;
        }

        // Send a list one command at a time, waiting for each answer.
        public bool SendAll(IList<string> commands, Action<bool> after = null)
        {
            // An empty list succeeds at once, and after is never called for it.
            if (commands.Count == 0) return true;
            // Every callback shares left and ok; callbacks run one at a time on the UI thread, so
            // the summary and after(ok) run once, when the last answer brings left to zero.
            int left = commands.Count;
            bool ok = true;
            foreach (string c in commands)
            {
                bool queued = Send(c, delegate(CommandResult r)
                {
                    if (r != CommandResult.Success) ok = false;
                    if (--left == 0)
                    {
                        Status(ok ? commands.Count + " commands sent OK"
                                  : "Some commands failed. See the Console page.",
                               ok ? Theme.Good : Theme.Bad);
                        if (after != null) after(ok);
                    }
                });
                // If a command cannot be queued, the loop stops and returns false. Commands
                // already queued still report, but left does not reach zero, so the summary and
                // after do not run.
                if (!queued) return false;
            }
            return true;
        }

        public void Status(string text, Color color)
        {
            // Writes straight to the label, so it must run on the UI thread; the worker-thread
            // paths in this form reach it only through Ui.
            statusText.Text = text;
            statusText.ForeColor = color;
        }

        private void FlashConnection()
        {
            // The address box turns light red, and a 900 ms timer restores the window colour and
            // disposes itself on its first tick.
            hostBox.BackColor = Color.FromArgb(255, 236, 236);
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 900;
            t.Tick += delegate
            {
                hostBox.BackColor = SystemColors.Window;
                t.Dispose();
            };
            t.Start();
        }

        // ------------------------------------------------------------------
        // Source size
        // ------------------------------------------------------------------
        public void SetSourceSize(string text, bool notify)
        {
            // The text is lowercased and split on 'x', so "3840 x 2160" gives 3840 and 2160.
            // Anything that does not yield exactly two integers of at least 16 falls back to 1920
            // x 1080.
            string[] p = text.ToLowerInvariant().Split('x');
            int w, h;
            if (p.Length != 2 || !int.TryParse(p[0].Trim(), out w) || !int.TryParse(p[1].Trim(), out h)
                || w < 16 || h < 16)
            {
                w = 1920; h = 1080;
            }
            // An unchanged size is neither saved nor announced.
            if (w == SourceWidth && h == SourceHeight) return;
            SourceWidth = w;
            SourceHeight = h;
            // Stored in the "w x h" form, matching the SourceSizes entries.
            Settings.Set("SourceSize", w + " x " + h);
            if (notify && SourceSizeChanged != null) SourceSizeChanged(this, EventArgs.Empty);
        }

        // ------------------------------------------------------------------
        // Thread marshalling
        // ------------------------------------------------------------------
        // BeginInvoke returns at once, so a worker thread that raises an event
        // never waits for the form's handler to finish.
        public void Ui(Action a)
        {
            // Before the window handle exists, or after disposal, the action is dropped rather
            // than queued.
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                // Off the UI thread the action is posted and this returns at once; errors from a
                // handle torn down between the checks and the post are swallowed. On the UI thread
                // the action runs immediately.
                try { BeginInvoke(a); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
            else a();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Device.Dispose();
            base.OnFormClosed(e);
        }
    }

    // ----------------------------------------------------------------------
    // A white, rounded panel with an optional title, used for the connection
    // card, the nav card and the content pages.
    // ----------------------------------------------------------------------
    public class Card : Panel
    {
        public string Title;
        /// <summary>
        /// The top padding is 46 with a title and 14 without, leaving room for the title drawn at y
        /// 14 in OnPaintBackground so docked children start below it.
        /// </summary>
        public Card(string title)
        {
            Title = title;
            // User painting with double buffering lets the rounded shape be drawn in
            // OnPaintBackground without flicker, and ResizeRedraw repaints the whole card on
            // resize so the corners follow the new size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            Font = Theme.Body;
            ForeColor = Theme.Text;
            Padding = new Padding(18, string.IsNullOrEmpty(title) ? 14 : 46, 18, 16);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The area outside the rounded path is cleared to the parent's colour so the card
            // looks rounded against its background; with no parent, Theme.Page is used.
            Color parent = Parent != null ? Parent.BackColor : Theme.Page;
            e.Graphics.Clear(parent);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Offset by half a pixel and shrunk by 1.5 so the anti-aliased 1-pixel border falls
            // inside the control bounds on every side.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath path = Theme.Round(r, 12f))
            using (SolidBrush b = new SolidBrush(Theme.Card))
            using (Pen border = new Pen(Theme.Border))
            {
                e.Graphics.FillPath(b, path);
                e.Graphics.DrawPath(border, path);
            }
            if (!string.IsNullOrEmpty(Title))
                TextRenderer.DrawText(e.Graphics, Title, Theme.H2, new Point(16, 14), Theme.Text,
                                      TextFormatFlags.NoPrefix);
        }
    }
}
