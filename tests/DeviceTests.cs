using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace Vwp19Control.Tests
{
    /// <summary>Connecting, sending, the Console page and Find, against the stand-in.</summary>
    public class DeviceTests
    {
        static TextBox HostBox(MainForm f) { return (TextBox)Harness.Field(f, "hostBox"); }
        static string ConnState(MainForm f) { return ((Label)Harness.Field(f, "connState")).Text; }
        static string Busy(MainForm f) { return ((Label)Harness.Field(f, "busyText")).Text; }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ConnectsByTheDeviceCardAndByTheCommandLine()
        {
            Harness.FreshSettings();
            Harness.Stub();
            using (MainForm form = Harness.Start())
            {
                Harness.Connect(form);
                Assert.Equal("Connected", ConnState(form));
                Assert.Equal(Theme.Good, (Color)((Panel)Harness.Field(form, "connDot")).Tag);
                Assert.False(HostBox(form).Enabled);
                Harness.Click(Harness.Find<PillButton>(form, "Disconnect"));
                Harness.Until(() => ConnState(form) == "Not connected", what: "disconnect");
                Assert.Equal("Disconnected", Harness.Status(form));
                Assert.Equal("Connect", ((PillButton)Harness.Field(form, "connectButton")).Text);

                // Enter in the address box connects as the button does.
                Harness.Key(HostBox(form), Keys.Return);
                Harness.Until(() => form.Device.IsConnected, what: "connect by Enter");
                form.Device.Disconnect("Disconnected");
            }
            using (MainForm form = Harness.Start("127.0.0.1:23"))
            {
                Harness.Until(() => form.Device.IsConnected && ConnState(form) == "Connected", what: "connect at start");
                Assert.Equal("Connected to 127.0.0.1:23", Harness.Status(form));
                form.Device.Disconnect("Disconnected");
            }
        }

        [Fact]
        public void AddressesThatCannotConnectLeaveAReadableStatus()
        {
            Harness.FreshSettings();
            using (MainForm form = Harness.Start())
            {
                var connect = (PillButton)Harness.Field(form, "connectButton");
                HostBox(form).Text = "  ";
                Harness.Click(connect);
                Assert.Equal("Enter the device IP address", Harness.Status(form));
                HostBox(form).Text = "127.0.0.1:99999";
                Harness.Click(connect);
                Assert.Equal("Port after ':' must be 1-65535", Harness.Status(form));
                HostBox(form).Text = "127.0.0.1:" + FreePort();
                Harness.Click(connect);
                Harness.Until(() => Harness.Status(form).StartsWith("Could not connect: "), what: "refusal");
                Assert.False(form.Device.IsConnected);
                Assert.Equal("Not connected", ConnState(form));
                Assert.True(connect.Enabled);
            }
        }

        [Fact]
        public void SendingReportsAcceptedRefusedAndNotConnected()
        {
            Harness.FreshSettings();
            using (MainForm form = Harness.Start())
            {
                Assert.False(form.Send("SET VID SRC 2"));
                Assert.StartsWith("Not connected.", Harness.Status(form));
                Assert.NotEqual(SystemColors.Window, HostBox(form).BackColor);

                Harness.Connect(form);
                CommandResult? result = null;
                Assert.True(form.Send("SET VID SRC 2", r => result = r));
                Assert.Equal("Waiting for device (1)", Busy(form));
                Harness.Until(() => result != null, what: "answer");
                Assert.Equal(CommandResult.Success, result);
                Assert.Equal("SET VID SRC 2  ->  OK", Harness.Status(form));
                Assert.Equal("", Busy(form));

                result = null;
                form.Send("SET VID SRC 7", r => result = r);
                Harness.Until(() => result != null, what: "answer");
                Assert.Equal(CommandResult.Failed, result);
                Assert.Equal("SET VID SRC 7  ->  rejected by the device ([Failed])", Harness.Status(form));
                var log = Harness.Find<RichTextBox>(form, b => true);
                Assert.Contains("!! [Failed]", log.Text);

                bool? all = null;
                form.SendAll(new[] { "SET AUD SRC 1", "SET AUD SRC 9" }, ok => all = ok);
                Harness.Until(() => all != null, what: "both answers");
                Assert.False(all.Value);
                Assert.Equal("Some commands failed. See the Console page.", Harness.Status(form));
                form.Device.Disconnect("Disconnected");
            }
        }

        [Fact]
        public void ASilentUnitEndsInTimeoutAndTheNextCommandGoesOn()
        {
            Harness.FreshSettings();
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using (MainForm form = Harness.Start("127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port))
            using (TcpClient peer = silent.AcceptTcpClient())
            {
                Harness.Until(() => form.Device.IsConnected, what: "connection");
                var results = new System.Collections.Generic.List<CommandResult>();
                form.Send("SET SYS RBT", r => results.Add(r));
                form.Send("SET SYS RST", r => results.Add(r));
                Assert.Equal("Waiting for device (2)", Busy(form));
                Harness.Until(() => results.Count == 1, 12000, "timeout");
                Assert.Equal("SET SYS RBT  ->  no answer within 10 s", Harness.Status(form));

                // The unit closing the connection ends what was waiting and says why.
                peer.Close();
                Harness.Until(() => results.Count == 2, what: "drop");
                Assert.Equal(new[] { CommandResult.Timeout, CommandResult.NotConnected }, results.ToArray());
                Harness.Until(() => ConnState(form) == "Not connected", what: "disconnect");
                Assert.Equal("The device closed the connection", Harness.Status(form));
            }
            silent.Stop();
        }

        [Fact]
        public void ConsoleSendsTypedCommandsAndKeepsHistory()
        {
            Harness.FreshSettings();
            using (MainForm form = Harness.Start())
            {
                Harness.Connect(form);
                Harness.Click(Harness.Find<NavButton>(form, "Console"));
                var page = (ConsolePage)Harness.Page(form);
                var input = Harness.Find<TextBox>(page, t => true);
                var log = Harness.Find<RichTextBox>(page, b => true);

                input.Text = "set  vid src 2";
                Harness.Key(input, Keys.Return);
                Harness.Until(() => log.Text.Contains("<< [Success]"), what: "answer");
                Assert.Contains(">> SET VID SRC 2", log.Text);
                Assert.Equal("", input.Text);
                input.Text = "SET OUT BRI ALL 300";
                Harness.Click(Harness.Find<PillButton>(page, "Send"));
                Harness.Until(() => log.Text.Contains("!! [Failed]"), what: "refusal");

                Harness.Key(input, Keys.Up);
                Assert.Equal("SET OUT BRI ALL 300", input.Text);
                Harness.Key(input, Keys.Up);
                Harness.Key(input, Keys.Up);
                Assert.Equal("SET VID SRC 2", input.Text);
                Harness.Key(input, Keys.Down);
                Harness.Key(input, Keys.Down);
                Assert.Equal("", input.Text);

                Harness.Click(Harness.Find<PillButton>(page, "Copy"));
                Assert.Contains(">> SET VID SRC 2", Clipboard.GetText());
                Harness.Click(Harness.Find<PillButton>(page, "Clear"));
                Assert.Equal("", log.Text);

                var reference = Harness.Find<ListView>(page, l => true);
                reference.Items[13].Selected = true;
                typeof(ListView).GetMethod("OnItemActivate", System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance).Invoke(reference, new object[] { EventArgs.Empty });
                Assert.Equal("SET WAL LAY 3X3", input.Text);
                form.Device.Disconnect("Disconnected");
            }
        }

        [Fact]
        public void FindListsTheUnitAndConnectsToIt()
        {
            // The search broadcasts, so it only runs in the private namespace that tests/run.sh makes.
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(n => new[] { "lo", "v0", "v1" }.Contains(n.Name)),
                "Run the tests with tests/run.sh: Find must not broadcast on this machine's network.");
            Harness.FreshSettings();
            Harness.Stub();
            using (MainForm form = Harness.Start())
            {
                string[] row = null;
                Harness.OnDialog<DiscoveryDialog>(d =>
                {
                    var list = Harness.Find<ListView>(d, l => true);
                    if (list.Items.Count == 0) return false;
                    row = list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
                    Harness.Click(Harness.Find<Button>(d, "OK"));
                    return true;
                });
                Harness.Click(Harness.Find<PillButton>(form, "Find"));
                Assert.Equal(new[] { "10.77.0.1", "02-00-5E-10-00-01", "WALL-STANDIN", AppInfo.Model, "Static" }, row);
                Harness.Until(() => form.Device.IsConnected, what: "connection");
                Assert.Equal("10.77.0.1", HostBox(form).Text);
                Harness.Click(Harness.Find<NavButton>(form, "System"));
                string info = Harness.All<Label>(Harness.Page(form)).First(l => l.Text.StartsWith("Software")).Text;
                Assert.Contains("Connection:  10.77.0.1:23", info);
                Assert.Contains("MAC:  02-00-5E-10-00-01     IP: 10.77.0.1 (static)     Mask: 255.255.255.0     Gateway: 10.77.0.1", info);
                form.Device.Disconnect("Disconnected");
            }
        }
    }
}
