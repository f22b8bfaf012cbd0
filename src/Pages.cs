/*
 * Builds the device-control pages of a Windows Forms app: two rotation pages, an EDID page, a
 * System page for network and maintenance, and a Console page, plus a dialog for picking a custom
 * grid and the program entry point. Each page's constructor stacks cards with AddCard and wires
 * control events to App.Send. The completion callbacks record a value in App.Settings or update
 * the display only when the result is CommandResult.Success. Settings keys such as "RotLayout",
 * "Edid1" and "StaticIp" restore the last confirmed choices when a page is next built, and OnShown
 * refreshes content that can change while a page is hidden.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Vwp19Control
{
    // ---- Rotation (fixed layouts) -----------------------------------------------

    public sealed class RotationFixedPage : Page
    {
        /// <summary>
        /// Indexed in step with Api.RotationLayouts, so it needs at least as many entries as that
        /// array. DrawRotation reads the same index: 0 to 7 are the 3x1 and 3x2 stacks, and 8, 9
        /// and 10 are Pinwheel, Hollow and Cross.
        /// </summary>
        static readonly string[] Captions = { "3x1 left", "3x1 centre", "3x1 right", "3x1",
            "3x2 left", "3x2 centre", "3x2 right", "3x2", "Pinwheel", "Hollow", "Cross" };

        /// <summary>
        /// One tile per layout the API defines. The array's length drives the loop and the
        /// selection reset in Choose.
        /// </summary>
        readonly Tile[] tiles = new Tile[Api.RotationLayouts.Length];
        readonly PresetCard presets;

        public RotationFixedPage(MainForm app)
            : base(app, "Rotation Fixed", "Ready-made layouts that rotate all six outputs by 90°. " +
                                          "Pick one, then assign the outputs.")
        {
            Controls.Add(Theme.Label(Api.RotationNote, 24, 66, Theme.Small, Theme.Warn));
            // Starts the first card below the warning label placed at y 66.
            NextY = 96;

            var tips = new ToolTip();
            var layout = AddCard(new Card("Layout"), 236);
            // The stored layout number is 1-based, as sent to the device, so subtracting 1 gives
            // the tile index. The default 0 becomes -1, which matches no tile and leaves every
            // tile unselected.
            int current = app.Settings.GetInt("RotLayout", 0) - 1;
            for (int i = 0; i < tiles.Length; i++)
            {
                // Copied per iteration so each draw and click lambda keeps its own index rather
                // than the loop variable's final value.
                int index = i;
                tiles[i] = new Tile(Captions[i], (g, r, sel) => DrawRotation(g, r, index, sel));
                // Seven tiles per row on a 96 x 92 pitch. For example, i = 8 gives column 1 and
                // row 1, so the tile sits at (108, 136). Two rows fit in the 236-high card.
                tiles[i].Location = new Point(12 + i % 7 * 96, 44 + i / 7 * 92);
                tiles[i].Size = new Size(92, 86);
                tiles[i].Selected = i == current;
                tiles[i].Click += (s, e) => Choose(index);
                // The tooltip numbers layouts from 1, matching the number Choose sends to the
                // device.
                tips.SetToolTip(tiles[i], (i + 1) + ". " + Api.RotationLayouts[i]);
                layout.Controls.Add(tiles[i]);
            }

            AddCard(RoutingCard("Output routing",
                "Choose which cell of the source each rotated output shows.",
                Api.RotationWindows, Api.RotationWindows, "RotRoute", Api.SetRotationRoute),
                RoutingCardHeight(Api.RotationWindows));

            presets = AddCard(new PresetCard(app, "Rotation presets", "RotPreset",
                Api.SaveRotationPreset, Api.LoadRotationPreset,
                "This takes about 8 seconds."), 104);
        }

        /// <summary>
        /// Sends the 1-based layout number. The saved setting and the highlighted tile change only
        /// after the device reports success, so a failed command leaves the previous selection
        /// showing.
        /// </summary>
        void Choose(int i)
        {
            App.Send(Api.SetRotationLayout(i + 1), r =>
            {
                if (r != CommandResult.Success)
                {
                    return;
                }
                App.Settings.Set("RotLayout", (i + 1).ToString());
                for (int k = 0; k < tiles.Length; k++)
                {
                    tiles[k].Selected = k == i;
                }
            });
        }

        /// <summary>
        /// Layouts below 8 are drawn as a 3-column grid with one row (layouts 0 to 3) or two rows
        /// (4 to 7). layout % 4 picks which column is marked split, and an offset of 3 marks every
        /// column. For example, layout 5 gives stack 2 and offset 1, so split[1] and split[4] are
        /// true: the centre column of both rows. Higher layouts are drawn as explicit rectangles on
        /// a 4 x 3 grid of square cells.
        /// </summary>
        static void DrawRotation(Graphics g, Rectangle r, int layout, bool selected)
        {
            if (layout < 8)
            {
                int stack = layout < 4 ? 1 : 2;
                int offset = layout % 4;
                const int stackCols = 3;
                var split = new bool[stackCols * stack];
                for (int i = 0; i < split.Length; i++)
                {
                    split[i] = offset == 3 || i % stackCols == offset;
                }
                Tile.DrawGrid(g, r, stackCols, stack, selected, split);
                return;
            }

            using (var clear = new SolidBrush(Color.White)) g.FillRectangle(clear, r);
            const int cols = 4, rows = 3;
            // Cells stay square, so the smaller fit wins and the grid is centred in the spare
            // space. For example, an 80 x 45 area gives min(20, 15) = 15, so the grid is 60 x 45
            // and x0 = r.X + 10.
            float cell = Math.Min(r.Width / (float)cols, r.Height / (float)rows);
            float x0 = r.X + (r.Width - cols * cell) / 2;
            float y0 = r.Y + (r.Height - rows * cell) / 2;

            RectangleF[] cells;
            if (layout == 8)      // Pinwheel
            {
                // Four oblong blocks wind around a centre square at columns 1.5 to 2.5, row 1.
                // Shifting by half a cell keeps the 3-cell-wide shape centred in the 4-column
                // grid.
                cells = new[]
                {
                    new RectangleF(x0 + 0.5f * cell, y0,            2 * cell, cell),
                    new RectangleF(x0 + 2.5f * cell, y0,            cell,     2 * cell),
                    new RectangleF(x0 + 1.5f * cell, y0 + 2 * cell, 2 * cell, cell),
                    new RectangleF(x0 + 0.5f * cell, y0 + cell,     cell,     2 * cell),
                    new RectangleF(x0 + 1.5f * cell, y0 + cell,     cell,     cell),
                };
            }
            else if (layout == 9) // Hollow
            {
                // Six blocks form a ring around an empty middle covering columns 1 to 3 of row 1.
                cells = new[]
                {
                    new RectangleF(x0,              y0,            2 * cell, cell),
                    new RectangleF(x0 + 2 * cell,   y0,            2 * cell, cell),
                    new RectangleF(x0,              y0 + cell,     cell,     cell),
                    new RectangleF(x0 + 3 * cell,   y0 + cell,     cell,     cell),
                    new RectangleF(x0,              y0 + 2 * cell, 2 * cell, cell),
                    new RectangleF(x0 + 2 * cell,   y0 + 2 * cell, 2 * cell, cell),
                };
            }
            else                  // Cross
            {
                // A one-cell-wide vertical bar with a 1.5-cell arm on each side of its middle
                // cell.
                cells = new[]
                {
                    new RectangleF(x0 + 1.5f * cell, y0,            cell,     cell),
                    new RectangleF(x0,               y0 + cell,     1.5f * cell, cell),
                    new RectangleF(x0 + 1.5f * cell, y0 + cell,     cell,     cell),
                    new RectangleF(x0 + 2.5f * cell, y0 + cell,     1.5f * cell, cell),
                    new RectangleF(x0 + 1.5f * cell, y0 + 2 * cell, cell,     cell),
                };
            }

            // Each cell is filled and then outlined in white, so adjacent blocks stay visually
            // separate.
            using (var fill = new SolidBrush(Theme.Accent))
            using (var line = new Pen(Color.White))
            {
                foreach (RectangleF c in cells)
                {
                    g.FillRectangle(fill, c);
                    g.DrawRectangle(line, c.X, c.Y, c.Width, c.Height);
                }
            }
        }

        /// <summary>
        /// Both rotation pages use the same preset key and preset API calls, so the name list is
        /// reloaded each time this page is shown, not only when it is built.
        /// </summary>
        public override void OnShown() { presets.RefreshNames(); }
    }


    // ---- Rotation (user-defined windows) ----------------------------------------

    public sealed class RotationAnyPage : Page
    {
        readonly PresetCard presets;

        public RotationAnyPage(MainForm app)
            : base(app, "Rotation Any",
                   "Place each of the six rotation windows yourself, at any angle from 0 to 359°.")
        {
            Controls.Add(Theme.Label(Api.RotationNote, 24, 66, Theme.Small, Theme.Warn));
            NextY = 96;
            // The editor gets one slot per rotation window. Its callback forwards the window
            // number and the window's position, size and angle to Api.SetRotationWindow.
            var editor = AddCard(new WindowEditor(app, "Rotation windows", Api.RotationWindows, true, "RotWin",
                (n, w) => Api.SetRotationWindow(n, w.X, w.Y, w.W, w.H, w.Angle)), 392);
            // Reset reads App.SourceWidth and App.SourceHeight when it runs, so it uses the source
            // size current at that moment. The Load call below uses the size at construction. Both
            // lay the windows out as a 3 x 2 grid.
            editor.Reset = () => editor.SetWindows(WindowEditor.Grid(Api.RotationWindows, 3, 2, App.SourceWidth, App.SourceHeight));
            editor.Load(WindowEditor.Grid(Api.RotationWindows, 3, 2, app.SourceWidth, app.SourceHeight));
            editor.Canvas.ShowGrid = false;

            presets = AddCard(new PresetCard(app, "Rotation presets", "RotPreset",
                Api.SaveRotationPreset, Api.LoadRotationPreset,
                "This takes about 8 seconds."), 104);
        }

        public override void OnShown() { presets.RefreshNames(); }
    }

    // ---- EDID -------------------------------------------------------------------

    public sealed class EdidPage : Page
    {
        public EdidPage(MainForm app)
            : base(app, "EDID", "Choose the resolution each digital input reports to the source.")
        {
            var card = AddCard(new Card("Input EDID"), 214);
            for (int i = 0; i < Api.EdidPorts.Length; i++)
            {
                // Ports are numbered from 1 for the command and for the settings key, for example
                // "Edid1".
                int port = i + 1;
                string key = "Edid" + port;
                card.Controls.Add(Theme.Label(Api.EdidPorts[i], 20, 58 + i * 42, Theme.Bold, Theme.Text));
                // Rows are 42 px apart, and the combo sits 4 px above its label's baseline.
                var combo = Theme.Combo(Api.EdidTypeNames, 120, 54 + i * 42, 200);
                // A missing setting gives -1, which leaves the combo with no selection rather than
                // claiming a type the device may not have.
                combo.SelectedIndex = app.Settings.GetInt(key, -1);
                // SelectionChangeCommitted fires only for user choices, so the programmatic
                // reverts below do not send another command.
                combo.SelectionChangeCommitted += (s, e) =>
                {
                    int index = combo.SelectedIndex;
                    // There are two revert paths. If Send returns false, the combo reverts at
                    // once. If the command was sent but fails, the callback reverts it. Either way
                    // it shows the last value the device accepted.
                    bool sent = app.Send(Api.SetEdid(port, index), r =>
                    {
                        if (r == CommandResult.Success) app.Settings.Set(key, index.ToString());
                        else combo.SelectedIndex = app.Settings.GetInt(key, -1);
                    });
                    if (!sent)
                    {
                        combo.SelectedIndex = app.Settings.GetInt(key, -1);
                    }
                };
                card.Controls.Add(combo);
            }
            card.Controls.Add(Theme.Label("Rewriting an EDID takes about 3 seconds, and the source may briefly " +
                                          "lose signal.", 20, 184, Theme.Small, Theme.Muted));
            card.Controls.Add(Theme.Label("VGA, YPbPr and CVBS are analogue inputs and have no EDID.",
                                          20, 164, Theme.Small, Theme.Muted));
        }
    }

    // ---- System -----------------------------------------------------------------

    public sealed class SystemPage : Page
    {
        readonly Label info;
        readonly RadioButton dhcp;
        readonly RadioButton stat;
        readonly TextBox ip;
        readonly Label derived;

        public SystemPage(MainForm app)
            : base(app, "System")
        {
            // The local card variable shadows the field, which is why the label is assigned
            // through this.info.
            var info = AddCard(new Card("Information"), 196);
            this.info = new Label
            {
                Location = new Point(18, 46),
                Size = new Size(660, 140),
                Font = Theme.Body,
                ForeColor = Theme.Text,
                BackColor = Color.Transparent
            };
            info.Controls.Add(this.info);

            var net = AddCard(new Card("Network"), 226);
            dhcp = new RadioButton { Text = "DHCP", Location = new Point(20, 48), AutoSize = true,
                                     BackColor = Color.Transparent };
            stat = new RadioButton { Text = "Static IP", Location = new Point(110, 48), AutoSize = true,
                                     BackColor = Color.Transparent, Checked = true };
            net.Controls.Add(dhcp);
            net.Controls.Add(stat);
            net.Controls.Add(Theme.Label("IP address", 20, 84, Theme.Small, Theme.Muted));
            ip = new TextBox { Location = new Point(20, 102), Width = 180, Font = Theme.Body,
                               Text = app.Settings.Get("StaticIp", "") };
            net.Controls.Add(ip);
            derived = Theme.Label("", 216, 105, Theme.Body, Theme.Muted);
            net.Controls.Add(derived);
            ip.TextChanged += (s, e) => UpdateDerived();
            // Only dhcp is handled because the two radio buttons share a container: checking
            // either one changes dhcp.Checked. The address box stays editable only for a static
            // address.
            dhcp.CheckedChanged += (s, e) => { ip.Enabled = stat.Checked; UpdateDerived(); };

            var write = new PillButton("Write network settings", ButtonKind.Primary, 20, 142, 200);
            write.Click += (s, e) => WriteNetwork();
            net.Controls.Add(write);
            net.Controls.Add(Theme.Label("New settings take effect after the device reboots, including this " +
                                         "connection. Reconnect at the new address.", 20, 186, Theme.Small, Theme.Muted));
            // Sets the hint text for the initial state before any event has fired.
            UpdateDerived();

            var maint = AddCard(new Card("Maintenance"), 118);
            var reboot = new PillButton("Reboot", ButtonKind.Soft, 20, 54, 130);
            var reset = new PillButton("Factory reset", ButtonKind.Danger, 160, 54, 150);
            // A null note tells Reboot to ask for confirmation first.
            reboot.Click += (s, e) => Reboot(null);
            reset.Click += (s, e) =>
            {
                // Button2, Cancel, is the default button, so pressing Enter does not erase the
                // unit.
                var answer = MessageBox.Show(this, "Restore the device to factory defaults?\n\n" +
                    "All settings and presets on the unit are erased.",
                    AppInfo.Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (answer == DialogResult.OK) App.Send(Api.FactoryReset);
            };
            maint.Controls.Add(reboot);
            maint.Controls.Add(reset);

            // When discovery data changes, the network controls are loaded from the unit and the
            // information text is rebuilt.
            app.DiscoveredChanged += (s, e) => { FillFromUnit(); OnShown(); };
        }

        /// <summary>
        /// Does nothing until a device has been discovered. Both radio buttons are set explicitly
        /// from the unit's DHCP flag. UpdateDerived is called at the end because assigning the same
        /// text again does not raise TextChanged.
        /// </summary>
        void FillFromUnit()
        {
            DiscoveredDevice d = App.LastDiscovered;
            if (d == null) return;
            dhcp.Checked = d.Dhcp;
            stat.Checked = !d.Dhcp;
            ip.Text = d.Ip;
            UpdateDerived();
        }

        /// <summary>
        /// Shows one of four states: DHCP in use, a valid address with its fixed mask and a gateway
        /// from Api.GatewayFor, an empty box with a prompt, or invalid text in the Bad colour.
        /// Empty and valid both stay Muted, so only malformed input is highlighted.
        /// </summary>
        void UpdateDerived()
        {
            if (dhcp.Checked)
            {
                derived.Text = "The address comes from your DHCP server.";
                derived.ForeColor = Theme.Muted;
                return;
            }
            bool valid = Api.IsValidIPv4(ip.Text);
            bool empty = ip.Text.Trim().Length == 0;
            derived.Text = valid
                ? "Mask 255.255.255.0   Gateway " + Api.GatewayFor(ip.Text)
                : empty ? "Type the address the unit should use, or use Find to read its own."
                        : "Enter a valid IPv4 address";
            derived.ForeColor = valid || empty ? Theme.Muted : Theme.Bad;
        }

        /// <summary>
        /// Builds either the DHCP command or the static command from the trimmed address. An
        /// invalid static address stops here with a status message. The address is stored in
        /// settings before the command is sent.
        /// </summary>
        void WriteNetwork()
        {
            string command;
            if (dhcp.Checked) command = Api.NetworkDhcp();
            else
            {
                if (!Api.IsValidIPv4(ip.Text))
                {
                    App.Status("Enter a valid IPv4 address", Theme.Bad);
                    return;
                }
                command = Api.NetworkStatic(ip.Text.Trim());
                App.Settings.Set("StaticIp", ip.Text.Trim());
            }
            string newAddress = dhcp.Checked ? "the address your DHCP server assigns" : ip.Text.Trim();
            // With no live connection, the command goes straight to App.Send with no confirmation
            // and no reboot offer.
            if (!App.Device.IsConnected)
            {
                App.Send(command);
                return;
            }
            string summary = dhcp.Checked
                ? "DHCP: the unit takes its address from your DHCP server."
                : "Static IP " + ip.Text.Trim() + "\nMask 255.255.255.0, gateway " + Api.GatewayFor(ip.Text);
            var answer = MessageBox.Show(this,
                "Write these network settings to the unit?\n\n" + summary + "\n\n" +
                "They take effect when the unit next reboots. From then on it answers at the new " +
                "address only; it answers at " + App.Device.Host + " now.",
                AppInfo.Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.OK) return;
            // The reboot offer appears only after the write succeeds. The new address is passed on
            // so the status line says where to reconnect.
            App.Send(command, r =>
            {
                if (r != CommandResult.Success) return;
                var reboot = MessageBox.Show(this,
                    "Network settings written. They apply after a reboot.\n\nReboot the device now? " +
                    "Afterwards, reconnect using " + newAddress + ".",
                    AppInfo.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (reboot == DialogResult.Yes) Reboot(newAddress);
            });
        }

        /// <summary>
        /// A non-null note means the network flow has already confirmed with the user, so only a
        /// plain reboot asks first. The status message names the new address when one was given.
        /// </summary>
        void Reboot(string note)
        {
            if (note == null)
            {
                var answer = MessageBox.Show(this, "Reboot the device now?", AppInfo.Title,
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (answer != DialogResult.OK) return;
            }
            App.Send(Api.Reboot, r =>
            {
                if (r == CommandResult.Success)
                    App.Status("Rebooting." + (note != null ? " Reconnect using " + note + "." : " Reconnect when the unit is back up."), Theme.Warn);
            });
        }

        /// <summary>
        /// Rebuilds the information text from the current connection and the last discovered
        /// device. It is called both when the page is shown and after discovery changes.
        /// </summary>
        public override void OnShown()
        {
            var lines = new System.Collections.Generic.List<string>();
            lines.Add("Software version:  " + AppInfo.Version);
            lines.Add("Control protocol:  ASCII over telnet, port " + Api.TelnetPort + " (API V3)");
            lines.Add("Connection:  " + (App.Device.IsConnected
                ? App.Device.Host + ":" + App.Device.Port : "not connected"));
            DiscoveredDevice d = App.LastDiscovered;
            if (d != null)
            {
                lines.Add("");
                lines.Add("Unit:  " + AppInfo.Model);
                lines.Add("MAC:  " + d.Mac + "     IP: " + d.Ip + " (" + (d.Dhcp ? "DHCP" : "static") + ")" +
                          "     Mask: " + d.Mask + "     Gateway: " + d.Gateway);
            }
            else
            {
                lines.Add("Use Find (top left) to read the unit's MAC address and network details.");
            }
            info.Text = string.Join("\n", lines);
        }
    }

    // ---- Console ----------------------------------------------------------------

    public sealed class ConsolePage : Page
    {
        readonly RichTextBox log;
        readonly TextBox input;
        /// <summary>
        /// Commands that were sent successfully, with consecutive duplicates collapsed.
        /// </summary>
        readonly System.Collections.Generic.List<string> history = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Ranges from 0 to history.Count. The value Count means the position past the newest
        /// entry, shown as an empty line.
        /// </summary>
        int historyPos;

        public ConsolePage(MainForm app)
            : base(app, "Console", "Every command and response, plus a line for typing commands directly.")
        {
            // The card variable shadows the log field, so the RichTextBox is reached through
            // this.log.
            var log = AddCard(new Card("Log"), 396);
            this.log = new RichTextBox
            {
                Location = new Point(18, 48),
                Size = new Size(664, 290),
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(24, 26, 34),
                ForeColor = Color.Gainsboro,
                Font = Theme.Mono,
                DetectUrls = false,
                WordWrap = false
            };
            log.Controls.Add(this.log);
            // Typed text is forced to upper case, and its length is capped at Api.MaxLineLength.
            input = new TextBox { Location = new Point(18, 350), Width = 400, Font = Theme.Mono,
                                  MaxLength = Api.MaxLineLength, CharacterCasing = CharacterCasing.Upper };
            input.KeyDown += InputKeyDown;
            log.Controls.Add(input);
            var send = new PillButton("Send", ButtonKind.Primary, 428, 346, 80);
            var clear = new PillButton("Clear", ButtonKind.Soft, 516, 346, 76);
            var copy = new PillButton("Copy", ButtonKind.Soft, 600, 346, 82);
            send.Click += (s, e) => SendInput();
            clear.Click += (s, e) => this.log.Clear();
            copy.Click += (s, e) =>
            {
                if (this.log.TextLength == 0) return;
                // Clipboard.SetText throws ExternalException when another process holds the
                // clipboard. That case is reported as a warning instead of an error.
                try
                {
                    Clipboard.SetText(this.log.Text);
                    app.Status("Log copied", Theme.Good);
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    // Another program holds the clipboard for a moment. Retrying usually works.
                    app.Status("The clipboard is in use by another program. Press Copy again.", Theme.Warn);
                }
            };
            log.Controls.Add(send);
            log.Controls.Add(clear);
            log.Controls.Add(copy);

            var reference = AddCard(new Card("Command reference (double-click to use)"), 420);
            var list = new ListView
            {
                Location = new Point(18, 48),
                Size = new Size(664, 356),
                View = View.Details,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BorderStyle = BorderStyle.None,
                Font = Theme.Body
            };
            list.Columns.Add("Command", 250);
            list.Columns.Add("What it does", 390);
            foreach (var pair in Api.Reference)
            {
                var item = new ListViewItem(new[] { pair.Key, pair.Value });
                // Without this flag each sub-item would take the row's style, and the description
                // column could not use a different font from the monospaced command column.
                item.UseItemStyleForSubItems = false;
                item.Font = Theme.Mono;
                item.SubItems[1].Font = Theme.Body;
                list.Items.Add(item);
            }
            // Activating a row only copies the command into the input and puts the caret at the
            // end, so it can be edited before it is sent.
            list.ItemActivate += (s, e) =>
            {
                if (list.SelectedItems.Count == 0) return;
                input.Text = list.SelectedItems[0].Text;
                input.Focus();
                input.SelectionStart = input.TextLength;
            };
            reference.Controls.Add(list);
        }

        /// <summary>
        /// Return sends the line, and its key press is suppressed so the text box does not handle
        /// it. Up and Down step through history. For example, with history [A, B] and historyPos 2,
        /// Up shows B, Up again shows A, and further Up presses stay on A. Down from A shows B,
        /// then an empty line at position 2.
        /// </summary>
        void InputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                SendInput();
            }
            else if (e.KeyCode == Keys.Up && history.Count > 0)
            {
                historyPos = Math.Max(0, historyPos - 1);
                input.Text = history[historyPos];
                input.SelectionStart = input.TextLength;
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Down && history.Count > 0)
            {
                historyPos = Math.Min(history.Count, historyPos + 1);
                input.Text = historyPos < history.Count ? history[historyPos] : "";
                input.SelectionStart = input.TextLength;
                e.Handled = true;
            }
        }

        /// <summary>
        /// The line is normalized first, and empty input does nothing. History changes and the
        /// input clears only if App.Send accepts the command, so rejected text stays for editing.
        /// After a send, historyPos is reset past the newest entry.
        /// </summary>
        void SendInput()
        {
            string command = Api.Normalize(input.Text);
            if (command.Length == 0) return;
            if (App.Send(command))
            {
                if (history.Count == 0 || history[history.Count - 1] != command) history.Add(command);
                historyPos = history.Count;
                input.Clear();
            }
        }

        /// <summary>
        /// Each entry is a grey timestamp followed by a coloured direction marker and the text.
        /// </summary>
        public void Append(LogKind kind, string text)
        {
            Color color;
            string prefix;
            switch (kind)
            {
                case LogKind.Sent: color = Color.FromArgb(130, 170, 255); prefix = ">> "; break;
                case LogKind.Received: color = Color.FromArgb(120, 220, 140); prefix = "<< "; break;
                case LogKind.Error: color = Color.FromArgb(255, 120, 120); prefix = "!! "; break;
                default: color = Color.FromArgb(170, 176, 190); prefix = "-- "; break;
            }
            // Once the log passes 3000 lines, the oldest 1000 are cut. ReadOnly is lifted only for
            // the deletion and restored straight after.
            if (log.Lines.Length > 3000)
            {
                log.Select(0, log.GetFirstCharIndexFromLine(1000));
                log.ReadOnly = false;
                log.SelectedText = "";
                log.ReadOnly = true;
            }
            // The caret is moved to the end with no selection so that SelectionColor applies to
            // the text appended next.
            log.SelectionStart = log.TextLength;
            log.SelectionLength = 0;
            log.SelectionColor = Color.FromArgb(110, 116, 130);
            log.AppendText(DateTime.Now.ToString("HH:mm:ss.fff") + "  ");
            log.SelectionColor = color;
            log.AppendText(prefix + text + "\n");
            // Scrolls so the newest line stays visible.
            log.ScrollToCaret();
        }
    }

    /// <summary>
    /// Returns a column and row count through Cols and Rows once the user presses Apply. The caller
    /// reads them after ShowDialog returns OK.
    /// </summary>
    public sealed class CustomLayoutDialog : Form
    {
        readonly NumericUpDown cols;
        readonly NumericUpDown rows;
        readonly Label note;
        readonly Button ok;
        public int Cols { get { return (int)cols.Value; } }
        public int Rows { get { return (int)rows.Value; } }

        public CustomLayoutDialog(int initialCols, int initialRows)
        {
            Theme.Dialog(this, "Custom layout", 340, 168);

            Controls.Add(new Label { Text = "Columns (displays across)", Location = new Point(14, 18),
                                     AutoSize = true });
            // Each spinner alone allows 1 to Api.Outputs, but the product of the two is checked
            // separately in Check.
            cols = Theme.Number(220, 14, 100, 1, Api.Outputs, initialCols);
            Controls.Add(cols);
            Controls.Add(new Label { Text = "Rows (displays down)", Location = new Point(14, 52), AutoSize = true });
            rows = Theme.Number(220, 48, 100, 1, Api.Outputs, initialRows);
            Controls.Add(rows);
            note = new Label { Location = new Point(14, 86), Size = new Size(312, 34) };
            Controls.Add(note);
            ok = new Button { Text = "Apply", Location = new Point(162, 126), Size = new Size(80, 28),
                              DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Location = new Point(248, 126), Size = new Size(80, 28),
                                      DialogResult = DialogResult.Cancel };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            cols.ValueChanged += (s, e) => Check();
            rows.ValueChanged += (s, e) => Check();
            // Runs once so the note and the Apply state match the initial values before the user
            // changes anything.
            Check();
        }

        /// <summary>
        /// Apply is enabled only while Cols x Rows fits the output count. For example, with six
        /// outputs, 3 x 2 uses 6 of 6 and is allowed, while 4 x 2 needs 8 and disables Apply.
        /// </summary>
        void Check()
        {
            int cells = Cols * Rows;
            bool fits = cells <= Api.Outputs;
            ok.Enabled = fits;
            note.ForeColor = fits ? Theme.Muted : Theme.Bad;
            note.Text = fits
                ? Cols + " x " + Rows + " uses " + cells + " of the " + Api.Outputs + " outputs."
                : Cols + " x " + Rows + " needs " + cells + " displays; the unit has " + Api.Outputs + " outputs.";
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms and the clipboard calls used on the Console page need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new MainForm();
            // An address on the command line opens and connects in one step.
            if (args.Length > 0)
            {
                // Connecting waits until the form has been shown, so the connection's status and
                // log output have a visible window to go to.
                form.Shown += (s, e) => form.ConnectTo(args[0]);
            }
            Application.Run(form);
        }
    }
}
