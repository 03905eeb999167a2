/*
 * Builds the main host window on top of Shell and adds a notification-area icon whose menu and
 * clicks lead to Program.ShowMain, the lazily built overlay and the browser toggle. The icon image
 * follows the taskbar theme. RefreshTrayIcon reads the registry flag at startup and runs again on
 * the form's thread after every user-preference change. Command handles a few text commands itself
 * and passes the rest to the base class. When the form closes, the preference handler is detached
 * and the tray icon and its image are disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace ObdeLio
{
    class Main : Shell
    {
        /// <summary>
        /// Called each time the overlay is needed; the delegate Program passes in creates the
        /// overlay on its first call and returns that same one afterwards.
        /// </summary>
        readonly Func<Overlay> overlay;
        readonly Action toggleBrowser;
        readonly NotifyIcon tray;
        /// <summary>
        /// Kept in a field so the same delegate can be removed from the static SystemEvents event
        /// when the form closes.
        /// </summary>
        readonly UserPreferenceChangedEventHandler onPrefChanged;

        // Locate a shipped asset relative to the exe, from either install
        // layout.
        static string FindAsset(string name)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Both candidates climb one or two levels out of the exe folder into
            // schere/web/assets. The first that exists wins, and null means neither does, which
            // callers treat as no icon.
            string[] candidates =
            {
                System.IO.Path.Combine(baseDir, "..", "schere", "web", "assets", name),
                System.IO.Path.Combine(baseDir, "..", "..", "schere", "web", "assets", name),
            };
            foreach (string c in candidates)
                if (System.IO.File.Exists(c)) return c;
            return null;
        }

        // The tray lives in the Windows taskbar, which is light in light mode
        // and dark in dark mode. Pick the matching monochrome glyph so it
        // stays legible either way.
        static bool TaskbarIsLight()
        {
            try
            {
                object v = Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "SystemUsesLightTheme", 0);
                // A missing key or value yields the default 0, so only a stored integer 1 counts
                // as light; any read error also falls back to the dark-taskbar glyph.
                return (v is int) && ((int)v == 1);
            }
            catch (Exception) { return false; }
        }

        void RefreshTrayIcon()
        {
            try
            {
                string file = FindAsset(TaskbarIsLight() ? "tray-on-light.ico" : "tray-on-dark.ico")
                           ?? FindAsset("app.ico");
                // The new Icon is assigned before the old one is disposed, so the tray never holds
                // a disposed image.
                if (file != null) { var old = tray.Icon; tray.Icon = new Icon(file); if (old != null) old.Dispose(); }
            }
            catch (Exception) { }
        }

        public Main(CoreWebView2Environment environment, string address, string title,
            Func<Overlay> overlay, Action toggleBrowser)
            : base(environment, address, title)
        {
            this.overlay = overlay;
            this.toggleBrowser = toggleBrowser;
            StartPosition = FormStartPosition.CenterScreen;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Open at a fixed size within the working area rather than filling
            // the whole screen.
            Size = new Size(Math.Min(1400, wa.Width - 80), Math.Min(920, wa.Height - 60));

            try
            {
                string ico = FindAsset("app.ico");
                if (ico != null) Icon = new Icon(ico);
            }
            catch (Exception) { }

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("显示主窗口", null, (s, e) => Program.ShowMain());
            menu.Items.Add("显示 / 隐藏悬浮窗", null, (s, e) =>
            {
                Overlay o = overlay();
                // Showing runs CaptureForeground before Show, then Tell; hiding only hides.
                if (o.Visible) o.Hide(); else { o.CaptureForeground(); o.Show(); o.Tell(); }
            });
            menu.Items.Add("锁定 / 解锁悬浮窗穿透", null, (s, e) =>
            {
                Overlay o = overlay();
                // The lock flips only while the overlay is visible. Clicking this item still calls
                // overlay(), which may create a hidden overlay and then do nothing.
                if (o.Visible) o.Lock(!o.Locked);
            });
            menu.Items.Add("打开 / 关闭舰载娱乐系统", null, (s, e) => toggleBrowser());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, (s, e) =>
            {
                // Hiding before disposing takes the icon out of the notification area. Close then
                // raises FormClosed, whose handler repeats this cleanup inside a try.
                tray.Visible = false;
                tray.Dispose();
                Close();
            });

            // The menu lambdas read the tray field only when clicked, and by then this assignment
            // has run.
            tray = new NotifyIcon
            {
                Text = title,
                ContextMenuStrip = menu,
                Visible = true,
            };
            RefreshTrayIcon();
            // A left single click and a double click both raise the main window; a right click is
            // left to the context menu.
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Program.ShowMain(); };
            tray.DoubleClick += (s, e) => Program.ShowMain();

            // The taskbar switching light for dark is the theme changing.
            onPrefChanged = (s, e) =>
            {
                if (!IsDisposed)
                {
                    // The refresh is posted to the form's thread rather than run where
                    // SystemEvents raises it. A failing BeginInvoke is swallowed.
                    try { BeginInvoke(new Action(RefreshTrayIcon)); }
                    catch (Exception) { }
                }
            };
            SystemEvents.UserPreferenceChanged += onPrefChanged;
            FormClosed += (s, e) =>
            {
                SystemEvents.UserPreferenceChanged -= onPrefChanged;
                // The icon image is read before the tray is disposed and released afterwards.
                try { var old = tray.Icon; tray.Visible = false; tray.Dispose(); if (old != null) old.Dispose(); }
                catch (Exception) { }
            };
        }

        protected override void Command(string text)
        {
            // tray:on and tray:off only change icon visibility. hide-to-tray shows the icon before
            // hiding, so the hidden window stays reachable from the tray. Any other text goes to
            // the base class.
            switch (text)
            {
                case "overlay":       { Overlay o = overlay(); o.Show(); o.Tell(); break; }
                case "browser":       toggleBrowser(); break;
                case "tray:on":       tray.Visible = true; break;
                case "tray:off":      tray.Visible = false; break;
                case "hide-to-tray":  tray.Visible = true; Hide(); break;
                default:              base.Command(text); break;
            }
        }
    }
}
