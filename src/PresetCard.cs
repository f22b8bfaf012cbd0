/*
 * Keeps the preset names and turns button clicks into device commands for the selected slot. The
 * dropdown lists slots 1 to Api.PresetCount with the names stored in app.Settings under key plus
 * the slot number, and Slot turns the selected index into a 1-based number. Save and Recall send
 * the command built by the save or load delegate for that slot, and they report and fire Saved or
 * Recalled only when the result is CommandResult.Success.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Vwp19Control
{
    /// <summary>
    /// A bank of eight presets the device keeps itself: Save writes the current state into a slot,
    /// Recall brings a slot back. There is no way to read what a slot holds back, so the names -
    /// which exist only here - are what tell them apart; saving always asks first, since whatever
    /// the slot held is replaced.
    /// </summary>
    public sealed class PresetCard : Card
    {
        private readonly MainForm app;
        private readonly string key;
        private readonly Func<int, string> save;
        private readonly Func<int, string> load;
        private readonly ComboBox list;
        private readonly string loadHint;

        /// <summary>Called with the slot after the device accepted the action.</summary>
        public Action<int> Saved;
        public Action<int> Recalled;

        /// <summary>
        /// save and load turn a 1-based slot number into the command text. loadHint, when it is not
        /// null, is added to the status while a recall is in progress.
        /// </summary>
        public PresetCard(MainForm app, string title, string key,
            Func<int, string> save, Func<int, string> load, string loadHint = null) : base(title)
        {
            this.app = app;
            this.key = key;
            this.save = save;
            this.load = load;
            this.loadHint = loadHint;
            Size = new Size(640, 104);

            list = Theme.Combo(null, 18, 54, 220);
            Controls.Add(list);

            PillButton rename = new PillButton("Rename", ButtonKind.Soft, 250, 50, 90);
            PillButton store = new PillButton("Save", ButtonKind.Soft, 350, 50, 90);
            PillButton recall = new PillButton("Recall", ButtonKind.Primary, 450, 50, 90);
            rename.Click += delegate { Rename(); };
            store.Click += delegate { Save(); };
            recall.Click += delegate { Load(); };
            Controls.Add(rename);
            Controls.Add(store);
            Controls.Add(recall);

            RefreshNames();
        }

        public void RefreshNames()
        {
            // On the first call the list is empty and SelectedIndex is -1, so this clamps it to
            // slot 1; after that, refilling keeps whichever slot was selected.
            int slot = Math.Max(0, list.SelectedIndex);
            list.Items.Clear();
            for (int i = 1; i <= Api.PresetCount; i++)
            {
                list.Items.Add(i + "   " + PresetName(i));
            }
            list.SelectedIndex = slot;
        }

        public string PresetName(int n)
        {
            return app.Settings.Get(key + n, "Preset " + n);
        }

        /// <summary>
        /// Index 0 is slot 1, so the value matches both the settings keys and the save and load
        /// delegates.
        /// </summary>
        private int Slot { get { return list.SelectedIndex + 1; } }

        private void Rename()
        {
            int n = Slot;
            string text = InputBox.Show(this, "Rename preset " + n, "Preset name:", PresetName(n));
            // A null result means the dialog was cancelled. A blank or all-space name goes back to
            // the default "Preset n" so the list never shows an empty entry.
            if (text == null) { return; }
            app.Settings.Set(key + n, text.Trim().Length == 0 ? "Preset " + n : text.Trim());
            RefreshNames();
        }

        private void Save()
        {
            int n = Slot;
            DialogResult choice = MessageBox.Show(this, "Save the current setup into preset " + n + " (" + PresetName(n) + ")?\nWhatever was stored there is replaced.",
                "SELDELOR-UHD-VWP19 Control", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (choice != DialogResult.OK) { return; }
            app.Send(save(n), delegate(CommandResult r)
            {
                if (r != CommandResult.Success) { return; }
                app.Status("Saved preset " + n + " (" + PresetName(n) + ")", Theme.Good);
                if (Saved != null) { Saved(n); }
            });
        }

        private void Load()
        {
            int n = Slot;
            // The hint status is shown only when Send returns true and a hint was given. A
            // successful result then replaces it with the "Recalled" message.
            if (app.Send(load(n), delegate(CommandResult r)
            {
                if (r != CommandResult.Success) { return; }
                app.Status("Recalled preset " + n + " (" + PresetName(n) + ")", Theme.Good);
                if (Recalled != null) { Recalled(n); }
            }) && loadHint != null)
            {
                app.Status("Recalling preset " + n + ". " + loadHint, Theme.Text);
            }
        }
    }
}
