using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Vwp19Control
{
    /// <summary>
    /// Searches the network for units (Discovery.Search, off the UI thread) and lets the user pick
    /// one; the pick is in Chosen after OK.
    /// </summary>
    public sealed class DiscoveryDialog : Form
    {
        private readonly ListView list;
        private readonly Label note;
        private readonly Button again, ok;

        public DiscoveredDevice Chosen { get; private set; }

        public DiscoveryDialog()
        {
            Theme.Dialog(this, "Find devices", 640, 300);

            list = new ListView
            {
                Location = new Point(12, 12), Size = new Size(616, 200), View = View.Details,
                FullRowSelect = true, MultiSelect = false, HideSelection = false,
            };
            list.Columns.Add("IP address", 120);
            list.Columns.Add("MAC", 140);
            list.Columns.Add("Host name", 130);
            list.Columns.Add("Model", 140);
            list.Columns.Add("Mode", 70);
            list.SelectedIndexChanged += delegate { ok.Enabled = list.SelectedItems.Count > 0; };
            list.ItemActivate += delegate { Choose(); };
            Controls.Add(list);

            note = new Label { Location = new Point(12, 222), Size = new Size(616, 20) };
            Controls.Add(note);
            again = new Button { Text = "Search again", Location = new Point(12, 256), Size = new Size(120, 30) };
            again.Click += delegate { Search(); };
            ok = new Button { Text = "OK", Location = new Point(462, 256), Size = new Size(80, 30), Enabled = false };
            ok.Click += delegate { Choose(); };
            Button cancel = new Button { Text = "Cancel", Location = new Point(548, 256), Size = new Size(80, 30),
                                         DialogResult = DialogResult.Cancel };
            Controls.Add(again);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            Shown += delegate { Search(); };
        }

        private void Search()
        {
            again.Enabled = ok.Enabled = false;
            list.Items.Clear();
            note.Text = "Searching the network...";
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<DiscoveredDevice> found = Discovery.Search(2000);
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke((Action)delegate { ShowFound(found); }); }
                catch (InvalidOperationException) { }
            });
        }

        private void ShowFound(List<DiscoveredDevice> found)
        {
            foreach (DiscoveredDevice d in found)
            {
                ListViewItem item = new ListViewItem(new[] { d.Ip, d.Mac, d.HostName, d.Model, d.Dhcp ? "DHCP" : "Static" });
                item.Tag = d;
                list.Items.Add(item);
            }
            if (found.Count > 0) list.Items[0].Selected = true;
            note.Text = found.Count == 0
                ? "No unit answered. Check that it is powered and on this network, then search again."
                : found.Count + " unit(s) found. Pick one and press OK.";
            again.Enabled = true;
            ok.Enabled = list.SelectedItems.Count > 0;
        }

        private void Choose()
        {
            if (list.SelectedItems.Count == 0) return;
            Chosen = (DiscoveredDevice)list.SelectedItems[0].Tag;
            DialogResult = DialogResult.OK;
        }
    }
}
