/*
 * Shows a set of windows placed in a source-pixel space on a letterboxed picture and lets the user
 * select, move and resize them with the mouse. Picture fits the source aspect ratio into the
 * control, and Zoom, ToScreen and ToSource convert between source and control coordinates for both
 * painting and hit-testing. The owner fills Windows and the sizes, and edits change those Win
 * objects in place. A left press picks a window through HitTest and records the start point and
 * original rectangle; each move recomputes the window from that origin plus the total offset and
 * raises WindowEdited, and release raises WindowCommitted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Vwp19Control
{
    /// <summary>One PIP window: source coordinates plus rotation in degrees.</summary>
    public sealed class Win
    {
        /// <summary>
        /// X and Y are the top-left corner in source pixels, W and H the size, and Angle a
        /// clockwise rotation in degrees about the centre.
        /// </summary>
        public int X, Y, W, H, Angle;

        public Win(int x, int y, int w, int h) { X = x; Y = y; W = w; H = h; }

        /// <summary>
        /// Computed in floats so odd sizes keep their half pixel: W 101 at X 0 gives a centre x of
        /// 50.5.
        /// </summary>
        public PointF Center { get { return new PointF(X + W / 2f, Y + H / 2f); } }
    }

    /// <summary>
    /// Picture area for the processor window layout. Windows show at their
    /// source rectangle; rotated windows show their true rotated outline.
    /// Dragging the selected window moves it; its bottom-right handle
    /// resizes (angle 0 only).
    /// </summary>
    public class WindowCanvas : Painted
    {
        /// <summary>
        /// Owned by the caller; drags edit the Win objects held here in place.
        /// </summary>
        public Win[] Windows = new Win[0];
        public int SourceWidth = 1920;
        public int SourceHeight = 1080;
        /// <summary>
        /// Dashed grid lines are drawn only when ShowGrid is set and GridCols or GridRows exceeds
        /// 1.
        /// </summary>
        public bool ShowGrid;
        public int GridCols = 1;
        public int GridRows = 1;

        public event EventHandler SelectedChanged;
        public event EventHandler WindowEdited;
        public event EventHandler WindowCommitted;

        int selected = 0;
        /// <summary>
        /// Setting Selected repaints but does not raise SelectedChanged; only a click on another
        /// window does.
        /// </summary>
        public int Selected
        {
            get { return selected; }
            set { selected = value; Invalidate(); }
        }

        enum Drag { None, Move, Resize }
        Drag drag = Drag.None;
        /// <summary>
        /// Drag start in source coordinates and the window's rectangle at that moment; each move
        /// applies the total offset to this origin, so rounding does not accumulate.
        /// </summary>
        PointF dragStart;
        Rectangle dragOrigin;

        public WindowCanvas()
        {
            Size = new Size(480, 270);
            BackColor = Color.Black;
        }

        /// <summary>
        /// Largest rectangle with the source's aspect ratio that fits the control, centred. A
        /// 480x270 control fits a 1920x1080 source exactly; a 1080x1920 source would need height
        /// 853, so height is cut to 270, width becomes 151.875 and the left margin is about 164.
        /// </summary>
        RectangleF Picture
        {
            get
            {
                float aspect = (float)SourceWidth / Math.Max(1, SourceHeight);
                float w = Width, h = w / aspect;
                if (h > Height) { h = Height; w = h * aspect; }
                return new RectangleF((Width - w) / 2, (Height - h) / 2, w, h);
            }
        }

        /// <summary>
        /// Screen pixels per source pixel: a 480-wide picture over 1920 source pixels gives 0.25.
        /// </summary>
        float Zoom { get { return Picture.Width / Math.Max(1, SourceWidth); } }

        PointF ToScreen(float sx, float sy)
        {
            RectangleF pic = Picture;
            return new PointF(pic.X + sx * Zoom, pic.Y + sy * Zoom);
        }

        /// <summary>
        /// Inverse of ToScreen: with Zoom 0.25 and the picture at the origin, control point (240,
        /// 135) maps to source (960, 540).
        /// </summary>
        PointF ToSource(Point pt)
        {
            RectangleF pic = Picture;
            return new PointF((pt.X - pic.X) / Zoom, (pt.Y - pic.Y) / Zoom);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Smooth(g);
            // Area outside the letterboxed picture is dark grey; the picture itself is black.
            g.Clear(Color.FromArgb(24, 26, 34));
            RectangleF pic = Picture;
            using (SolidBrush back = new SolidBrush(Color.Black)) g.FillRectangle(back, pic);

            if (ShowGrid && (GridCols > 1 || GridRows > 1))
            {
                using (Pen grid = new Pen(Color.FromArgb(70, 76, 96)) { DashStyle = DashStyle.Dash })
                {
                    // Only interior lines are drawn, so 3 columns give lines at one and two thirds
                    // of the width.
                    for (int c = 1; c < GridCols; c++)
                        g.DrawLine(grid, pic.X + pic.Width * c / GridCols, pic.Y,
                            pic.X + pic.Width * c / GridCols, pic.Bottom);
                    for (int r = 1; r < GridRows; r++)
                        g.DrawLine(grid, pic.X, pic.Y + pic.Height * r / GridRows,
                            pic.Right, pic.Y + pic.Height * r / GridRows);
                }
            }

            // Draw bottom-most window first, selected last so it is visible on top.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < Windows.Length; i++)
                {
                    // Pass 0 draws every other window in index order, so higher indexes cover
                    // lower ones; pass 1 draws only the selected one, and nothing if Selected is
                    // out of range.
                    if (i == selected && pass != 1) continue;
                    if (i != selected && pass == 1) continue;
                    DrawWindow(g, i);
                }

            using (Pen border = new Pen(Color.FromArgb(90, 96, 120)))
                g.DrawRectangle(border, pic.X, pic.Y, pic.Width - 1, pic.Height - 1);

            // The source size is labelled in the picture's bottom-right corner, 4 pixels from its
            // right edge.
            string size = SourceWidth + " x " + SourceHeight;
            Size textSize = TextRenderer.MeasureText(size, Theme.Small);
            TextRenderer.DrawText(g, size, Theme.Small,
                new Point((int)pic.Right - textSize.Width - 4, (int)pic.Bottom - 16),
                Color.FromArgb(150, 156, 176));
        }

        void DrawWindow(Graphics g, int i)
        {
            Win w = Windows[i];
            PointF c = ToScreen(w.Center.X, w.Center.Y);
            float sw = w.W * Zoom, sh = w.H * Zoom;

            // The transform moves the origin to the window centre and rotates there, so a
            // rectangle centred on the origin turns about the window's own centre; Restore at the
            // end undoes this for the next window.
            GraphicsState state = g.Save();
            g.TranslateTransform(c.X, c.Y);
            g.RotateTransform(w.Angle);
            RectangleF local = new RectangleF(-sw / 2, -sh / 2, sw, sh);
            // Colours cycle by index, so indexes beyond the palette length reuse colours.
            Color tint = Theme.WindowColors[i % Theme.WindowColors.Length];
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(i == selected ? 235 : 185, tint)))
                g.FillRectangle(fill, local);
            using (Pen edge = new Pen(i == selected ? Color.White : Color.FromArgb(40, 40, 40),
                i == selected ? 2 : 1))
                g.DrawRectangle(edge, local.X, local.Y, local.Width, local.Height);
            // The resize handle is drawn only on an unrotated selected window, the same condition
            // under which HitTest reports the handle.
            if (i == selected && w.Angle == 0)
                using (SolidBrush handle = new SolidBrush(Color.White))
                    g.FillRectangle(handle, local.Right - 7, local.Bottom - 7, 7, 7);
            // The dot sits at the middle of the window's top edge and turns with it.
            using (SolidBrush dot = new SolidBrush(Color.FromArgb(200, 20, 20, 20)))
                g.FillEllipse(dot, -3, local.Y + 3, 6, 6);
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                // The number's font scales with a third of the window's smaller screen side, kept
                // between 7 and 16 points; a window shown 30 pixels high gets 10.
                using (Font f = new Font("Segoe UI Semibold",
                    Math.Max(7, Math.Min(16, Math.Min(sw, sh) / 3))))
                using (SolidBrush ink = new SolidBrush(Color.FromArgb(30, 30, 30)))
                    g.DrawString((i + 1).ToString(), f, ink, local, sf);
            }
            g.Restore(state);
        }

        /// <summary>Hit-test: selected window first, then topmost (highest index).</summary>
        int HitTest(Point pt, out bool onHandle)
        {
            onHandle = false;
            PointF s = ToSource(pt);
            int[] order = new int[Windows.Length];
            int n = 0;
            // The order array fills exactly: the selected window is skipped in the loop only when
            // it was already added first.
            if (selected >= 0 && selected < Windows.Length) order[n++] = selected;
            for (int i = Windows.Length - 1; i >= 0; i--)
                if (i != selected) order[n++] = i;

            // Grip is 10 screen pixels in source units: at Zoom 0.25 the handle zone reaches 40
            // source pixels in from the bottom-right corner.
            float grip = 10 / Math.Max(0.01f, Zoom);
            foreach (int i in order)
            {
                Win w = Windows[i];
                // The point is rotated by minus Angle about the window centre into the window's
                // own frame, where an axis-aligned box test suffices. A 400x100 window at 90
                // degrees centred at (500, 500) and a point at (500, 650) give lx 150 and ly 0,
                // inside because 150 <= 200.
                double rad = -w.Angle * Math.PI / 180.0;
                double dx = s.X - w.Center.X, dy = s.Y - w.Center.Y;
                double lx = dx * Math.Cos(rad) - dy * Math.Sin(rad);
                double ly = dx * Math.Sin(rad) + dy * Math.Cos(rad);
                if (Math.Abs(lx) <= w.W / 2.0 && Math.Abs(ly) <= w.H / 2.0)
                {
                    onHandle = (i == selected && w.Angle == 0
                        && lx > w.W / 2.0 - grip && ly > w.H / 2.0 - grip);
                    return i;
                }
            }
            // Returns -1 when no window contains the point, with onHandle left false.
            return -1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (e.Button != MouseButtons.Left) return;
            bool onHandle;
            int i = HitTest(e.Location, out onHandle);
            if (i < 0) return;
            // The field is set directly; the Invalidate below repaints the new selection.
            if (i != selected)
            {
                selected = i;
                if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
            }
            Win w = Windows[i];
            // A press inside the handle zone resizes; anywhere else on the window moves it.
            drag = onHandle ? Drag.Resize : Drag.Move;
            dragStart = ToSource(e.Location);
            dragOrigin = new Rectangle(w.X, w.Y, w.W, w.H);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Without a drag the move only updates the cursor: resize arrows over the handle, move
            // arrows over any window, default elsewhere.
            if (drag == Drag.None)
            {
                bool h;
                int i = HitTest(e.Location, out h);
                Cursor = h ? Cursors.SizeNWSE : (i >= 0 ? Cursors.SizeAll : Cursors.Default);
                return;
            }
            PointF s = ToSource(e.Location);
            int dx = (int)Math.Round(s.X - dragStart.X), dy = (int)Math.Round(s.Y - dragStart.Y);
            // Windows[selected] is valid here because a drag only starts after OnMouseDown set
            // selected to the hit window.
            Win w = Windows[selected];
            if (drag == Drag.Move)
            {
                // The window may hang off-screen; its center always stays on the wall.
                w.X = Clamp(dragOrigin.X + dx, -w.W / 2, SourceWidth - w.W / 2);
                w.Y = Clamp(dragOrigin.Y + dy, -w.H / 2, SourceHeight - w.H / 2);
                if (w.Angle == 0)   // unrotated windows must stay fully on the wall
                {
                    // Math.Max keeps the upper bound at least 0, so a window wider or taller than
                    // the wall pins to 0. W 400 on a 1920 wall allows X from 0 to 1520, while a
                    // rotated window may range from -200 to 1720.
                    w.X = Clamp(w.X, 0, Math.Max(0, SourceWidth - w.W));
                    w.Y = Clamp(w.Y, 0, Math.Max(0, SourceHeight - w.H));
                }
            }
            else
            {
                // Keep the adjusted size inside the wall so nothing is silently
                // resized at send time.
                w.W = Clamp(dragOrigin.Width + dx, 16, SourceWidth - w.X);
                // Sizes never drop below 16 source pixels, and the upper bound is measured from
                // the current corner so the bottom-right edge stops at the wall edge.
                w.H = Clamp(dragOrigin.Height + dy, 16, SourceHeight - w.Y);
            }
            Invalidate();
            // WindowEdited fires on every mouse move during a drag, even when the clamped values
            // did not change.
            if (WindowEdited != null) WindowEdited(this, EventArgs.Empty);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (drag == Drag.None) return;
            drag = Drag.None;
            // WindowCommitted fires once per drag, on release.
            if (WindowCommitted != null) WindowCommitted(this, EventArgs.Empty);
        }

        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
