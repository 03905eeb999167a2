// 舰载娱乐系统：全球互联网(WebView2) + 音乐网台
// 独立窗口（任何情况下独立显示，标题栏含关闭 X）；
// 锁定模式下整体鼠标穿透不拦截操作，穿透时保留右上角「解锁」胶囊，
// 用于解锁并让该窗口置顶显示。网页缩放随窗口大小自动等比变化。
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObdeLio
{
    class MfdBrowser : Form
    {
        /// <summary>
        /// Width in pixels of the edge strip that WndProc reports as a resize border. It is also
        /// the form padding while the chrome is shown, so this strip stays free of child controls.
        /// </summary>
        const int Grip = 5;          // 可拖动调整大小的窗口边缘宽度
        readonly WebView2 view = new WebView2();
        readonly TextBox addr = new TextBox();
        readonly Panel bar, quickBar;                 // 标题栏 / 常用站点栏
        readonly PillButton btnZoom, btnLock;

        /// <summary>
        /// Multiplier applied on top of the width-based auto zoom. The − and + buttons step it by
        /// 0.1 within 0.5–1.6, and clicking the percentage button resets it to 1.0.
        /// </summary>
        double zoomBias = 1.0;   // 让缩放比例略偏大/小一点

        /// <summary>
        /// Window that was in the foreground when locking began. Lock hands focus back to it so the
        /// click-through window does not keep the input.
        /// </summary>
        IntPtr prevForeground = IntPtr.Zero;
        readonly UnlockPill pill;
        /// <summary>
        /// memory is the file holding "Left,Top,Width,Height,Opacity" on its first line and the
        /// last URL on its second. Remember writes this file and the constructor reads it back.
        /// </summary>
        readonly string memory, profileDir;
        /// <summary>
        /// Set only by Lock. The activation handlers and the opacity slider read it to decide
        /// whether to show the chrome or reapply the locked styles.
        /// </summary>
        public bool Locked;

        public MfdBrowser(string profileDir, string memory, Action onClosed)
        {
            this.profileDir = profileDir;
            this.memory = memory;
            pill = new UnlockPill(() => Lock(false));        // 右上角解锁胶囊：解锁模式即可操作
            Text = "星舷 · 舰载娱乐系统";
            FormBorderStyle = FormBorderStyle.None;          // 无系统边框
            TopMost = true;                                  // 始终置顶显示
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(11, 16, 25);
            MinimumSize = new Size(280, 190);
            Padding = new Padding(Grip);
            var wa = Screen.PrimaryScreen.WorkingArea;
            Bounds = new Rectangle(wa.Left + 80, wa.Bottom - 440, 520, 380);
            Opacity = 0.92;

            string startUrl = "https://www.bilibili.com";
            try
            {
                // Any failure here is swallowed, including a missing file, fewer than four fields,
                // or a non-numeric field, and the defaults set above are kept. Bounds are assigned
                // before the opacity is parsed, so a bad fifth field still keeps a valid saved
                // position.
                string[] rows = File.ReadAllLines(memory);
                if (rows.Length > 0)
                {
                    var p = rows[0].Split(',');
                    var b = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                    // Saved bounds are used only if they overlap some screen's working area, so a
                    // window saved on a monitor that is no longer attached falls back to the
                    // default position.
                    if (Array.Exists(Screen.AllScreens,
                        s => s.WorkingArea.IntersectsWith(b)))
                        Bounds = b;
                    // Opacity is clamped to 0.3–1.0. For example, a saved "0.10" becomes 0.3, so
                    // the window can never be restored almost invisible.
                    if (p.Length > 4) Opacity =
                        Math.Max(0.3, Math.Min(1.0,
                        double.Parse(p[4], CultureInfo.InvariantCulture)));
                }
                if (rows.Length > 1 && rows[1].StartsWith("http")) startUrl = rows[1].Trim();
            }
            catch { }

            // Shared by both bars. Releasing the mouse capture and posting a caption-area
            // button-down makes Windows run its own move loop, so dragging an empty part of a bar
            // moves this borderless window.
            MouseEventHandler onMouseDown = (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    Native.ReleaseCapture();
                    Native.SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);   // WM_NCLBUTTONDOWN / HTCAPTION
                }
            };

            bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 34,
                BackColor = Color.FromArgb(13, 19, 30),
                Padding = new Padding(4),
            };
            // 空白处拖动窗口
            bar.MouseDown += onMouseDown;
            bar.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(30, 44, 65), 1f))
                    e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
            };

            quickBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 30,
                BackColor = Color.FromArgb(10, 15, 24),
                Padding = new Padding(5, 3, 5, 3),
            };
            quickBar.MouseDown += onMouseDown;
            quickBar.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(26, 39, 58), 1f))
                    e.Graphics.DrawLine(pen, 0, quickBar.Height - 1, quickBar.Width, quickBar.Height - 1);
            };

            var tip = new ToolTip();

            // 常用站点胶囊按钮
            var btnBing = new PillButton("Bing 搜索", 68, 24, true) { Dock = DockStyle.Left };
            btnBing.Click += (s, e) => Go("https://www.bing.com");
            var btnXmly = new PillButton("喜马拉雅FM", 76, 24, true) { Dock = DockStyle.Left };
            btnXmly.Click += (s, e) => Go("https://www.ximalaya.com");
            var btnYt = new PillButton("YouTube", 62, 24, true) { Dock = DockStyle.Left };
            btnYt.Click += (s, e) => Go("https://www.youtube.com");
            var btnBili = new PillButton("Bilibili", 56, 24, true) { Dock = DockStyle.Left };
            btnBili.Click += (s, e) => Go("https://www.bilibili.com");

            // 右侧：透明度滑块 / 缩放+ / 缩放- / 缩放比 / 关闭
            var opSlider = new SlimSlider { Value = (int)Math.Round(Opacity * 100), Dock = DockStyle.Right };
            // Each change persists at once. While locked, Lock(true) is called again to reapply
            // the extended styles and the pill; prevForeground is not captured again because
            // Locked is already true.
            opSlider.ValueChanged += (s, e) =>
            {
                Opacity = opSlider.Value / 100.0;
                if (Locked) Lock(true);             // 透明度变化时重刷本地区域
                Remember();
            };
            tip.SetToolTip(opSlider, "窗口透明度");
            btnZoom = new PillButton("100%", 42, 24, true) { Dock = DockStyle.Right };
            btnZoom.Click += (s, e) => { zoomBias = 1.0; ApplyZoom(); };
            tip.SetToolTip(btnZoom, "页面随窗口自动缩放（点击重置为自动比例）");
            var btnZm = new PillButton("−", 22, 24, false) { Dock = DockStyle.Right };
            btnZm.Click += (s, e) => { zoomBias = Math.Max(0.5, zoomBias - 0.1); ApplyZoom(); };
            var btnZp = new PillButton("+", 22, 24, false) { Dock = DockStyle.Right };
            btnZp.Click += (s, e) => { zoomBias = Math.Min(1.6, zoomBias + 0.1); ApplyZoom(); };
            // Left-docked controls added later are laid out first, so the site pills appear in the
            // reverse of the order they are added.
            quickBar.Controls.Add(btnBing);
            quickBar.Controls.Add(btnXmly);
            quickBar.Controls.Add(btnYt);
            quickBar.Controls.Add(btnBili);
            quickBar.Controls.Add(btnZm);
            quickBar.Controls.Add(btnZoom);
            quickBar.Controls.Add(btnZp);
            quickBar.Controls.Add(opSlider);

            var btnX = new PillButton("×", 28, 26, false) { Dock = DockStyle.Right, Danger = true };
            btnX.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            btnX.Click += (s, e) => Close();
            tip.SetToolTip(btnX, "关闭舰载娱乐系统（不影响主窗口与悬浮窗）");
            btnLock = new PillButton("锁", 28, 26, false) { Dock = DockStyle.Right };
            btnLock.Font = new Font("Microsoft YaHei UI", 8.5f);
            btnLock.Click += (s, e) => Lock(!Locked);
            tip.SetToolTip(btnLock, "锁定鼠标穿透（右上角保留解锁胶囊）");

            // 导航按钮
            var btnBack = new PillButton("←", 24, 26, false) { Dock = DockStyle.Left };
            btnBack.Click += (s, e) => { if (view.CoreWebView2 != null && view.CoreWebView2.CanGoBack) view.CoreWebView2.GoBack(); };
            var btnFwd = new PillButton("→", 24, 26, false) { Dock = DockStyle.Left };
            btnFwd.Click += (s, e) => { if (view.CoreWebView2 != null && view.CoreWebView2.CanGoForward) view.CoreWebView2.GoForward(); };
            var btnRef = new PillButton("↻", 26, 26, false) { Dock = DockStyle.Left };
            btnRef.Click += (s, e) => { if (view.CoreWebView2 != null) view.CoreWebView2.Reload(); };

            // 地址栏：先加入，确保 Dock=Fill 最后停靠、按钮在左
            var addrWrap = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 5, 8, 4),
                BackColor = Color.Transparent,
            };
            addrWrap.Paint += (s, e) => PaintAddrWrap(addrWrap, e);

            addr.Dock = DockStyle.Fill;
            addr.BackColor = Color.FromArgb(8, 13, 21);
            addr.ForeColor = Color.FromArgb(228, 236, 245);
            addr.BorderStyle = BorderStyle.None;
            addr.Font = new Font("Segoe UI", 8.5f);
            addr.Text = startUrl;
            addr.GotFocus += (s, e) => { addrFocused = true; addrWrap.Invalidate(); };
            addr.LostFocus += (s, e) => { addrFocused = false; addrWrap.Invalidate(); };
            addr.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Go(addr.Text); }
            };
            addrWrap.Controls.Add(addr);
            bar.Controls.Add(addrWrap);
            bar.Controls.Add(btnRef);
            bar.Controls.Add(btnFwd);
            bar.Controls.Add(btnBack);
            bar.Controls.Add(btnLock);
            bar.Controls.Add(btnX);

            view.Dock = DockStyle.Fill;
            view.DefaultBackgroundColor = BackColor;
            // The view is added first so its Fill docking takes whatever space is left. bar is
            // added last, so it docks first and sits above quickBar.
            Controls.Add(view);
            Controls.Add(quickBar);
            Controls.Add(bar);
            Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(40, 58, 84), 1f))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };
            // Initialisation waits until Load because the WebView2 environment needs the window
            // handle. Until it completes, CoreWebView2 is null and Go and the navigation buttons
            // do nothing.
            Load += async (s, e) => await InitAsync(startUrl);

            Activated += (s, e) => { if (!Locked) SetChromeVisible(true); };
            // Losing activation always hides the chrome. Regaining it shows the chrome again only
            // when unlocked, so a locked window stays a bare page.
            Deactivate += (s, e) => SetChromeVisible(false);
            view.GotFocus += (s, e) => { if (!Locked) SetChromeVisible(true); };
            Move += (s, e) => { Remember(); PlacePill(); };
            Resize += (s, e) => { Remember(); PlacePill(); ApplyZoom(); Invalidate(); };
            // Remember runs before the view is disposed, so it can still read the current Source.
            // The pill is a separate window and must be closed explicitly. onClosed is called
            // last, after cleanup.
            FormClosed += (s, e) => { Remember(); try { pill.Close(); pill.Dispose(); } catch { } try { view.Dispose(); } catch { } onClosed(); };
        }

        // 地址栏圆角外框
        bool addrFocused;
        void PaintAddrWrap(Panel w, PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // With r = 12 as the arc bounding-box size, each corner has a 6-pixel radius. The arcs
            // run clockwise from the top-left, and CloseFigure joins the straight edges between
            // them.
            var rc = new Rectangle(3, 1, w.Width - 7, w.Height - 3);
            using (var path = new GraphicsPath())
            {
                int r = 12;
                path.AddArc(rc.X, rc.Y, r, r, 180, 90);
                path.AddArc(rc.Right - r, rc.Y, r, r, 270, 90);
                path.AddArc(rc.Right - r, rc.Bottom - r, r, r, 0, 90);
                path.AddArc(rc.X, rc.Bottom - r, r, r, 90, 90);
                path.CloseFigure();
                using (var bg = new SolidBrush(Color.FromArgb(8, 13, 21))) g.FillPath(bg, path);
                using (var pen = new Pen(addrFocused ? Color.FromArgb(76, 194, 255) : Color.FromArgb(35, 51, 74), 1f))
                    g.DrawPath(pen, path);
            }
        }

        async System.Threading.Tasks.Task InitAsync(string startUrl)
        {
            // DWMWA_WINDOW_CORNER_PREFERENCE (33) set to DWMWCP_ROUND (2): Windows 11 rounds the
            // corners of the borderless window too.
            int roundCorners = 2; Native.DwmSetWindowAttribute(Handle, 33, ref roundCorners, 4);
            // The user-data folder is created before the environment uses it, so cookies and
            // logins persist between runs.
            Directory.CreateDirectory(profileDir);
            // 指定用户数据目录，使登录状态可持久保存
            var env = await CoreWebView2Environment.CreateAsync(null, profileDir, null);
            await view.EnsureCoreWebView2Async(env);
            var core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsZoomControlEnabled = false;            // 关闭浏览器自身 Ctrl+滚轮/缩放交互，由客户端自行接管
            core.Settings.IsStatusBarEnabled = false;
            // Pop-ups and target=_blank links are cancelled and opened in this same view, so the
            // page never spawns separate browser windows.
            core.NewWindowRequested += (s, ne) => { ne.Handled = true; if (!string.IsNullOrEmpty(ne.Uri)) core.Navigate(ne.Uri); };
            core.NavigationStarting += (ns, ne) => { if (!IsDisposed && !string.IsNullOrEmpty(ne.Uri)) addr.Text = ne.Uri; };
            // Every completed source change updates the address bar and persists the URL, so the
            // next launch reopens the last page.
            core.SourceChanged += (ns, ne) => { if (!IsDisposed && view.Source != null) { addr.Text = view.Source.ToString(); Remember(); } };
            // Any zoom computed before initialisation was skipped because CoreWebView2 was null.
            // It is applied here, before the first navigation.
            ApplyZoom();
            core.Navigate(startUrl);
        }

        // 网页缩放：随窗口宽度自动等比缩放，再乘以偏置
        void ApplyZoom()
        {
            if (IsDisposed) return;
            // The auto factor is the view width divided by 1024, clamped to 0.32–1.0, with widths
            // under 260 treated as 260. For example, a width of 512 gives 0.5, and then zoomBias
            // 1.2 gives 0.6, shown as "60%". Any width of 1024 or more gives 1.0.
            double auto = Math.Min(1.0, Math.Max(0.32, Math.Max(260, view.Width) / 1024.0));
            double current = Math.Max(0.28, Math.Min(1.5, auto * zoomBias));
            btnZoom.Text = string.Format("{0}%", (int)Math.Round(current * 100));   // 1.0 -> 100%
            btnZoom.Invalidate();
            // The label is updated even before initialisation; only the actual zoom factor waits
            // for the core.
            if (view.CoreWebView2 != null)
                try { view.ZoomFactor = current; } catch { }
        }

        void Go(string raw)
        {
            if (view.CoreWebView2 == null) return;
            string u = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(u)) return;
            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                u = (u.Contains(".") && !u.Contains(" ")) ? "https://" + u
                    : "https://www.bing.com/search?q=" + Uri.EscapeDataString(u);
            addr.Text = u;
            try { view.CoreWebView2.Navigate(u); } catch { }
        }

        // 标题栏/地址栏/快速栏只在窗口激活且未锁定时显示
        void SetChromeVisible(bool show)
        {
            if (IsDisposed) return;
            // Returning early when nothing changes avoids a relayout and repaint on every
            // activation event.
            if (bar.Visible == show && quickBar.Visible == show) return;
            SuspendLayout();
            bar.Visible = show;
            quickBar.Visible = show;
            // 隐藏时给一圈更细的边框（仍可拖动调整大小），显示时恢复标准边框
            Padding = show ? new Padding(Grip) : new Padding(1);
            ResumeLayout(true);
            Invalidate();
        }

        public void Lock(bool on)
        {
            // The foreground window is captured only on the transition from unlocked to locked.
            // Repeated Lock(true) calls, such as the one from the slider, therefore keep the
            // original target.
            if (on && !Locked) prevForeground = Native.GetForegroundWindow();
            Locked = on;
            btnLock.Active = on; btnLock.Invalidate();
            // The layered bit is always kept set. Only the transparent bit is toggled, which
            // switches whole-window mouse click-through on or off.
            int ex = Native.GetWindowLong(Handle, -20) | 0x80000;   // GWL_EXSTYLE / WS_EX_LAYERED
            ex = on ? (ex | 0x20)       // WS_EX_TRANSPARENT：整体鼠标穿透，不拦截游戏操作
                    : (ex & ~0x20);     // 解锁可操作
            Native.SetWindowLong(Handle, -20, ex);
            if (on && Visible)
            {
                SetChromeVisible(false);      // 标题栏/地址栏/快速栏隐藏
                PlacePill();
                pill.Show();                  // 穿透窗口保留右上角解锁入口
                // Focus goes back to the previous window unless it was this form or the pill. This
                // way locking does not leave the now click-through window as the active one.
                if (prevForeground != IntPtr.Zero && prevForeground != Handle && prevForeground != pill.Handle)
                    Native.ForceForeground(prevForeground);
            }
            else
            {
                pill.Hide();
                // Unlocking brings this window to the front, activates it and restores the chrome.
                if (Visible) { Native.ForceForeground(Handle); Activate(); SetChromeVisible(true); }
            }
        }

        void PlacePill()
        {
            if (!pill.IsDisposed)
                pill.Location = new Point(Right - pill.Width - 6, Top + 4);
        }

        void Remember()
        {
            try
            {
                // The live Source is preferred over the address text, which may hold unsubmitted
                // typing. Write failures are ignored.
                string u = view.Source != null ? view.Source.ToString() : addr.Text;
                if (u == null) u = "";
                File.WriteAllText(memory,
                    string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4:F2}\n{5}",
                    Left, Top, Width, Height, Opacity, u));
            }
            catch { }
        }

        // 无边框窗口的边缘拖动调整大小（细边框区域）
        protected override void WndProc(ref Message m)
        {
            // The base handler runs first, so its result stays for every point outside the edge
            // strip and the page keeps normal client hit-testing. Edges are handled only in the
            // Normal window state.
            base.WndProc(ref m);
            if (m.Msg != 0x0084 || WindowState != FormWindowState.Normal) return; // WM_NCHITTEST
            // The low and high 16 bits are cast to short so that screen coordinates left of or
            // above the primary monitor stay negative.
            var pt = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
            int cap = Math.Max(12, Grip + 7);           // 逻辑边框厚度（不少于细边框 Grip）
            bool l = pt.X < Grip, r = pt.X >= Width - Grip, t = pt.Y < Grip, b = pt.Y >= Height - Grip;
            if (!(l || r || t || b)) return;            // 内部 WebView2 区域 -> 默认客户端命中
            bool xl = pt.X < cap, xr = pt.X >= Width - cap, yt = pt.Y < cap, yb = pt.Y >= Height - cap;
            // Within the Grip strip, points less than 12 pixels from a corner become corner codes;
            // otherwise the nearest edge code is used. For example, a point at (3, 8) is both left
            // and within 12 of the top, so it yields 13, HTTOPLEFT. The edge codes are 10–12 for
            // left, right and top, and 15 for bottom.
            int hit = (yt && xl) ? 13 : (yt && xr) ? 14 : (yb && xl) ? 16 : (yb && xr) ? 17
                    : l ? 10 : r ? 11 : t ? 12 : 15;
            m.Result = (IntPtr)hit;
        }
    }
}
