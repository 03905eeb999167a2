using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObdeLio
{
    /// <summary>
    /// 右上角「解锁」胶囊：锁定穿透时舰载娱乐系统唯一可点的入口，点击即解锁。
    /// </summary>
    class UnlockPill : Form
    {
        public UnlockPill(Action unlock)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(11, 16, 25);
            Size = new Size(48, 24);
            var btn = new PillButton("解锁", 48, 24, true) { Dock = DockStyle.Fill, Active = true };
            btn.Click += (s, e) => unlock();
            Controls.Add(btn);
        }

        // Showing the pill must leave the foreground with the game.
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                // Top-most through the style rather than TopMost, whose SetWindowPos activates.
                var cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 | 0x80 | 0x8;   // WS_EX_NOACTIVATE / WS_EX_TOOLWINDOW / WS_EX_TOPMOST
                return cp;
            }
        }
    }
}
