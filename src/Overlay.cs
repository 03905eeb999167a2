using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ObdeLio
{
    /// <summary>
    /// 悬浮窗: the page in overlay mode, kept above the game; locked, clicks pass through it.
    /// </summary>
    class Overlay : Shell
    {
        readonly string memory;
        readonly Action toggleBrowser;
        IntPtr prevForeground = IntPtr.Zero;
        public bool Locked;

        public Overlay(CoreWebView2Environment environment, string address, string title,
            string memory, Action toggleBrowser)
            : base(environment, address, title)
        {
            this.memory = memory;
            this.toggleBrowser = toggleBrowser;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Below 1 the window is layered, so the styles set by Lock keep it drawn.
            Opacity = 0.92;
            var wa = Screen.PrimaryScreen.WorkingArea;
            Bounds = new Rectangle(wa.Right - 440, wa.Top + 80, 400, 300);
            try
            {
                // The memory file holds "left,top,width,height"; bounds that lie on no screen's
                // working area any more are dropped, as in MfdBrowser.
                var p = File.ReadAllText(memory).Split(',');
                var b = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                if (Array.Exists(Screen.AllScreens, s => s.WorkingArea.IntersectsWith(b))) Bounds = b;
            }
            catch { }
            Move += (s, e) => Remember();
            Resize += (s, e) => Remember();
            // One overlay serves the whole run, so closing it by hand only hides it.
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        }

        /// <summary>
        /// Records the window that has the foreground before the overlay is shown, to hand it
        /// back on locking.
        /// </summary>
        public void CaptureForeground()
        {
            prevForeground = Native.GetForegroundWindow();
        }

        public void Lock(bool on)
        {
            Locked = on;
            // WS_EX_TRANSPARENT makes the whole window click-through only together with
            // WS_EX_LAYERED, as in MfdBrowser.Lock.
            int ex = Native.GetWindowLong(Handle, -20) | 0x80000;   // GWL_EXSTYLE / WS_EX_LAYERED
            ex = on ? (ex | 0x20) : (ex & ~0x20);                    // WS_EX_TRANSPARENT
            Native.SetWindowLong(Handle, -20, ex);
            // The game gets its input back; the overlay itself never takes it.
            if (on && prevForeground != IntPtr.Zero && prevForeground != Handle)
                Native.ForceForeground(prevForeground);
            Tell();
        }

        /// <summary>
        /// Tells the page whether clicks pass through.
        /// </summary>
        public void Tell()
        {
            Post(Locked ? "locked" : "unlocked");
        }

        protected override void Command(string text)
        {
            if (text == "browser") toggleBrowser();
            else base.Command(text);
        }

        void Remember()
        {
            try { File.WriteAllText(memory, string.Format("{0},{1},{2},{3}", Left, Top, Width, Height)); }
            catch { }
        }
    }
}
