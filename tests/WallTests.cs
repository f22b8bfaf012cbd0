/*
 * Drives the Video Wall page: layout tiles and the custom dialog, output routing and names, window
 * placement by chip, canvas, fields and bezel sliders, and presets. The new Open keeps the page
 * and its WindowEditor in fields for the helpers. Most tests end with a restart through
 * Harness.Start to check that accepted state was saved.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Vwp19Control.Tests
{
    /// <summary>The Video Wall page against the stand-in, and the rules under it.</summary>
    public class WallTests : Session
    {
        WallPage page;
        WindowEditor editor;

        /// <summary>
        /// Hides Session.Open so each test also gets the wall page and editor without looking them
        /// up again.
        /// </summary>
        new void Open()
        {
            base.Open();
            page = (WallPage)Harness.Page(form);
            editor = Harness.Find<WindowEditor>(page, e => true);
        }

        Tile Tile(string caption) { return Harness.Find<Tile>(page, caption); }

        static string Text(Win[] wins)
        {
            // Unlike WallRuleTests, this leaves out the angle, since the wall has no rotation.
            return string.Join(";", wins.Select(w => w.X + "," + w.Y + "," + w.W + "," + w.H));
        }

        [Fact]
        public void ChoosesBuiltInAndCustomLayouts()
        {
            Open();
            Harness.Click(Tile("2x2"));
            Sent("SET WAL LAY 2X2");
            Assert.True(Tile("2x2").Selected);
            Assert.False(Tile("1x1").Selected);
            // The 2x2 canvas shows the first four windows of a nine-window grid.
            Assert.Equal(Text(WindowEditor.Grid(9, 2, 2, 1920, 1080).Take(4).ToArray()), Text(editor.Canvas.Windows));

            Harness.Click(Tile("Full screen"));
            Sent("SET WAL LAY FULL");

            // A size that a built-in tile has picks that tile.
            Harness.OnDialog<CustomLayoutDialog>(d => { SetGrid(d, 3, 2); return true; });
            Harness.Click(Tile("Custom..."));
            Sent("SET WAL LAY 3X2");
            Assert.True(Tile("3x2").Selected);

            Harness.OnDialog<CustomLayoutDialog>(d => { SetGrid(d, 1, 5); return true; });
            Harness.Click(Tile("Custom..."));
            // Five rows have no built-in tile, so 3X3 is sent, while the tile shows the custom
            // size.
            Sent("SET WAL LAY 3X3");
            Assert.True(Tile("Custom 1x5").Selected);
            Assert.Equal(5, editor.Canvas.Windows.Length);
            // All nine windows follow once the unit has settled.
            Sent("SET WAL WIN 9 0 648 1920 216", 6000);
            Assert.Equal(9, sent.Count(c => c.StartsWith("SET WAL WIN ")));
            Close();

            // The layout and the custom grid come back after a restart.
            form = Harness.Start();
            page = (WallPage)Harness.Page(form);
            Assert.True(Harness.Find<Tile>(page, "Custom 1x5").Selected);
            form.Dispose();
        }

        static void SetGrid(CustomLayoutDialog d, int cols, int rows)
        {
            var boxes = Harness.All<NumericUpDown>(d).ToArray();
            boxes[0].Value = cols;
            boxes[1].Value = rows;
            Harness.Click(Harness.Find<Button>(d, "Apply"));
        }

        [Fact]
        public void CustomLayoutDialogRefusesMoreThanNineDisplays()
        {
            using (var d = new CustomLayoutDialog(3, 3))
            {
                var apply = Harness.Find<Button>(d, "Apply");
                Assert.True(apply.Enabled);
                Harness.All<NumericUpDown>(d).First().Value = 4;
                Assert.False(apply.Enabled);
                // 4 × 3 needs 12 displays, more than the 9 outputs, so Apply is disabled.
                Assert.Equal("4 x 3 needs 12 displays; the unit has 9 outputs.", Harness.All<Label>(d).Last().Text);
            }
        }

        [Fact]
        public void ALayoutStaysUntilTheUnitAcceptsIt()
        {
            Harness.FreshSettings();
            using (MainForm f = Harness.Start())
            {
                var wall = (WallPage)Harness.Page(f);
                Harness.Click(Harness.Find<Tile>(wall, "2x2"));
                // Without a connection the unit never accepts, so 1x1 stays selected.
                Assert.True(Harness.Find<Tile>(wall, "1x1").Selected);
                Assert.False(Harness.Find<Tile>(wall, "2x2").Selected);
            }
        }

        [Fact]
        public void RoutesOutputsAndShowsTheirNames()
        {
            Open();
            var card = Harness.Find<Card>(page, c => c.Title == "Output routing");
            var combos = Harness.All<ComboBox>(card).ToArray();
            // Swapping the first and last combos sends input 9 to output 1 and input 1 to output
            // 9.
            combos[0].SelectedIndex = 8;
            combos[8].SelectedIndex = 0;
            Harness.Click(Harness.Find<PillButton>(card, "Apply routing"));
            Sent("SET WAL RTE 9 2 3 4 5 6 7 8 1");
            Assert.Equal("9,2,3,4,5,6,7,8,1", form.Settings.Get("WallRoute", ""));
            // "In order" only resets the combos. The restart below still shows index 8, so only an
            // applied routing is saved.
            Harness.Click(Harness.Find<PillButton>(card, "In order"));
            Assert.Equal(Enumerable.Range(0, 9), combos.Select(c => c.SelectedIndex));

            // A name given in the output panel shows on the routing card.
            var panel = Harness.Find<OutputPanel>(form, p => true);
            Harness.Click(Harness.Find<Chip>(panel, "Out 3"));
            Type("Left screen");
            Harness.Click(Harness.Find<PillButton>(panel, "Rename"));
            Assert.Equal("3. Left screen", Harness.All<Label>(card).First(l => l.Text.StartsWith("3.")).Text);
            // The chip caption is cut short with an ellipsis, while the routing label shows the
            // full name.
            Assert.NotNull(Harness.Find<Chip>(panel, "Left s…"));
            Close();

            form = Harness.Start();
            card = Harness.Find<Card>(Harness.Page(form), c => c.Title == "Output routing");
            Assert.Equal(8, Harness.All<ComboBox>(card).First().SelectedIndex);
            form.Dispose();
        }

        [Fact]
        public void PlacesWindowsByChipCanvasAndFields()
        {
            Open();
            Harness.Click(Tile("2x2"));
            Sent("SET WAL LAY 2X2");
            var nx = (NumericUpDown)Harness.Field(editor, "nx");
            var nw = (NumericUpDown)Harness.Field(editor, "nw");

            // Pick window 2 by its chip and type a position: sent after the pause, for window 2
            // even when window 3 is picked before the pause ends.
            Harness.Click(Harness.Find<Chip>(editor, "2"));
            // Selected counts from 0, so window 2 is 1.
            Assert.Equal(1, editor.Canvas.Selected);
            nx.Value = 901;
            // 901 is stored as 900 because x is kept even.
            Assert.Equal(900, editor.Windows[1].X);
            Harness.Click(Harness.Find<Chip>(editor, "3"));
            // The pending send still names window 2 even though window 3 was picked during the
            // pause.
            Sent("SET WAL WIN 2 900 0 960 540", 6000);
            Assert.DoesNotContain("SET WAL WIN 3 0 540 960 540", sent);

            // Drag window 1 on the canvas by 20 screen pixels: about 92 input pixels.
            Harness.Mouse(editor.Canvas, "OnMouseDown", 60, 40);
            Assert.Equal(0, editor.Canvas.Selected);
            Harness.Mouse(editor.Canvas, "OnMouseMove", 80, 40);
            Harness.Mouse(editor.Canvas, "OnMouseUp", 80, 40);
            // The drag of 20 screen pixels maps to 92 input pixels at the canvas scale.
            Assert.Equal(92, editor.Windows[0].X);
            Sent("SET WAL WIN 1 92 0 960 540");

            // A window past the input picture is not sent, and the status says why.
            nw.Value = 1900;
            Harness.Click(Harness.Find<PillButton>(editor, "Send window"));
            Assert.Equal("Window 1: The window runs past the edge of the 1920 x 1080 input picture.", Harness.Status(form));

            Harness.Click(Harness.Find<PillButton>(editor, "Fit to layout"));
            Sent("SET WAL WIN 4 960 540 960 540");
            Assert.Contains("SET WAL WIN 1 0 0 960 540", sent);

            // A new source size rescales the windows.
            form.SetSourceSize("3840 x 2160", true);
            // Doubling the source doubles every window, so window 4 goes from 960,540,960,540 to
            // 1920,1080,1920,1080.
            Assert.Equal("1920,1080,1920,1080", Text(new[] { editor.Windows[3] }));

            // Side bezels rebuild the grid with a gap, for all windows.
            var bezel = (FlatSlider)Harness.Field(editor, "bezelX");
            // The track has an 8-pixel margin on each side, so this click lands a quarter of the
            // way along.
            Harness.Mouse(bezel, "OnMouseDown", 8 + (bezel.Width - 16) / 4, 10);
            Harness.Mouse(bezel, "OnMouseUp", 8 + (bezel.Width - 16) / 4, 10);
            // A quarter of the 400 maximum for 3840 is 100. Width becomes (3840 - 100) / 2 = 1870,
            // and column two starts at 1970.
            Assert.Equal(100, bezel.Value);
            Sent("SET WAL WIN 4 1970 1080 1870 1080");

            // ... or for the selected window only.
            Harness.Click(Harness.Find<Chip>(editor, "Only window 1"));
            var top = (FlatSlider)Harness.Field(editor, "bezelY");
            Harness.Mouse(top, "OnMouseDown", 8 + (top.Width - 16) / 4, 10);
            Harness.Mouse(top, "OnMouseUp", 8 + (top.Width - 16) / 4, 10);
            // A quarter of the 240 top maximum for 2160 is 60, so height becomes (2160 - 60) / 2 =
            // 1050, for window 1 only.
            Sent("SET WAL WIN 1 0 0 1870 1050");
            // Window 4 keeps the values from the side bezel, since only window 1 was rebuilt.
            Assert.Equal("1970,1080,1870,1080", Text(new[] { editor.Windows[3] }));
            Close();
        }

        [Fact]
        public void SavesAndRecallsPresets()
        {
            Open();
            var card = Harness.Find<PresetCard>(page, c => true);
            var list = Harness.Find<ComboBox>(card, c => true);
            list.SelectedIndex = 1;
            Type("Evening");
            Harness.Click(Harness.Find<PillButton>(card, "Rename"));
            // The list shows the slot number, three spaces, then the name.
            Assert.Equal("2   Evening", list.Text);

            Harness.Click(Tile("2x2"));
            Sent("SET WAL LAY 2X2");
            Answer(DialogResult.OK);
            Harness.Click(Harness.Find<PillButton>(card, "Save"));
            Sent("SET WAL SAV 2");
            Assert.Equal("Saved preset 2 (Evening)", Harness.Status(form));

            Harness.Click(Tile("3x3"));
            Sent("SET WAL LAY 3X3");
            // Recall must rescale the saved 2x2 windows to the new 1280 x 720 source, giving 640 x
            // 360 each.
            form.SetSourceSize("1280 x 720", true);
            Harness.Click(Harness.Find<PillButton>(card, "Recall"));
            Sent("SET WAL LOD 2");
            Assert.True(Tile("2x2").Selected);
            Assert.Equal("0,0,640,360;640,0,640,360;0,360,640,360;640,360,640,360", Text(editor.Canvas.Windows));

            // A slot never saved from here leaves the windows as they are.
            list.SelectedIndex = 4;
            Harness.Click(Harness.Find<PillButton>(card, "Recall"));
            Sent("SET WAL LOD 5");
            Assert.StartsWith("Recalled preset 5 (Preset 5). It was not saved from this app", Harness.Status(form));
            Assert.True(Tile("2x2").Selected);
            Close();

            form = Harness.Start();
            page = (WallPage)Harness.Page(form);
            // After the restart, window 2 keeps its recalled size, and slot 2 keeps its name.
            Assert.Equal("640,0,640,360", Text(new[] { Harness.Find<WindowEditor>(page, e => true).Windows[1] }));
            Assert.Equal("2   Evening", Harness.Find<ComboBox>(Harness.Find<PresetCard>(page, c => true), c => true).Items[1]);
            form.Dispose();
        }
    }
}
