/*
 * Draws a round power button from a 144-unit square design, scaled to fit the control and
 * centered. Its colors follow Online, Connecting, keyboard focus and mouse hover or press state.
 * Each mouse override updates its flag and calls Invalidate so that OnPaint redraws with the new
 * colors.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Almerio {
    internal sealed class PowerButton : Button {
        internal bool Online { get; set; }
        internal bool Connecting { get; set; }
        private bool pressed;
        private bool hovered;

        internal PowerButton() {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            // User painting with double buffering lets OnPaint own the whole surface without
            // flicker, and ResizeRedraw repaints the button when it is resized.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // For a 200x100 client area the scale is 100/144, so the design becomes 100x100 and is
            // shifted 50 right and 0 down, which centers it.
            float scale = Math.Min(ClientSize.Width, ClientSize.Height) / 144f;
            e.Graphics.TranslateTransform((ClientSize.Width - 144f * scale) / 2f, (ClientSize.Height - 144f * scale) / 2f);
            e.Graphics.ScaleTransform(scale, scale);
            var green = Color.FromArgb(36, 99, 69);
            var edge = Focused ? green : Color.FromArgb(184, 212, 178);
            // Online takes precedence, so a connected button stays solid green even while hovered
            // or pressed.
            var fill = Online ? green : pressed || hovered ? Color.FromArgb(199, 225, 191) : Color.FromArgb(217, 238, 207);
            using (var pen = new Pen(edge, Focused ? 2 : 1)) {
                e.Graphics.DrawEllipse(pen, 3, 3, 138, 138);
                e.Graphics.DrawEllipse(pen, 12, 12, 120, 120);
            }
            using (var brush = new SolidBrush(fill)) {
                e.Graphics.FillEllipse(brush, 22, 22, 100, 100);
            }
            if (Connecting) {
                using (var pen = new Pen(green, 2)) {
                    // Marks the connecting state with a 105-degree arc on the inner ring, starting
                    // at twelve o'clock and running clockwise.
                    e.Graphics.DrawArc(pen, 12, 12, 120, 120, -90, 105);
                }
            }
            using (var pen = new Pen(Online ? Color.White : green, 4) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                // The arc runs from -48 through 276 degrees, leaving an 84-degree gap centered at
                // the top, where the vertical stroke of the power symbol sits.
                e.Graphics.DrawArc(pen, 54, 54, 36, 36, -48, 276);
                e.Graphics.DrawLine(pen, 72, 47, 72, 70);
            }
        }

        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            hovered = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            pressed = true;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            pressed = false;
            Invalidate();
        }
    }
}
