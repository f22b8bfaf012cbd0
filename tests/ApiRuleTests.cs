using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Vwp19Control.Tests
{
    /// <summary>Api's command builders and checks, and the output panel's remembered state.</summary>
    public class ApiRuleTests
    {
        [Fact]
        public void BuildersSendCodesFromTheTables()
        {
            Assert.Equal("SET OUT CLR 4 YUV444", Api.SetColorSpace(4, 1));
            Assert.Equal("SET OUT GAM ALL 0.5", Api.SetGamma(0, 3));
            Assert.Equal("SET OUT HUE 9 255", Api.SetPicture("HUE", 9, 255));
            Assert.Equal("SET EDI TYP 3 FHD", Api.SetEdid(3, 0));
            Assert.Equal("SET ROT ANY 2 100 7 640 540 359", Api.SetRotationWindow(2, 101, 7, 640, 540, 359));
            Assert.Equal("SET ROT RTE 6 5 4 3 2 1", Api.SetRotationRoute(new[] { 6, 5, 4, 3, 2, 1 }));
            Assert.Equal("SET NET STA 192.168.1.100", Api.NetworkStatic("192.168.1.100"));
            Assert.Throws<System.IndexOutOfRangeException>(() => Api.SetTone(1, 3));
        }

        [Fact]
        public void AddressesAreStrictDottedQuads()
        {
            Assert.True(Api.IsValidIPv4(" 10.0.0.255 "));
            Assert.True(Api.IsValidIPv4("010.0.0.1"));
            foreach (string bad in new[] { null, "", "10.0.0", "10.0.0.256", "10.0.0.-1", "10.0.0.0001", "10.0. 0.1", "1.2.3.4.5" })
                Assert.False(Api.IsValidIPv4(bad), bad);
            Assert.Equal("10.1.2.1", Api.GatewayFor("010.1.2.30"));
            Assert.Equal("", Api.GatewayFor("10.1.2"));
        }

        [Fact]
        public void NormalizeAndTimeoutsIgnoreSpacingAndCase()
        {
            Assert.Equal("SET WAL LAY 3X3", Api.Normalize(" set  wal\tlay 3x3 "));
            Assert.Equal("", Api.Normalize("   "));
            Assert.Equal(20000, Api.TimeoutFor("set  rot lod 2"));
            Assert.Equal(Api.DefaultTimeoutMs, Api.TimeoutFor("SET ROT SAV 2"));
        }

        [Fact]
        public void StoredOutputStatesOutsideTheTablesShowAsUnknown()
        {
            Harness.FreshSettings();
            var settings = new Settings();
            settings.Set("OutState4", "99,1,0,0,0,0,0,300,7,-1,255");
            settings.Set("OutState5", "12,1,0");
            settings.Set("OutState6", "12,1,0,0,0,0,0,x,7,-1,255");
            using (MainForm form = Harness.Start())
            {
                var panel = Harness.Find<OutputPanel>(form, p => true);
                var boxes = Harness.All<ComboBox>(panel).ToArray();
                Harness.Click(Harness.Find<Chip>(panel, "Out 4"));
                Assert.Equal(new[] { -1, 1 }, new[] { boxes[2].SelectedIndex, boxes[3].SelectedIndex });
                Assert.Equal(new[] { "—", "7", "—", "255" }, Harness.All<Label>(panel)
                    .Where(l => l.Location.X == 288).Select(l => l.Text));
                foreach (string output in new[] { "Out 5", "Out 6" })
                {
                    Harness.Click(Harness.Find<Chip>(panel, output));
                    Assert.Equal(-1, boxes[3].SelectedIndex);
                }
            }
        }
    }
}
