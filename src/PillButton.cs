/*
 * Draws a flat capsule button whose fill, outline and text colour follow four states: hover,
 * pressed, Active and Danger. The mouse overrides set the two private flags and invalidate, and
 * OnPaint rebuilds the whole face from the flags and fields each time. WndProc lets a left press
 * click the button without moving the keyboard focus onto it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObdeLio
{
    /// <summary>
    /// 胶囊按钮：舰载娱乐系统的站点、导航与窗口按钮，使用 MfdBrowser 的深色配色。
    /// </summary>
    class PillButton : Button
    {
        readonly bool outlined;      // 标签胶囊常显外框；图标按钮只在悬停时显示
        /// <summary>
        /// Only the mouse overrides below change these two flags, and each change is followed by
        /// Invalidate so the face is repainted.
        /// </summary>
        bool hover, pressed;
        /// <summary>
        /// Setting Active or Danger does not repaint by itself; the new look appears on the next
        /// paint.
        /// </summary>
        public bool Active;          // 点亮（锁定时的「锁」）
        public bool Danger;          // 悬停变红（关闭 ×）

        public PillButton(string text, int width, int height, bool outlined)
        {
            this.outlined = outlined;
            Text = text;
            Size = new Size(width, height);
            Font = new Font("Microsoft YaHei UI", 8f);
            ForeColor = Color.FromArgb(200, 214, 230);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            // With TabStop off, the Tab key never lands on the button.
            TabStop = false;
            // UserPaint with AllPaintingInWmPaint means the whole face comes from OnPaint, and
            // double buffering keeps the repaint on every hover change from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        }

        protected override void WndProc(ref Message m)
        {
            // A mouse press would move the focus here and take the caret from the address bar;
            // the button is not selectable for that one message only, so PerformClick still works.
            bool press = m.Msg == 0x0201 || m.Msg == 0x0203;     // WM_LBUTTONDOWN / WM_LBUTTONDBLCLK
            if (press) SetStyle(ControlStyles.Selectable, false);
            base.WndProc(ref m);
            if (press) SetStyle(ControlStyles.Selectable, true);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving clears pressed as well as hover, so a press dragged off the button is not drawn
        /// pressed afterwards.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel is left on every side for the 1-pixel outline pen, so its stroke is not
            // clipped at the control's edge.
            var rc = new Rectangle(1, 1, Width - 3, Height - 3);
            using (var path = new GraphicsPath())
            {
                // Each end is an arc of diameter r. For the 48×24 unlock pill, rc is 45×21 and r
                // is 21: a left half circle from 90° to 270°, a right one from 270° through 90°,
                // closed into a capsule.
                int r = Math.Min(rc.Height, rc.Width);
                path.AddArc(rc.X, rc.Y, r, r, 90, 180);
                path.AddArc(rc.Right - r, rc.Y, r, r, 270, 180);
                path.CloseFigure();
                // The order of the tests sets precedence: a red hover for Danger first, then
                // pressed, then hover, then Active; Color.Empty means nothing is filled.
                Color fill = Danger && hover ? Color.FromArgb(196, 43, 28)
                    : pressed ? Color.FromArgb(30, 46, 70)
                    : hover ? Color.FromArgb(22, 34, 52)
                    : Active ? Color.FromArgb(14, 48, 72) : Color.Empty;
                if (!fill.IsEmpty) using (var bg = new SolidBrush(fill)) g.FillPath(bg, path);
                // The outline uses the accent colour only when Active; otherwise it is the dim
                // border colour.
                if (outlined || hover || Active)
                    using (var pen = new Pen(Active ? Color.FromArgb(76, 194, 255) : Color.FromArgb(35, 51, 74), 1f))
                        g.DrawPath(pen, path);
            }
            // Text is centred in the full client area, and an Active button keeps its accent text
            // colour even under hover.
            TextRenderer.DrawText(g, Text, Font, ClientRectangle,
                Active ? Color.FromArgb(76, 194, 255) : hover ? Color.FromArgb(228, 236, 245) : ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
