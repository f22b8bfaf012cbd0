/*
 * Checks the pure rules under the wall pages: Api's command strings and bezel arithmetic, and
 * WindowEditor's grid builders and window parser. No form is started. Each expected value is a
 * worked case, so a change to rounding or clamping shows up here.
 */
using System.Linq;
using Xunit;

namespace Vwp19Control.Tests
{
    /// <summary>Api's wall builders and bezel maths, and the window grids the editor builds.</summary>
    public class WallRuleTests
    {
        /// <summary>
        /// A null window is printed as "-", so entries the parser rejects stay visible in position.
        /// </summary>
        static string Text(Win[] wins)
        {
            return string.Join(";", wins.Select(w => w == null ? "-" : w.X + "," + w.Y + "," + w.W + "," + w.H + "," + w.Angle));
        }

        [Fact]
        public void WallCommandsCarryTheDeviceCodesAndEvenX()
        {
            WallLayout full = Api.WallLayouts.Single(l => l.IsFull);
            Assert.Equal("SET WAL LAY FULL", Api.SetWallLayout(full));
            Assert.Equal("Full", full.Label);
            WallLayout custom = Api.CustomWallLayout(2, 3);
            // A custom 2x3 grid has no device code of its own and is sent as 3X3.
            Assert.Equal("SET WAL LAY 3X3", Api.SetWallLayout(custom));
            Assert.Equal("Custom 2x3", custom.Label);
            Assert.Equal(0, Api.FindWallLayout(1, 1));
            Assert.Equal(-1, Api.FindWallLayout(5, 1));
            // The x value of 641 is sent as 640 because the command forces an even x, while the
            // width 641 is sent as given.
            Assert.Equal("SET WAL WIN 1 640 0 641 360", Api.SetWallWindow(1, 641, 0, 641, 360));
            // Rounding goes down to the even number below, so -3 becomes -4, not -2.
            Assert.Equal(-4, Api.EvenX(-3));
            Assert.Equal("SET WAL RTE 1 2 3 4 5 6 7 8 9", Api.SetWallRoute(Enumerable.Range(1, 9).ToArray()));
            // Output 0 stands for all outputs.
            Assert.Equal("SET OUT RES ALL 13", Api.SetResolution(0, 13));
        }

        [Fact]
        public void BezelMathsScalesAndFindsTheSmallestMatch()
        {
            Assert.Equal(400, Api.MaxSideBezel(3840));
            // 3840 allows 400, and 1280 is a third of that width, giving 133 after truncation. 720
            // allows 80, a ninth.
            Assert.Equal(133, Api.MaxSideBezel(1280));
            Assert.Equal(80, Api.MaxTopBezel(720));
            // (1920 - 2 × 30) / 3 = 620.
            Assert.Equal(620, Api.BezelWindowSize(1920, 3, 30));
            // A bezel of 29 also gives (1920 - 58) / 3 = 620 after truncation, and it is the
            // smallest bezel that does.
            Assert.Equal(29, Api.BezelOf(1920, 3, 620, 200));
            // One column has no gap, so the bezel is 0.
            Assert.Equal(0, Api.BezelOf(1920, 1, 500, 200));
            // No exact bezel: the nearest, clamped to 0..max.
            Assert.Equal(0, Api.BezelOf(1920, 2, 1000, 200));
            // Two 800-wide windows need a bezel of 320, which is clamped to the maximum of 200.
            Assert.Equal(200, Api.BezelOf(1920, 2, 800, 200));
        }

        [Fact]
        public void GridsCoverThePictureAndWrapExtraWindows()
        {
            // Three columns of 1000 are 333, 333 and 334, with the last taking the remainder. The
            // fourth window wraps to the first cell.
            Assert.Equal("0,0,333,100,0;333,0,333,100,0;666,0,334,100,0;0,0,333,100,0",
                Text(WindowEditor.Grid(4, 3, 1, 1000, 100)));
            // (1920 - 20) / 2 = 950 wide, so the second column starts at 970. (1080 - 10) / 2 =
            // 535 high, so the second row starts at 545.
            Assert.Equal("0,0,950,535,0;970,0,950,535,0;0,545,950,535,0;970,545,950,535,0;0,0,950,535,0",
                Text(WindowEditor.GridWithBezel(5, 2, 2, 1920, 1080, 20, 10)));
        }

        [Fact]
        public void ParseWindowsRejectsWrongCountsAndBadEntries()
        {
            Assert.Null(WindowEditor.ParseWindows("0,0,10,10;0,0,10,10", 3));
            Assert.Null(WindowEditor.ParseWindows(null, 2));
            // A zero width and a non-number each become null in place. A missing angle is 0, and a
            // fifth field is the angle.
            Assert.Equal("0,0,10,10,0;-;-;4,4,8,8,45",
                Text(WindowEditor.ParseWindows("0,0,10,10;0,0,0,10;x,0,10,10;4,4,8,8,45", 4)));
        }
    }
}
