/*
 * Starts the main form on fresh settings and checks that every page can be opened from its nav
 * button and that the last page shown is reopened after a restart. It also checks that Settings
 * values written by one instance are read by a new one.
 */
using System.Linq;
using Xunit;

namespace Vwp19Control.Tests
{
    public class StartTests
    {
        [Fact]
        public void OpensItsPagesAndReopensTheLastShown()
        {
            Harness.FreshSettings();
            string[] names = { "Video Wall", "Rotation Fixed", "Rotation Any", "EDID", "System", "Console" };
            using (MainForm form = Harness.Start())
            {
                Assert.IsType<WallPage>(Harness.Page(form));
                for (int i = 0; i < names.Length; i++)
                {
                    Harness.Click(Harness.Find<NavButton>(form, names[i]));
                    Page shown = Harness.Page(form);
                    // Each page's first label carries its own name, which is how the page shown is
                    // identified.
                    Assert.Equal(names[i], Harness.All<System.Windows.Forms.Label>(shown).First().Text);
                    Assert.True(Harness.Find<NavButton>(form, names[i]).Selected);
                }
                // The last click before closing is EDID, so the next start must open EdidPage
                // rather than the wall page.
                Harness.Click(Harness.Find<NavButton>(form, "EDID"));
            }
            using (MainForm again = Harness.Start())
            {
                Assert.IsType<EdidPage>(Harness.Page(again));
            }
        }

        [Fact]
        public void SettingsKeepValuesAcrossANewInstance()
        {
            Harness.FreshSettings();
            var first = new Settings();
            Assert.Equal("none", first.Get("Host", "none"));
            first.Set("Host", "10.0.0.5:2323");
            first.Set("Page", "4");
            // This value holds '|', ',', ';' and '=' and must come back unchanged.
            first.Set("WallPresetState1", "0|3x3|1920x1080|0,0,640,360,0;a=b");
            var second = new Settings();
            Assert.Equal("10.0.0.5:2323", second.Get("Host", ""));
            Assert.Equal(4, second.GetInt("Page", 0));
            Assert.Equal("0|3x3|1920x1080|0,0,640,360,0;a=b", second.Get("WallPresetState1", ""));
            // "Host" is not a number, so GetInt returns the default of 7.
            Assert.Equal(7, second.GetInt("Host", 7));
        }
    }
}
