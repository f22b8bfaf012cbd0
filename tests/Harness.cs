using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

        static bool stubStarted;

        /// <summary>Starts the device stand-in once for the run, on every local address, port 23.</summary>
        public static void Stub()
        {
            if (stubStarted) return;
            stubStarted = true;
            MethodInfo main = Assembly.Load("DeviceStub").GetType("Vwp19Control.Stubs.DeviceStub")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            new System.Threading.Thread(() => main.Invoke(null, new object[] { new[] { "0.0.0.0", "23" } }))
                { IsBackground = true }.Start();
            Until(() =>
            {
                try { using (new System.Net.Sockets.TcpClient("127.0.0.1", 23)) return true; }
                catch (System.Net.Sockets.SocketException) { return false; }
            }, what: "the stand-in");
        }

        /// <summary>A unit on a loopback port that refuses every command; returns the port.</summary>
        public static int Refuser()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new System.Threading.Thread(() =>
                    {
                        try
                        {
                            var reader = new StreamReader(client.GetStream());
                            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                            while (reader.ReadLine() != null) writer.WriteLine(Api.FailedToken);
                        }
                        catch (IOException) { }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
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

        public static void Click(Control c, bool pump = true)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { EventArgs.Empty });
            if (pump) Application.DoEvents();
        }

        public static void Key(Control c, Keys key)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { new KeyEventArgs(key) });
            Application.DoEvents();
        }

        /// <summary>Runs <paramref name="act"/> on the first open dialog of type T, from within its modal loop,
        /// until it returns true; after 10 s the dialog is closed instead.</summary>
        public static void OnDialog<T>(Func<T, bool> act) where T : Form
        {
            var timer = new Timer { Interval = 50 };
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (!(f is T) || !f.Visible) continue;
                    if (DateTime.UtcNow > end) f.DialogResult = DialogResult.Cancel;
                    else if (!act((T)f)) continue;
                    timer.Dispose();
                    return;
                }
            };
            timer.Start();
        }

        /// <summary>Connects the form to the stand-in through the Device card.</summary>
        public static void Connect(MainForm form, string address = "127.0.0.1:23")
        {
            Stub();
            Find<TextBox>(form, t => t.Parent is Card && ((Card)t.Parent).Title == "Device").Text = address;
            Click(Find<PillButton>(form, "Connect"));
            Until(() => form.Device.IsConnected && Status(form).StartsWith("Connected"), what: "connection");
        }

        /// <summary>Every line the form's client writes from now on.</summary>
        public static List<string> Record(MainForm form)
        {
            var sent = new List<string>();
            form.Device.LineSent += line => { lock (sent) sent.Add(line); };
            return sent;
        }

        /// <summary>Waits until every command sent so far has its answer. The count can reach 0 on the UI
        /// thread just before the last answer's callback is queued, so the status must have left "Sending:" too.</summary>
        public static void Answered(MainForm form, int ms = 8000)
        {
            Until(() => ((Label)Field(form, "busyText")).Text == "" && !Status(form).StartsWith("Sending: "), ms, "answers");
        }

        public static void Mouse(Control c, string what, int x, int y)
        {
            typeof(Control).GetMethod(what, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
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

    /// <summary>A test that drives the program connected to the stand-in and reads what it sent.</summary>
    public abstract class Session
    {
        protected MainForm form;
        protected List<string> sent;

        protected void Open()
        {
            Harness.FreshSettings();
            form = Harness.Start();
            Harness.Connect(form);
            sent = Harness.Record(form);
        }

        protected void Close()
        {
            form.Device.Disconnect("Disconnected");
            form.Dispose();
        }

        /// <summary>Waits until the command was sent and every answer came.</summary>
        protected void Sent(string command, int ms = 8000)
        {
            string before;
            lock (sent) before = string.Join(" | ", sent);
            Harness.Until(() => { lock (sent) return sent.Contains(command); }, ms,
                command + " in " + before + "; status " + Harness.Status(form));
            Harness.Answered(form, 25000);
        }

        protected Page Show(string page)
        {
            Harness.Click(Harness.Find<NavButton>(form, page));
            return Harness.Page(form);
        }

        /// <summary>Answers the next modal dialogs (message boxes), one answer each.</summary>
        protected static void Answer(params DialogResult[] answers)
        {
            int next = 0;
            Form last = null;
            Harness.OnDialog<Form>(d =>
            {
                if (!d.Modal || d == last) return false;
                last = d;
                d.DialogResult = answers[next++];
                return next == answers.Length;
            });
        }

        /// <summary>Picks an item as the user does, raising SelectionChangeCommitted.</summary>
        protected static void Pick(ComboBox box, int index)
        {
            box.SelectedIndex = index;
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(box, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        /// <summary>Types <paramref name="text"/> into the next input box and presses OK.</summary>
        protected static void Type(string text)
        {
            Harness.OnDialog<Form>(d =>
            {
                if (!d.Modal) return false;
                Harness.Find<TextBox>(d, t => true).Text = text;
                Harness.Click(Harness.Find<Button>(d, "OK"));
                return true;
            });
        }
    }
}
