using System.Drawing;
using System.Windows.Forms;

namespace Vwp19Control
{
    /// <summary>A small modal dialog asking for one line of text.</summary>
    public static class InputBox
    {
        /// <summary>The text typed, or null when cancelled.</summary>
        public static string Show(IWin32Window owner, string title, string prompt, string text)
        {
            using (Form form = new Form())
            {
                Theme.Dialog(form, title, 360, 128);
                form.Controls.Add(new Label { Text = prompt, Location = new Point(14, 14), Size = new Size(332, 20) });
                TextBox box = new TextBox { Text = text, Location = new Point(14, 40), Width = 332 };
                form.Controls.Add(box);
                Button ok = new Button { Text = "OK", Location = new Point(180, 84), Size = new Size(80, 28),
                                         DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", Location = new Point(266, 84), Size = new Size(80, 28),
                                             DialogResult = DialogResult.Cancel };
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
