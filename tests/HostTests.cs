/*
 * Starts the program through Host with chosen arguments and checks its title, address and data
 * folder, its exit code when the web view cannot start, and the named wake event. It also checks
 * the page commands, the tray menu, the tray glyph against the taskbar theme, and the overlay's
 * lock and remembered bounds. Host.Say runs the web message handler inside a UI-thread Invoke, so
 * a command's effect can be asserted right away; opening windows or loading pages still needs
 * Until. One test instead runs Starboard.exe as a separate process under mono, because it checks
 * the exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ObdeLio.Tests
{
    public class HostTests
    {
        /// <summary>
        /// A fixed handle value made the foreground window before the overlay shows; locking is
        /// expected to hand the foreground back to it.
        /// </summary>
        static readonly IntPtr game = (IntPtr)0x600D;

        [Fact]
        public void StartShowsThePageInATitledWindowAndMakesTheDataFolder()
        {
            // A trailing name without its value is ignored.
            using (var host = new Host("http://127.0.0.1:8765/bridge", null, "--title", "舰桥", "--title"))
            {
                Assert.Equal("舰桥", host.On(() => host.Main.Text));
                Assert.Equal(new Uri("http://127.0.0.1:8765/bridge"), host.On(() => Host.View(host.Main).Source));
                // Starting creates a "webview" subfolder in the data folder.
                Assert.True(Directory.Exists(Path.Combine(host.Data, "webview")));
            }
        }

        [Fact]
        public void ExitsWithThreeWhenTheWebViewCannotStart()
        {
            string data = Host.NewFolder();
            Directory.CreateDirectory(data);
            // A file with that name occupies the path, so a folder named "webview" cannot be made
            // there.
            File.WriteAllText(Path.Combine(data, "webview"), "a file where the folder goes");
            // The path and the data folder are each quoted so that spaces survive as single
            // arguments.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Starboard.exe") + "\" --data \"" + data + "\"")
            { UseShellExecute = false };
            using (var p = Process.Start(start))
            {
                // The process gets up to 60 seconds to exit, and it must exit with code 3.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(3, p.ExitCode);
            }
        }

        [Fact]
        public void AWakeWhileTheHostStartsLeavesLaterWakesRaisingTheWindow()
        {
            // The event is auto-reset and shared by name, so each Set releases at most one waiter
            // anywhere that has opened it.
            using (var wake = new EventWaitHandle(false, EventResetMode.AutoReset, "Starboard.Host.Wake"))
            {
                // Waiters left by earlier runs in this process each take a wake and end.
                do wake.Set(); while (!wake.WaitOne(100));
                wake.Set();     // a second start, before the window exists
                using (var host = new Host())
                {
                    // The window is hidden first, so the later Set can be seen raising it.
                    host.Say(host.Main, "hide-to-tray");
                    wake.Set();
                    host.Until(() => host.Main.Visible);
                }
            }
        }

        [Fact]
        public void PageCommandsDriveTheOverlayTheBrowserAndTheTray()
        {
            using (var host = new Host())
            {
                host.Say(host.Main, "overlay");
                // The overlay must be both open and visible before it is used.
                host.Until(() => host.Open<Overlay>() != null && host.Open<Overlay>().Visible);
                Overlay overlay = host.Open<Overlay>();
                // The overlay page is the main address with overlay=1 added to its query.
                host.Until(() => host.Page(overlay).StartsWith("http://127.0.0.1:8765/?overlay=1"));

                host.Say(host.Main, "browser");
                host.Until(() => host.Open<MfdBrowser>() != null);
                // A second "browser" closes the window the first one opened.
                host.Say(host.Main, "browser");
                host.Until(() => host.Open<MfdBrowser>() == null);

                host.Say(host.Main, "tray:off");
                // The effect of tray:off is visible as soon as Say returns, with no wait needed.
                Assert.False(host.On(() => host.Tray.Visible));
                host.Say(host.Main, "tray:on");
                Assert.True(host.On(() => host.Tray.Visible));

                // An unknown command changes nothing: every window and the tray keep their state.
                host.Say(host.Main, "no such command");
                Assert.True(host.On(() => host.Main.Visible && overlay.Visible && host.Tray.Visible));
                Assert.Null(host.Open<MfdBrowser>());

                host.Say(host.Main, "tray:off");
                // Hiding to tray shows the tray icon even after tray:off, so the window can still
                // be brought back.
                host.Say(host.Main, "hide-to-tray");
                Assert.False(host.On(() => host.Main.Visible));
                Assert.True(host.On(() => host.Tray.Visible));
            }
        }

        [Fact]
        public void TrayMenuShowsTheWindowsAndLocksTheOverlayOnlyWhileItIsVisible()
        {
            using (var host = new Host())
            {
                host.Say(host.Main, "hide-to-tray");
                host.Menu("显示主窗口");
                Assert.True(host.On(() => host.Main.Visible));

                // This one menu item shows the overlay when hidden and hides it when shown.
                host.Menu("显示 / 隐藏悬浮窗");
                Overlay overlay = host.Open<Overlay>();
                Assert.True(host.On(() => overlay.Visible));
                host.Menu("锁定 / 解锁悬浮窗穿透");
                Assert.True(host.On(() => overlay.Locked));
                host.Menu("锁定 / 解锁悬浮窗穿透");
                Assert.False(host.On(() => overlay.Locked));
                host.Menu("显示 / 隐藏悬浮窗");
                Assert.False(host.On(() => overlay.Visible));
                // While the overlay is hidden, the lock item leaves it unlocked.
                host.Menu("锁定 / 解锁悬浮窗穿透");
                Assert.False(host.On(() => overlay.Locked));

                host.Menu("打开 / 关闭舰载娱乐系统");
                host.Until(() => host.Open<MfdBrowser>() != null);
                host.Menu("打开 / 关闭舰载娱乐系统");
                host.Until(() => host.Open<MfdBrowser>() == null);

                // Exiting ends the program thread, so Dispose finds it no longer alive.
                host.Menu("退出");
                Assert.True(host.Ended);
            }
        }

        [Fact]
        public void TrayGlyphFollowsTheTaskbarTheme()
        {
            const string key = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
            // The value is written before Host starts, so the light theme is the one read at
            // start.
            Registry.SetValue(key, "SystemUsesLightTheme", 1, RegistryValueKind.DWord);
            using (var host = new Host())
            {
                // The glyph for a light taskbar is dark, and the other light.
                Func<float> glyph = () => host.On(() => host.Tray.Icon.ToBitmap().GetPixel(8, 8).GetBrightness());
                // The brightness of the pixel at (8, 8) stands for the glyph's colour.
                Assert.True(glyph() < 0.5);

                Registry.SetValue(key, "SystemUsesLightTheme", 0, RegistryValueKind.DWord);
                // The private handler is called directly with the General category instead of
                // waiting for a system broadcast.
                var changed = (UserPreferenceChangedEventHandler)typeof(Main).GetField("onPrefChanged",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(host.Main);
                changed(null, new UserPreferenceChangedEventArgs(UserPreferenceCategory.General));
                host.Until(() => glyph() > 0.5);
            }
        }

        [Fact]
        public void OverlayLocksClickThroughOpensTheBrowserAndKeepsItsPlace()
        {
            var place = new Rectangle(130, 140, 420, 260);
            string data;
            using (var host = new Host("http://127.0.0.1:8765/?lang=zh"))
            {
                data = host.Data;
                // The game handle becomes the foreground window before the overlay is shown, so it
                // is the window that locking must hand back.
                Native.SetForegroundWindow(game);
                host.Menu("显示 / 隐藏悬浮窗");
                Overlay overlay = host.Open<Overlay>();
                // An existing query is kept, and overlay=1 is appended after "&".
                host.Until(() => host.Page(overlay).StartsWith("http://127.0.0.1:8765/?lang=zh&overlay=1"));
                // Showing the overlay posts "unlocked" to its page.
                Assert.EndsWith("→ unlocked", host.Page(overlay));
                Native.SetForegroundWindow(host.On(() => overlay.Handle));     // shown, it was activated

                host.Menu("锁定 / 解锁悬浮窗穿透");
                // Locking sets both WS_EX_LAYERED and WS_EX_TRANSPARENT.
                Assert.Equal(0x80020, host.On(() => Native.GetWindowLong(overlay.Handle, -20)) & 0x80020);
                // ForceForeground has handed the foreground back to the recorded game handle.
                Assert.Equal(game, Native.GetForegroundWindow());
                Assert.EndsWith("→ locked", host.Page(overlay));

                // "browser" from the overlay's page reaches Overlay.Command, which toggles the
                // browser.
                host.Say(overlay, "browser");
                host.Until(() => host.Open<MfdBrowser>() != null);
                host.Say(overlay, "browser");
                host.Until(() => host.Open<MfdBrowser>() == null);

                // Closed by hand, the one overlay only hides and shows again.
                host.On(() => overlay.Close());
                host.Menu("显示 / 隐藏悬浮窗");
                Assert.True(host.On(() => overlay.Visible));

                // Setting Bounds raises Move and Resize, whose handlers write the memory file.
                host.On(() => overlay.Bounds = place);
                // The file holds left, top, width and height, comma-separated.
                Assert.Equal("130,140,420,260", File.ReadAllText(Path.Combine(data, "overlay.txt")));
            }
            // A second start with the same data folder reads the overlay memory file, and bounds
            // that lie on a screen are kept.
            using (var host = new Host(data: data))
            {
                host.Say(host.Main, "overlay");
                host.Until(() => host.Open<Overlay>() != null);
                Assert.Equal(place, host.On(() => host.Open<Overlay>().Bounds));
            }
        }
    }
}
