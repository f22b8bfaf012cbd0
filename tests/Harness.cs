using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vwp19Control.Tests
{
    /// <summary>Starts the program as Program.Main does and drives its controls.</summary>
    internal static class Harness
    {
        /// <summary>A new, empty application-data folder, so Settings starts blank.</summary>
        public static void FreshSettings()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vwp19-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        public static MainForm Start(params string[] args)
        {
            Application.EnableVisualStyles();
            var form = new MainForm();
            if (args.Length > 0) form.Shown += (s, e) => form.ConnectTo(args[0]);
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>Pumps the message loop until <paramref name="done"/> holds, or fails after the wait.</summary>
        public static void Until(Func<bool> done, int ms = 8000, string what = "condition")
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("Waited " + ms + " ms for " + what);
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T t in All<T>(c)) yield return t;
            }
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (T c in All<T>(root)) if (match(c)) return c;
            throw new InvalidOperationException("No " + typeof(T).Name + " found");
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            return Find<T>(root, c => c.Text == text);
        }

        /// <summary>The shown page.</summary>
        public static Page Page(MainForm f)
        {
            return Find<Page>(f, p => p.Visible);
        }

        public static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        public static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static string Status(MainForm f)
        {
            return ((Label)Field(f, "statusText")).Text;
        }
    }
}
