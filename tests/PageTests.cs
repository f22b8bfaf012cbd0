/*
 * Drives the Rotation Fixed, Rotation Any, EDID and System pages and the output panel through a
 * Session connection, checking each command that reaches the unit. Each test opens a form, acts
 * through Harness, and checks the commands with Sent. Several tests then restart with
 * Harness.Start to check that accepted choices were saved. Answer is called before each click that
 * raises a confirmation, so the dialog result is already set when the dialog appears.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Vwp19Control.Tests
{
    /// <summary>The Rotation, EDID and System pages and the output panel against the stand-in.</summary>
    public class PageTests : Session
    {
        [Fact]
        public void RotationFixedLayoutsRoutingAndPresets()
        {
            Open();
            Page page = Show("Rotation Fixed");
            Harness.Click(Harness.Find<Tile>(page, "3x2 left"));
            // The tile's selected state is checked only after the command is seen, because a
            // layout is not taken until the unit accepts it.
            Sent("SET ROT LAY 5");
            Assert.True(Harness.Find<Tile>(page, "3x2 left").Selected);

            var routing = Harness.Find<Card>(page, c => c.Title == "Output routing");
            // The last combo is the sixth output, and index 0 means input 1, so the route ends in
            // 1: "1 2 3 4 5 1".
            Pick(Harness.All<ComboBox>(routing).Last(), 0);
            Harness.Click(Harness.Find<PillButton>(routing, "Apply routing"));
            Sent("SET ROT RTE 1 2 3 4 5 1");

            var presets = Harness.Find<PresetCard>(page, c => true);
            // The OK is set before Save, whose confirmation would otherwise block the click.
            Answer(DialogResult.OK);
            Harness.Click(Harness.Find<PillButton>(presets, "Save"));
            Sent("SET ROT SAV 1");
            // False lets the click return before the recall is done, so the "Recalling" status can
            // be read while it is still in progress.
            Harness.Click(Harness.Find<PillButton>(presets, "Recall"), false);
            Assert.Equal("Recalling preset 1. This takes about 8 seconds.", Harness.Status(form));
            Sent("SET ROT LOD 1");
            Assert.Equal("Recalled preset 1 (Preset 1)", Harness.Status(form));
            Close();

            // A new form reads the saved settings, so the fixed layout and the routing index must
            // survive the restart.
            form = Harness.Start();
            Assert.True(Harness.Find<Tile>(Harness.Page(form), "3x2 left").Selected);
            Assert.Equal(0, Harness.All<ComboBox>(Harness.Find<Card>(Harness.Page(form), c => c.Title == "Output routing")).Last().SelectedIndex);
            form.Dispose();
        }

        [Fact]
        public void RotationAnySendsAnglesAndResetsToTheGrid()
        {
            Open();
            Page page = Show("Rotation Any");
            var editor = Harness.Find<WindowEditor>(page, e => true);
            // Chip "3" selects the third window and "90°" sets its angle. With a 1920 x 1080
            // source in a 3x2 grid, that window is x 1280, width 640 and height 540.
            Harness.Click(Harness.Find<Chip>(editor, "3"));
            Harness.Click(Harness.Find<Chip>(editor, "90°"));
            Sent("SET ROT ANY 3 1280 0 640 540 90", 6000);

            // After the switch to 1280 x 720, a reset sends all six windows; the sixth is x 852, y
            // 360, 427 x 360.
            form.SetSourceSize("1280 x 720", true);
            Harness.Click(Harness.Find<PillButton>(editor, "Reset to 3x2 grid"));
            Sent("SET ROT ANY 6 852 360 427 360 0");
            // The test waits for the sixth window, then checks the third in the full list: x 852,
            // top row, angle back to 0.
            Assert.Contains("SET ROT ANY 3 852 0 427 360 0", sent);
            Close();
        }

        [Fact]
        public void EdidIsRememberedOnlyWhenTheUnitAccepts()
        {
            Open();
            var combos = Harness.All<ComboBox>(Show("EDID")).ToArray();
            // Index 1 on the second combo sends "SET EDI TYP 2 4K", and it is saved only once the
            // unit accepts it.
            Pick(combos[1], 1);
            Sent("SET EDI TYP 2 4K");
            Close();

            form = Harness.Start();
            combos = Harness.All<ComboBox>(Show("EDID")).ToArray();
            Assert.Equal(1, combos[1].SelectedIndex);
            // With no connection, the pick goes back to the saved index 1 and the status explains
            // why.
            Pick(combos[1], 0);
            Assert.Equal(1, combos[1].SelectedIndex);
            Assert.StartsWith("Not connected.", Harness.Status(form));

            Harness.Connect(form, "127.0.0.1:" + Harness.Refuser());
            Pick(combos[2], 0);
            // Harness.Answered is waited on first, so the refused pick has already rolled back
            // before the index is checked. It returns to -1 because this combo has no accepted
            // value.
            Harness.Answered(form);
            Assert.Equal(-1, combos[2].SelectedIndex);
            Close();
        }

        [Fact]
        public void SystemWritesNetworkSettingsRebootsAndResets()
        {
            Open();
            Page page = Show("System");
            // The Software label also shows the connection address, here the local test port 23.
            Assert.Contains("Connection:  127.0.0.1:23", Harness.All<Label>(page).First(l => l.Text.StartsWith("Software")).Text);
            var ip = Harness.Find<TextBox>(page, t => true);
            var write = Harness.Find<PillButton>(page, "Write network settings");
            // ".300" is out of IPv4 range, so the hint label shows and Write is refused with the
            // same text in the status.
            ip.Text = "10.1.2.300";
            Assert.NotNull(Harness.Find<Label>(page, "Enter a valid IPv4 address"));
            Harness.Click(write);
            Assert.Equal("Enter a valid IPv4 address", Harness.Status(form));

            ip.Text = " 10.1.2.30";
            Assert.NotNull(Harness.Find<Label>(page, "Mask 255.255.255.0   Gateway 10.1.2.1"));
            // OK confirms the write, and Yes accepts the reboot that follows, so two commands are
            // expected.
            Answer(DialogResult.OK, DialogResult.Yes);
            Harness.Click(write);
            Sent("SET NET STA 10.1.2.30");
            Sent("SET SYS RBT");
            Assert.Equal("Rebooting. Reconnect using 10.1.2.30.", Harness.Status(form));

            // Choosing DHCP disables the address box. No then refuses the reboot, so only "SET NET
            // DHC" is sent.
            Harness.Find<RadioButton>(page, "DHCP").Checked = true;
            Assert.False(ip.Enabled);
            Answer(DialogResult.OK, DialogResult.No);
            Harness.Click(write);
            Sent("SET NET DHC");

            // Both Cancels must send nothing; the exact sequence checked below proves it.
            Answer(DialogResult.Cancel);
            Harness.Click(Harness.Find<PillButton>(page, "Factory reset"));
            Answer(DialogResult.Cancel);
            Harness.Click(Harness.Find<PillButton>(page, "Reboot"));
            Answer(DialogResult.OK);
            Harness.Click(Harness.Find<PillButton>(page, "Factory reset"));
            Sent("SET SYS RST");
            Assert.Equal(new[] { "SET NET STA 10.1.2.30", "SET SYS RBT", "SET NET DHC", "SET SYS RST" }, sent);
            Close();
        }

        [Fact]
        public void OutputPanelSendsAndRemembersPerOutput()
        {
            Open();
            var panel = Harness.Find<OutputPanel>(form, p => true);
            var boxes = Harness.All<ComboBox>(panel).ToArray();
            // boxes[1] is not used in this test.
            ComboBox video = boxes[0], res = boxes[2], clr = boxes[3];
            Pick(video, 1);
            Sent("SET VID SRC 2");

            // A new resolution sends the wall layout again, once one is known.
            Harness.Click(Harness.Find<Tile>(form, "2x2"));
            Sent("SET WAL LAY 2X2");
            Harness.Click(Harness.Find<Chip>(panel, "Out 3"));
            // Index 12 is sent as resolution 13 because the unit counts from 1, and the index is
            // stored for Out 3 only.
            Pick(res, 12);
            Sent("SET OUT RES 3 13");
            // The count of 2 shows the known 2x2 layout went out again after the resolution
            // change, followed by all four windows.
            Harness.Until(() => { lock (sent) return sent.Count(c => c == "SET WAL LAY 2X2") == 2; }, what: "layout again");
            Sent("SET WAL WIN 4 960 540 960 540", 6000);

            Harness.Click(Harness.Find<Chip>(panel, "All"));
            // Rename is disabled while "All" is chosen, as names belong to single outputs.
            Assert.False(Harness.Find<PillButton>(panel, "Rename").Enabled);
            Pick(clr, 2);
            Sent("SET OUT CLR ALL RGB444");
            var value = Harness.Find<Label>(panel, l => l.Text == "—");
            Harness.Find<FlatSlider>(panel, f => true).Value = 40;
            // OnDoubleClick is protected, so reflection raises it on the value label. The unit is
            // then expected to get 128 and the label to read "128", even though the slider was set
            // to 40.
            typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance).Invoke(value, new object[] { System.EventArgs.Empty });
            Sent("SET OUT BRI ALL 128");
            Assert.Equal("128", value.Text);
            Close();

            form = Harness.Start();
            panel = Harness.Find<OutputPanel>(form, p => true);
            boxes = Harness.All<ComboBox>(panel).ToArray();
            Assert.Equal(1, boxes[0].SelectedIndex);
            Harness.Click(Harness.Find<Chip>(panel, "Out 3"));
            // The colour chosen under "All" was stored for Out 3 as well, so it reads back as
            // index 2.
            Assert.Equal(12, boxes[2].SelectedIndex);
            Assert.Equal(2, boxes[3].SelectedIndex);
            Harness.Click(Harness.Find<Chip>(panel, "Out 5"));
            // Out 5 never got its own resolution, so its box is empty.
            Assert.Equal(-1, boxes[2].SelectedIndex);
            Assert.Equal("128", Harness.Find<Label>(panel, l => l.Text == "128").Text);

            // What the unit refuses goes back to the last accepted value.
            Harness.Connect(form, "127.0.0.1:" + Harness.Refuser());
            // Both picks are refused and go back to their last accepted values, 1 and 2.
            Pick(boxes[0], 4);
            Pick(boxes[3], 0);
            Harness.Answered(form);
            Assert.Equal(1, boxes[0].SelectedIndex);
            Assert.Equal(2, boxes[3].SelectedIndex);
            Close();
        }
    }
}
