using System;
using System.Drawing;
using System.Windows.Forms;

namespace Vwp19Control
{
    /// <summary>One page per function; all card content is positioned the same way so every page
    /// lines up at the same 700px column.</summary>
    public abstract class Page : Panel
    {
        protected const int CardWidth = 700;

        protected readonly MainForm App;
        /// <summary>
        /// 64 with no subtitle, 76 below a subtitle: where the first card goes.
        /// </summary>
        protected int NextY = 64;
        private readonly Panel spacer = new Panel { Size = new Size(1, 8), BackColor = Theme.Page };

        protected Page(MainForm app, string title, string subtitle = null)
        {
            App = app;
            Dock = DockStyle.Fill;
            AutoScroll = true;
            BackColor = Theme.Page;

            Controls.Add(Theme.Label(title, 22, 16, Theme.H1, Theme.Text));
            if (subtitle != null)
            {
                Controls.Add(Theme.Label(subtitle, 24, 46, Theme.Body, Theme.Muted));
                NextY = 76;
            }
        }

        /// <summary>
        /// Cards stack with a 16 px gap. The 8 px spacer is added once and moved under the newest
        /// card, so scrolling stops a little past the last one.
        /// </summary>
        protected T AddCard<T>(T card, int height) where T : Card
        {
            card.Location = new Point(24, NextY);
            card.Size = new Size(CardWidth, height);
            Controls.Add(card);
            NextY += height + 16;
            spacer.Location = new Point(0, NextY);
            if (spacer.Parent == null) { Controls.Add(spacer); }
            return card;
        }

        /// <summary>Called when the page becomes visible.</summary>
        public virtual void OnShown() { }

        /// <summary>The numbers 1 to <paramref name="count"/> as text.</summary>
        protected static string[] Numbers(int count)
        {
            string[] names = new string[count];
            for (int i = 0; i < count; i++) { names[i] = (i + 1).ToString(); }
            return names;
        }

        /// <summary>How many output boxes go on one row of the routing card.</summary>
        private static int RoutingPerRow(int outputs)
        {
            // Always four per row, whatever the output count.
            return 4;
        }

        /// <summary>Height of a routing card: the header, one row per rank of output boxes, and the buttons.</summary>
        protected static int RoutingCardHeight(int outputs)
        {
            // Rounds up: 10 outputs give (10 + 3) / 4 = 3 ranks, so 126 + 150 = 276 px.
            int ranks = (outputs + RoutingPerRow(outputs) - 1) / RoutingPerRow(outputs);
            return 126 + ranks * 50;
        }

        /// <summary>
        /// One dropdown per output, each offering <paramref name="cells"/> ports, labelled with the
        /// output's name when it has one (MainForm.OutputName - follows renames live, falls back to
        /// "Output N") and preset with the remembered choices, plus the "In order" and "Apply routing"
        /// buttons. Ten outputs do not fit in one line at readable widths, so they are spread over
        /// several.
        /// </summary>
        protected Card RoutingCard(string title, string hint, int outputs, int cells,
            string settingsKey, Func<int[], string> build)
        {
            Card card = new Card(title);
            card.Controls.Add(Theme.Label(hint, 18, 42, Theme.Body, Theme.Muted));

            ComboBox[] combos = new ComboBox[outputs];
            Label[] names = new Label[outputs];
            // A comma list of 1-based port numbers, one per output, written only after the device
            // accepted a routing.
            string[] remembered = App.Settings.Get(settingsKey, "").Split(',');
            int perRow = RoutingPerRow(outputs);
            const int cellW = 168;
            for (int o = 0; o < outputs; o++)
            {
                // Output index 5 lands in column 1, rank 1: x 186, y 120.
                int x = 18 + o % perRow * cellW;
                int y = 70 + o / perRow * 50;
                names[o] = Theme.Label("Output " + (o + 1), x + 2, y, Theme.Small, Theme.Muted);
                card.Controls.Add(names[o]);
                combos[o] = Theme.Combo(Theme.Numbered("HDMI Output Port ", cells), x, y + 18, cellW - 12);
                int remember;
                // The remembered list is used only if it has one entry per output and this entry
                // is a port in 1..cells. Otherwise the output gets o % cells, which wraps: with 4
                // ports, output index 5 gets port 2.
                combos[o].SelectedIndex = remembered.Length == outputs && int.TryParse(remembered[o], out remember)
                    && remember >= 1 && remember <= cells ? remember - 1 : o % cells;
                card.Controls.Add(combos[o]);
            }
            // Names can change while the card is shown; follow them, whichever page is open.
            Action showNames = delegate
            {
                for (int o = 0; o < outputs; o++)
                {
                    string name = App.OutputName(o + 1, "");
                    // Output names are looked up 1-based.
                    names[o].Text = name.Length > 0 ? (o + 1) + ". " + name : "Output " + (o + 1);
                }
            };
            showNames();
            App.OutputNamesChanged += delegate { showNames(); };

            // The buttons sit 48 px above the bottom of a card of RoutingCardHeight(outputs). This
            // lines up only if the card is added with that same height.
            int buttons = RoutingCardHeight(outputs) - 48;
            PillButton inOrder = new PillButton("In order", ButtonKind.Soft, 18, buttons, 110);
            PillButton apply = new PillButton("Apply routing", ButtonKind.Primary, 138, buttons, 140);
            inOrder.Click += delegate
            {
                for (int o = 0; o < outputs; o++) { combos[o].SelectedIndex = o % cells; }
            };
            apply.Click += delegate
            {
                int[] order = new int[outputs];
                string[] text = new string[outputs];
                for (int o = 0; o < outputs; o++)
                {
                    // The device takes 1-based port numbers, and the same numbers are what get
                    // remembered.
                    order[o] = combos[o].SelectedIndex + 1;
                    text[o] = order[o].ToString();
                }
                App.Send(build(order), delegate(CommandResult r)
                {
                    // A refused routing leaves the remembered list alone, though the combos keep
                    // what the user picked.
                    if (r == CommandResult.Success) { App.Settings.Set(settingsKey, String.Join(",", text)); }
                });
            };
            card.Controls.Add(inOrder);
            card.Controls.Add(apply);
            return card;
        }
    }
}
