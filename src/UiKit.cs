/*
 * Owner-drawn WinForms controls that share one look: each paints itself from Theme colours and
 * fonts on a Painted base, uses the inherited Hover flag for the hover shade, and repaints when
 * its selection, value or focus changes. PillButton and Chip are clickable pills, NavButton a
 * wider menu entry, and Tile a caption above a thumbnail that the caller draws through a delegate,
 * with DrawGrid as a ready-made thumbnail painter. FlatSlider keeps an integer value clamped to a
 * range and separates live feedback from completion: ValueChanged fires on every change while
 * dragging or pressing keys, Committed once when the mouse or key is released.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Vwp19Control
{
    /// <summary>
    /// Selects the colour pair a PillButton paints with; a disabled button ignores it and paints
    /// grey.
    /// </summary>
    public enum ButtonKind { Primary, Soft, Danger }

    /// <summary>Flat rounded button in primary, soft or danger colours.</summary>
    public class PillButton : Painted
    {
        /// <summary>
        /// Changing Kind after construction shows only on the next repaint, since assigning the
        /// field triggers no Invalidate.
        /// </summary>
        public ButtonKind Kind;

        /// <summary>
        /// Height is fixed at 32 and only the width is chosen; TabStop lets the button take
        /// keyboard focus, which OnKeyUp and the focus cue depend on.
        /// </summary>
        public PillButton(string text, ButtonKind kind, int x, int y, int width)
        {
            Text = text;
            Kind = kind;
            Location = new Point(x, y);
            Size = new Size(width, 32);
            Cursor = Cursors.Hand;
            TabStop = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Smooth(g);
            Color fill, ink;
            // The disabled check comes first so it wins over every kind and over hover.
            if (!Enabled)
            {
                fill = Color.FromArgb(236, 237, 242);
                ink = Color.FromArgb(160, 166, 180);
            }
            else if (Kind == ButtonKind.Primary)
            {
                fill = Hover ? Theme.AccentHover : Theme.Accent;
                ink = Color.White;
            }
            else if (Kind == ButtonKind.Danger)
            {
                fill = Hover ? Color.FromArgb(252, 222, 222) : Color.FromArgb(253, 234, 234);
                ink = Theme.Bad;
            }
            else
            {
                fill = Hover ? Theme.SoftHover : Theme.Soft;
                ink = Theme.Accent;
            }

            // The path is one pixel smaller than the control so the rounded edge is not clipped at
            // the right and bottom.
            using (GraphicsPath path = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), 7))
            using (SolidBrush brush = new SolidBrush(fill))
                g.FillPath(brush, path);

            // The dotted focus rectangle is inset 3 pixels and drawn only while focused and while
            // ShowFocusCues is true.
            if (Focused && ShowFocusCues)
                using (Pen focus = new Pen(Theme.Text) { DashStyle = DashStyle.Dot })
                    g.DrawRectangle(focus, 3, 3, Width - 7, Height - 7);

            // NoPrefix keeps an ampersand in the text literal instead of turning it into a
            // mnemonic underline.
            TextRenderer.DrawText(g, Text, Theme.Bold, ClientRectangle, ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Space and Return raise Click on key release, giving keyboard users the mouse-click
        /// action; base still runs so KeyUp handlers see the key.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
                OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }

        /// <summary>
        /// Repainting on focus change shows or removes the dotted focus rectangle.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    }

    /// <summary>Grey pill toggle.</summary>
    public class Chip : Painted
    {
        bool selected;

        /// <summary>
        /// Fixed 28-pixel height; the chip does nothing on click itself, so toggling Selected is
        /// left to whoever handles Click.
        /// </summary>
        public Chip(string text, int x, int y, int width)
        {
            Text = text;
            Location = new Point(x, y);
            Size = new Size(width, 28);
            Cursor = Cursors.Hand;
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Smooth(g);
            // Selection outranks hover, so a selected chip stays solid accent under the mouse.
            Color fill = selected ? Theme.Accent : (Hover ? Theme.SoftHover : Theme.Soft);
            using (GraphicsPath path = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), 6))
            using (SolidBrush brush = new SolidBrush(fill))
                g.FillPath(brush, path);
            TextRenderer.DrawText(g, Text, Theme.Body, ClientRectangle,
                selected ? Color.White : Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>Navbar entry: pale pill, solid accent when selected.</summary>
    public class NavButton : Painted
    {
        bool selected;

        /// <summary>
        /// Fixed 160x40 size with no location; the owner positions it.
        /// </summary>
        public NavButton(string text)
        {
            Text = text;
            Size = new Size(160, 40);
            Cursor = Cursors.Hand;
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Smooth(g);
            // Unselected entries use a fixed pale fill that hover replaces with the soft shade.
            Color fill = selected ? Theme.Accent
                : (Hover ? Theme.SoftHover : Color.FromArgb(243, 244, 251));
            using (GraphicsPath path = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), 8))
            using (SolidBrush brush = new SolidBrush(fill))
                g.FillPath(brush, path);
            // Text starts 16 pixels in and is left-aligned, with bold type marking the selected
            // entry.
            Rectangle textArea = new Rectangle(16, 0, Width - 16, Height);
            TextRenderer.DrawText(g, Text, selected ? Theme.Bold : Theme.Body, textArea,
                selected ? Color.White : Theme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>Scenario tile: thumbnail drawn by the caller plus a caption.</summary>
    public class Tile : Painted
    {
        /// <summary>
        /// Called on every paint with the thumbnail rectangle and the current selected state, so
        /// the caller's drawing can follow selection; DrawGrid fits through a lambda that binds
        /// cols and rows.
        /// </summary>
        public readonly Action<Graphics, Rectangle, bool> DrawThumb;
        bool selected;

        public Tile(string caption, Action<Graphics, Rectangle, bool> drawThumb)
        {
            Text = caption;
            DrawThumb = drawThumb;
            // With this 104x84 size the thumbnail rectangle computed in OnPaint is (14, 24, 76,
            // 50).
            Size = new Size(104, 84);
            Cursor = Cursors.Hand;
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Smooth(g);
            // A background is filled only when selected or hovered; otherwise none is painted
            // here.
            if (selected || Hover)
                using (GraphicsPath path = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), 8))
                using (SolidBrush brush = new SolidBrush(selected ? Theme.Soft : Color.FromArgb(247, 248, 252)))
                    g.FillPath(brush, path);
            TextRenderer.DrawText(g, Text, Theme.Small, new Rectangle(0, 3, Width, 18),
                selected ? Theme.Accent : Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            // Margins of 14 on each side and 24 above for the caption; the frame drawn next sits 2
            // pixels outside this rectangle.
            Rectangle thumb = new Rectangle(14, 24, Width - 28, Height - 34);
            // Antialiasing is switched off so the frame and the caller's thumbnail land on whole
            // pixels; the callback inherits this mode.
            g.SmoothingMode = SmoothingMode.None;
            using (Pen edge = new Pen(selected ? Theme.Accent : Color.FromArgb(200, 206, 222),
                selected ? 2 : 1))
                g.DrawRectangle(edge, thumb.X - 2, thumb.Y - 2, thumb.Width + 3, thumb.Height + 3);
            DrawThumb(g, thumb, selected);
        }

        /// <summary>Paint a grid of cells into a rectangle, highlighted per cell.</summary>
        public static void DrawGrid(Graphics g, Rectangle r, int cols, int rows, bool selected, bool[] highlight = null)
        {
            // Cell sizes are floats so the cells fill r exactly: a 76-wide rectangle in 3 columns
            // gives cells about 25.33 wide rather than 25 with a leftover pixel.
            float cw = (float)r.Width / cols, ch = (float)r.Height / rows;
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    // When highlight is given it must hold at least cols*rows flags in row-major
                    // order and decides each cell; otherwise every cell follows selected.
                    bool on = highlight != null ? highlight[row * cols + col] : selected;
                    // Highlight mode uses white for off cells and Theme.Tile borders, while plain
                    // mode uses Theme.Tile fills with a pale border.
                    Color fill = highlight != null ? (on ? Theme.Accent : Color.White)
                        : (on ? Theme.Accent : Theme.Tile);
                    RectangleF cell = new RectangleF(r.X + col * cw, r.Y + row * ch, cw, ch);
                    using (SolidBrush brush = new SolidBrush(fill)) g.FillRectangle(brush, cell);
                    using (Pen edge = new Pen(highlight != null ? Theme.Tile : Color.FromArgb(235, 238, 246)))
                        g.DrawRectangle(edge, cell.X, cell.Y, cell.Width, cell.Height);
                }
        }
    }

    /// <summary>Flat slider: end-rounded track with an accent border and white grip.</summary>
    public class FlatSlider : Painted
    {
        /// <summary>
        /// Kept within minimum..maximum by the Value setter; the default range is 0 to 255.
        /// </summary>
        int value;
        int minimum;
        int maximum = 255;
        bool dragging;

        /// <summary>
        /// ValueChanged fires for every actual change; Committed fires once when a drag ends or a
        /// step key is released.
        /// </summary>
        public event EventHandler ValueChanged;
        public event EventHandler Committed;

        public FlatSlider()
        {
            Size = new Size(200, 24);
            TabStop = true;
            Cursor = Cursors.Hand;
        }

        // A new bound pulls the value back into the range.
        public int Minimum { get { return minimum; } set { minimum = value; Value = this.value; Invalidate(); } }
        public int Maximum { get { return maximum; } set { maximum = value; Value = this.value; Invalidate(); } }
        public int Value
        {
            get { return value; }
            set
            {
                // Clamping happens before the equality check, so a value that clamps to the
                // current one raises no event: with range 0..255 at 255, Value = 300 clamps to 255
                // and returns early.
                int v = Math.Max(minimum, Math.Min(maximum, value));
                if (v == this.value) return;
                this.value = v;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Position of the value within the range, from 0 to 1; an empty range gives 0 instead of
        /// dividing by zero.
        /// </summary>
        float Fraction { get { return maximum == minimum ? 0 : (float)(value - minimum) / (maximum - minimum); } }
        /// <summary>
        /// The track is inset 8 pixels at each end so the 14-pixel knob stays inside the control at
        /// both extremes.
        /// </summary>
        int TrackLeft { get { return 8; } }
        int TrackWidth { get { return Width - 16; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Smooth(g);
            float centre = Height / 2f;
            // Example: width 200 gives a 184-pixel track, and value 128 of 0..255 puts the knob
            // centre at 8 + 0.502 * 184, about 100.4.
            float knobX = TrackLeft + Fraction * TrackWidth;

            // rounded track
            using (GraphicsPath path = Theme.Round(new RectangleF(TrackLeft, centre - 3, TrackWidth, 6), 3))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(222, 226, 240)))
                g.FillPath(brush, path);

            // filled part up to the knob
            if (knobX > TrackLeft)
                using (GraphicsPath path = Theme.Round(new RectangleF(TrackLeft, centre - 3, knobX - TrackLeft, 6), 3))
                using (SolidBrush brush = new SolidBrush(Enabled ? Theme.Accent : Theme.Tile))
                    g.FillPath(brush, path);

            // knob: white fill, accent border, no shadow
            using (SolidBrush brush = new SolidBrush(Color.White))
            using (Pen edge = new Pen(Enabled ? Theme.Accent : Theme.Tile, 2))
            {
                g.FillEllipse(brush, knobX - 7, centre - 7, 14, 14);
                g.DrawEllipse(edge, knobX - 7, centre - 7, 14, 14);
            }

            if (Focused && ShowFocusCues)
                using (Pen focus = new Pen(Theme.Muted) { DashStyle = DashStyle.Dot })
                    g.DrawRectangle(focus, 0, 0, Width - 1, Height - 1);
        }

        /// <summary>
        /// Maps a mouse x back to a value, the inverse of the knob position: width 200 and x 100
        /// give f = 92/184 = 0.5 and value round(127.5) = 128 under Math.Round's round-to-even.
        /// Points left or right of the track clamp to minimum or maximum, and Math.Max(1, ...)
        /// avoids dividing by zero on a control 16 pixels wide or less.
        /// </summary>
        void SetFromMouse(int mx)
        {
            float f = (float)(mx - TrackLeft) / Math.Max(1, TrackWidth);
            Value = minimum + (int)Math.Round(Math.Max(0f, Math.Min(1f, f)) * (maximum - minimum));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Focus is taken on any button, but only the left button starts a drag, so a right
            // click focuses without changing the value.
            Focus();
            if (e.Button != MouseButtons.Left) return;
            dragging = true;
            SetFromMouse(e.X);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragging) SetFromMouse(e.X);
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Only a drag started by OnMouseDown commits, so a release after a non-left press
            // raises nothing.
            if (!dragging) return;
            dragging = false;
            if (Committed != null) Committed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Arrow keys are claimed as input keys so they reach OnKeyDown instead of moving focus to
        /// another control.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                // Steps go through the Value setter, so they clamp at the range ends and raise
                // ValueChanged only on an actual change.
                case Keys.Left: case Keys.Down: Value -= 1; break;
                case Keys.Up: case Keys.Right: Value += 1; break;
                case Keys.PageDown: Value -= 16; break;
                case Keys.PageUp: Value += 16; break;
                case Keys.Home: Value = minimum; break;
                case Keys.End: Value = maximum; break;
                // Unhandled keys go to base and return before e.Handled is set.
                default: base.OnKeyDown(e); return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Every key that OnKeyDown handles raises Committed on release, so holding a key repeats
        /// ValueChanged and commits once; Committed fires even when the value did not move, such as
        /// End pressed at maximum.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down:
                case Keys.PageDown: case Keys.PageUp: case Keys.Home: case Keys.End:
                    if (Committed != null) Committed(this, EventArgs.Empty);
                    break;
            }
            base.OnKeyUp(e);
        }

        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    }
}
