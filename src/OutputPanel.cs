using System;
using System.Drawing;
using System.Windows.Forms;

namespace Vwp19Control
{
    /// <summary>
    /// Output panel: pick an output (0 = all) and edit its settings. The device can't report its
    /// settings, so each output's settings are remembered here and shown from memory; "-" means not
    /// known yet.
    /// </summary>
    public sealed class OutputPanel : Card
    {
        /// <summary>
        /// Output numbers go to the device as they stand, 0 included for all outputs.
        /// </summary>
        private readonly MainForm app;
        private static readonly string[] PictureAttrs = { "BRI", "SAT", "CON", "HUE" };
        private static readonly string[] PictureNames = { "Brightness", "Saturation", "Contrast", "Hue" };

        /// <summary>Everything this panel knows about one output; output 0 keeps the all-outputs
        /// values as its own entry. -1 means "not set from this app yet".</summary>
        private sealed class State
        {
            /// <summary>
            /// -1 works directly as a combo SelectedIndex, which shows an empty dropdown for "not
            /// set".
            /// </summary>
            public int Res = -1, Clr = -1, Rng = -1, Flp = -1, Bwe = -1, Gam = -1, Ton = -1;
            public int[] Picture = { -1, -1, -1, -1 };

            /// <summary>
            /// Eleven numbers in a fixed order that Parse reads back. A fresh State gives
            /// "-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1".
            /// </summary>
            public string Text()
            {
                return Res + "," + Clr + "," + Rng + "," + Flp + "," + Bwe + "," + Gam + "," + Ton
                     + "," + Picture[0] + "," + Picture[1] + "," + Picture[2] + "," + Picture[3];
            }

            /// <summary>
            /// Any stored index outside the current list becomes unknown, so assigning it to
            /// SelectedIndex later cannot go out of range. For example, Fit(5, 4) is -1.
            /// </summary>
            private static int Fit(int v, int count)
            {
                return v < 0 || v >= count ? -1 : v;
            }

            public static State Parse(string text)
            {
                State r = new State();
                // Null or empty text splits to a single element and so yields an all-unknown
                // state.
                string[] p = (text ?? "").Split(',');
                int[] v = new int[11];
                // Any malformed entry (wrong count or a non-number) discards the whole entry;
                // nothing is half-read.
                if (p.Length != 11) { return r; }
                for (int i = 0; i < 11; i++) { if (!int.TryParse(p[i], out v[i])) { return r; } }
                r.Res = Fit(v[0], Api.Resolutions.Length); r.Clr = Fit(v[1], Api.ColorSpaces.Length);
                r.Rng = Fit(v[2], Api.Ranges.Length); r.Flp = Fit(v[3], Api.Flips.Length);
                r.Bwe = Fit(v[4], Api.Levels.Length); r.Gam = Fit(v[5], Api.Levels.Length);
                r.Ton = Fit(v[6], Api.Tones.Length);
                // Picture values are kept only in 0..255.
                for (int i = 0; i < 4; i++) { r.Picture[i] = Fit(v[7 + i], 256); }
                return r;
            }
        }

        // 0 = all outputs, 1..9 = the individual ones.
        private readonly State[] states = new State[10];
        private readonly Chip[] outputChips = new Chip[10];

        private readonly ComboBox video, audio, res, clr, rng, flp, bwe, gam, ton;
        private readonly FlatSlider[] sliders = new FlatSlider[4];
        private readonly Label[] sliderValues = new Label[4];
        private readonly Panel body;
        private readonly ToolTip tips = new ToolTip();
        // Programmatic combo changes (and re-reads) must not send anything.
        private bool loading;
        private int output = 1;
        private PillButton rename;

        public OutputPanel(MainForm app) : base(null)
        {
            this.app = app;
            for (int i = 0; i < states.Length; i++)
            {
                // A missing key reads as "", which gives all-unknown.
                states[i] = State.Parse(app.Settings.Get("OutState" + i, ""));
            }

            Padding = new Padding(4, 8, 2, 8);
            body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Card };
            Controls.Add(body);

            int y = 16;
            Heading("Input", ref y);
            video = Row("Video source", Api.VideoSources, ref y);
            audio = Row("Audio source", Api.AudioSources, ref y);
            // The stored source is 1-based like the device's numbering; the default 0 becomes
            // index -1, an empty dropdown.
            video.SelectedIndex = app.Settings.GetInt("VideoSource", 0) - 1;
            audio.SelectedIndex = app.Settings.GetInt("AudioSource", 0) - 1;
            video.SelectionChangeCommitted += delegate { SendGlobal(video, "VideoSource", Api.SetVideoSource(video.SelectedIndex + 1)); };
            audio.SelectionChangeCommitted += delegate { SendGlobal(audio, "AudioSource", Api.SetAudioSource(audio.SelectedIndex + 1)); };

            y += 8;
            Heading("Output", ref y);
            // Heading has already moved y down by 32, so y - 36 puts the button on the heading's
            // own row.
            rename = new PillButton("Rename", ButtonKind.Soft, 236, y - 36, 82);
            rename.Click += delegate { Rename(); };
            body.Controls.Add(rename);
            // Outputs 1 to 9, then "All" in the last place.
            for (int n = 1; n <= 10; n++)
            {
                // Declared inside the loop so each chip's handler captures its own output. The
                // tenth position maps to 0, and outputChips is indexed by output number, not
                // position.
                int output = n == 10 ? 0 : n;
                int i = n - 1;
                // Five chips per row, 62 px apart, rows 34 px apart. Out 7 (i = 6) sits at x 78,
                // one row down.
                Chip chip = new Chip(output == 0 ? "All" : "Out " + output, 16 + (i % 5) * 62, y + (i / 5) * 34, 56);
                chip.Click += delegate { SelectOutput(output); };
                outputChips[output] = chip;
                body.Controls.Add(chip);
            }
            // Two rows of chips.
            y += 78;
            ShowOutputNames();
            app.OutputNamesChanged += delegate { ShowOutputNames(); };
            res = Row("Resolution", Api.Resolutions, ref y);
            clr = Row("Colour space", Api.ColorSpaceNames, ref y);
            rng = Row("Colour range", Api.RangeNames, ref y);
            flp = Row("Flip", Api.FlipNames, ref y);
            // Flipping makes the TVs black for a few seconds while they resync; the note answers the
            // "my picture went black" before anyone has to work out which control did.
            Hook(res, st => st.Res, (st, v) => st.Res = v, (o, v) => Api.SetResolution(o, v + 1), app.AfterResolutionChange);
            Hook(clr, st => st.Clr, (st, v) => st.Clr = v, (o, v) => Api.SetColorSpace(o, v));
            Hook(rng, st => st.Rng, (st, v) => st.Rng = v, (o, v) => Api.SetRange(o, v));
            Hook(flp, st => st.Flp, (st, v) => st.Flp = v, (o, v) => Api.SetFlip(o, v));
            // Row has already moved y down by 36, so y - 5 tucks the note into the gap under the
            // Flip row.
            body.Controls.Add(Theme.Label("Flip makes the displays resync (black for a few seconds).", 16, y - 5, Theme.Small, Theme.Muted));
            y += 14;

            y += 8;
            Heading("Picture", ref y);
            for (int i = 0; i < 4; i++)
            {
                // Per-iteration copy so each slider's handlers refer to their own slider.
                int slider = i;
                body.Controls.Add(Theme.Label(PictureNames[i], 16, y + 3, Theme.Body, Theme.Muted));
                sliders[i] = new FlatSlider
                {
                    Location = new Point(106, y), Size = new Size(176, 24),
                    Text = PictureNames[i] + " slider", AccessibleName = PictureNames[i],
                };
                sliderValues[i] = Theme.Label("—", 288, y + 3, Theme.Bold, Theme.Text);
                // The label follows the drag live; only Committed sends.
                sliders[i].ValueChanged += delegate { sliderValues[slider].Text = sliders[slider].Value.ToString(); };
                sliders[i].Committed += delegate { SendPicture(slider); };
                sliderValues[i].Cursor = Cursors.Hand;
                // If the output already holds 128, SendPicture sends nothing.
                sliderValues[i].DoubleClick += delegate { sliders[slider].Value = 128; SendPicture(slider); };
                body.Controls.Add(sliders[i]);
                body.Controls.Add(sliderValues[i]);
                y += 34;
            }
            body.Controls.Add(Theme.Label("Double-click a value to reset it to 128.", 16, y, Theme.Small, Theme.Muted));
            y += 26;

            Heading("Processing", ref y);
            bwe = Row("B/W extension", Api.LevelNames, ref y);
            gam = Row("Gamma", Api.LevelNames, ref y);
            ton = Row("Colour tone", Api.ToneNames, ref y);
            Hook(bwe, st => st.Bwe, (st, v) => st.Bwe = v, (o, v) => Api.SetBlackWhiteExt(o, v));
            Hook(gam, st => st.Gam, (st, v) => st.Gam = v, (o, v) => Api.SetGamma(o, v));
            Hook(ton, st => st.Ton, (st, v) => st.Ton = v, (o, v) => Api.SetTone(o, v));

            // Say it out loud once: the dashes are unknown, not wrong.
            Label note = Theme.Label("The device can't report its settings. A blank dropdown or a dash means this app has not set that value yet; otherwise you see the last value this app sent.", 16, y + 4, Theme.Small, Theme.Muted);
            note.AutoSize = false; note.Size = new Size(306, 48);
            body.Controls.Add(note);
            // Scroll past the last row instead of sitting flush against the card's edge.
            Panel bottom = new Panel { Location = new Point(0, y + 54), Size = new Size(1, 16), BackColor = Theme.Card };
            body.Controls.Add(bottom);

            SelectOutput(1);
        }

        private string ChipText(int output)
        {
            string name = app.OutputName(output, "Out " + output);
            // A name is cut to six characters plus an ellipsis once it is longer than seven, so
            // "Projector" becomes "Projec…".
            return name.Length > 7 ? name.Substring(0, 6) + "…" : name;
        }

        private void ShowOutputNames()
        {
            // Chip 0 keeps its fixed "All" text.
            for (int o = 1; o <= Api.Outputs; o++)
            {
                outputChips[o].Text = ChipText(o);
                tips.SetToolTip(outputChips[o], "Output " + o + (app.OutputName(o, "").Length > 0 ? ": " + app.OutputName(o, "") : ""));
            }
        }

        private void Rename()
        {
            int o = output;
            // "All" has no name of its own; the button is disabled there as well.
            if (o == 0) { return; }
            string text = InputBox.Show(this, "Rename output " + o, "Name for output " + o + " (leave empty for \"Out " + o + "\"):", app.OutputName(o, ""));
            if (text != null) { app.SetOutputName(o, text); }
        }

        private void Heading(string text, ref int y)
        {
            body.Controls.Add(Theme.Label(text, 14, y, Theme.H2, Theme.Text));
            y += 32;
        }

        private ComboBox Row(string label, string[] items, ref int y)
        {
            body.Controls.Add(Theme.Label(label, 16, y + 4, Theme.Body, Theme.Muted));
            ComboBox box = Theme.Combo(items, 128, y, 190);
            body.Controls.Add(box);
            y += 36;
            return box;
        }

        /// <summary>An all-outputs combo: remembered app-wide, put back if the device refuses.</summary>
        private void SendGlobal(ComboBox combo, string key, string command)
        {
            // Read before sending so a refusal can restore the last value the device accepted.
            int previous = app.Settings.GetInt(key, 0) - 1;
            int now = combo.SelectedIndex;
            bool sent = app.Send(command, delegate(CommandResult r)
            {
                // Only an accepted change is stored. Setting SelectedIndex in code does not raise
                // SelectionChangeCommitted, so the restore sends nothing.
                if (r == CommandResult.Success) { app.Settings.Set(key, (now + 1).ToString()); }
                else { combo.SelectedIndex = previous; }
            });
            // Not connected: the device never got the choice, so put it back.
            if (!sent) { combo.SelectedIndex = previous; }
        }

        /// <summary>
        /// A combo tied to one setting per output: send it, and only once the device accepted it
        /// does the value become what that output is shown with. <paramref name="done"/> runs after
        /// a confirmed change, for the settings that ask for something around them (the new
        /// resolution has to reach every decoder, not just the one that was changed).
        /// </summary>
        private void Hook(ComboBox combo, Func<State, int> get, Action<State, int> set, Func<int, int, string> command, Action done = null)
        {
            combo.SelectionChangeCommitted += delegate
            {
                if (loading) { return; }
                // Captured now so a late reply is recorded against the output it was sent for,
                // even if another output is shown by then.
                int o = output;
                int v = combo.SelectedIndex;
                bool sent = app.Send(command(o, v), delegate(CommandResult r)
                {
                    // On refusal the combo is only reset if that output is still shown; otherwise
                    // SelectOutput will show the stored value anyway.
                    if (r == CommandResult.Success)
                    {
                        Apply(o, st => set(st, v));
                        if (done != null) { done(); }
                    }
                    else if (o == output)
                    {
                        // loading makes the handler above ignore this change.
                        loading = true;
                        combo.SelectedIndex = get(states[o]);
                        loading = false;
                    }
                });
                if (!sent)
                {
                    // Not connected: the choice isn't something the device has, so put it back.
                    loading = true;
                    combo.SelectedIndex = get(states[o]);
                    loading = false;
                }
            };
        }

        /// <summary>A picture value per output; released on the mouse-up, and not re-sent if nothing changed.</summary>
        private void SendPicture(int k)
        {
            int o = output;
            int v = sliders[k].Value;
            // The slider and the stored value must differ, or nothing is sent.
            if (states[o].Picture[k] == v) { return; }
            bool sent = app.Send(Api.SetPicture(PictureAttrs[k], o, v), delegate(CommandResult r)
            {
                if (r == CommandResult.Success) { Apply(o, st => st.Picture[k] = v); }
                // Redrawn either way: after Ok it shows the new value, after a refusal it goes
                // back to the stored one.
                if (o == output) { ShowPicture(k); }
            });
            if (!sent) { ShowPicture(k); }
        }

        /// <summary>Record a setting: for one output that is only that one, for "all" it is each output's own.</summary>
        private void Apply(int o, Action<State> change)
        {
            // For 0 all ten entries change, including entry 0 itself. A single-output change
            // leaves entry 0 alone, so "All" can show a value that some outputs no longer have.
            for (int i = 0; i < states.Length; i++)
            {
                if (o != 0 && i != o) { continue; }
                change(states[i]);
                // Saved right away, so the remembered state survives a restart.
                app.Settings.Set("OutState" + i, states[i].Text());
            }
        }

        private void ShowPicture(int k)
        {
            int v = states[output].Picture[k];
            // Unknown shows the slider centred. The label is set after the value, so the dash
            // overwrites whatever ValueChanged wrote.
            sliders[k].Value = v < 0 ? 128 : v;
            sliderValues[k].Text = v < 0 ? "—" : v.ToString();
        }

        private void SelectOutput(int o)
        {
            output = o;
            rename.Enabled = o != 0;
            for (int i = 0; i < outputChips.Length; i++) { outputChips[i].Selected = i == o; }
            State s = states[o];
            // Set while the combos are filled so no change is sent; -1 clears a combo to show
            // "unknown".
            loading = true;
            res.SelectedIndex = s.Res;
            clr.SelectedIndex = s.Clr;
            rng.SelectedIndex = s.Rng;
            flp.SelectedIndex = s.Flp;
            bwe.SelectedIndex = s.Bwe;
            gam.SelectedIndex = s.Gam;
            ton.SelectedIndex = s.Ton;
            for (int i = 0; i < 4; i++) { ShowPicture(i); }
            loading = false;
        }
    }
}
