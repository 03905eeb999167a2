/*
 * Holds a percentage from 30 to 100 and draws it as a thin track with a filled part and a round
 * knob. A left press or drag turns the mouse x into a value through Seek. The Value setter clamps
 * that value, repaints and raises ValueChanged only when the stored number actually changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObdeLio
{
    /// <summary>
    /// 细滑块：舰载娱乐系统的窗口透明度，单位为百分比（30–100）。
    /// </summary>
    class SlimSlider : Control
    {
        int value = 100;
        public event EventHandler ValueChanged;

        public SlimSlider()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
            Size = new Size(70, 24);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        // Kept within 30–100 so the window can never be made invisible.
        public int Value
        {
            get { return value; }
            set
            {
                int v = Math.Max(30, Math.Min(100, value));
                // Returning early means ValueChanged fires only on a real change, so setting 100
                // on a new slider raises nothing.
                if (v == this.value) return;
                this.value = v;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // The track runs between the knob's centres at either end.
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) Seek(e.X); base.OnMouseDown(e); }
        /// <summary>
        /// Dragging moves the value only while the left button is held down.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { if (e.Button == MouseButtons.Left) Seek(e.X); base.OnMouseMove(e); }
        /// <summary>
        /// x from 6 to Width−6 maps onto 30–100, and x outside that range is clamped by the setter.
        /// With Width 70, x = 35 gives 30 + round(70·29/58) = 65. Max(1, …) avoids dividing by zero
        /// on a control 12 or fewer pixels wide.
        /// </summary>
        void Seek(int x) { Value = 30 + (int)Math.Round(70.0 * (x - 6) / Math.Max(1, Width - 12)); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            int y = Height / 2;
            // This is the inverse of Seek: with value 65 and Width 70, knob = 6 + 58·35/70 = 35.
            float knob = 6 + (Width - 12) * (value - 30) / 70f;
            using (var track = new Pen(Color.FromArgb(35, 51, 74), 2f)) g.DrawLine(track, 6, y, Width - 6, y);
            using (var fill = new Pen(Color.FromArgb(76, 194, 255), 2f)) g.DrawLine(fill, 6, y, knob, y);
            // The knob is an 8-pixel dot centred on the end of the filled part.
            using (var dot = new SolidBrush(Color.FromArgb(228, 236, 245))) g.FillEllipse(dot, knob - 4, y - 4, 8, 8);
        }
    }
}
