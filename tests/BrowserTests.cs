/*
 * Opens the entertainment browser the way the main page does, by sending "browser" as a web
 * message through Host.Say. Each test then drives the window through its own buttons and text box.
 * Private fields are read by reflection. Every test starts its own Host with a fresh data folder,
 * so the memory file starts absent unless a test writes it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ObdeLio.Tests
{
    /// <summary>
    /// 舰载娱乐系统, opened as the main page opens it and used through its own controls.
    /// </summary>
    public class BrowserTests
    {
        /// <summary>
        /// Navigation completes later on the UI thread, so the window is returned only after its
        /// view reports a Source.
        /// </summary>
        static MfdBrowser Open(Host host)
        {
            host.Say(host.Main, "browser");
            host.Until(() => host.Open<MfdBrowser>() != null && Host.View(host.Open<MfdBrowser>()).Source != null);
            return host.Open<MfdBrowser>();
        }

        static T Field<T>(MfdBrowser mfd, string name)
        {
            // A wrong field name makes GetField return null, so the GetValue call throws a
            // NullReferenceException.
            return (T)typeof(MfdBrowser).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mfd);
        }

        [Fact]
        public void RemembersBoundsOpacityAndPageAndSurvivesABadMemoryFile()
        {
            using (var host = new Host())
            {
                string memory = Path.Combine(host.Data, "entertainment_win.txt");
                Rectangle wa = host.On(() => Screen.PrimaryScreen.WorkingArea);
                // These are the default bounds expected when no usable memory exists: 80 px in
                // from the left and 440 px above the bottom of the primary working area, 520×380.
                var place = new Rectangle(wa.Left + 80, wa.Bottom - 440, 520, 380);
                var moved = new Rectangle(200, 150, 600, 400);
                MfdBrowser mfd = null;
                // Each opening checks the bounds exactly, the opacity to two decimals and the
                // address of the page shown.
                Action<Rectangle, double, string> opens = (bounds, opacity, url) =>
                {
                    mfd = Open(host);
                    Assert.Equal(bounds, host.On(() => mfd.Bounds));
                    Assert.Equal(opacity, host.On(() => mfd.Opacity), 2);
                    Assert.Equal(new Uri(url), host.On(() => Host.View(mfd).Source));
                };
                opens(place, 0.92, "https://www.bilibili.com");
                host.On(() => { mfd.Bounds = moved; mfd.Opacity = 0.6; });
                host.Type(Field<TextBox>(mfd, "addr"), "example.com");
                host.Until(() => Host.View(mfd).Source.Host == "example.com");
                host.Click(mfd, "×");
                Assert.Null(host.Open<MfdBrowser>());
                // Once "×" has closed the window, the memory file holds two lines: the bounds with
                // the opacity to two decimals, then the current address.
                Assert.Equal(new[] { "200,150,600,400,0.60", "https://example.com/" }, File.ReadAllLines(memory));

                opens(moved, 0.6, "https://example.com/");
                host.Click(mfd, "×");
                // Bounds on no screen are dropped and the opacity is clamped.
                File.WriteAllText(memory, "-9000,-9000,600,400,5\nhttps://example.org/");
                // The address line is still honoured even though the bounds line is dropped.
                opens(place, 1.0, "https://example.org/");
                host.Click(mfd, "×");
                // When neither line parses, all three values fall back to their defaults.
                File.WriteAllText(memory, "broken\nnot an address");
                opens(place, 0.92, "https://www.bilibili.com");
            }
        }

        [Fact]
        public void AddressBarSitePillsAndHistoryNavigate()
        {
            using (var host = new Host())
            {
                MfdBrowser mfd = Open(host);
                TextBox addr = Field<TextBox>(mfd, "addr");
                WebView2 view = Host.View(mfd);
                Action<string, string> go = (typed, expected) =>
                {
                    host.Type(addr, typed);
                    host.Until(() => view.Source.AbsoluteUri == expected);
                };
                // A bare host name gains the https scheme and a trailing slash.
                go("example.com", "https://example.com/");
                // Text with a space becomes a search, with the text percent-encoded as UTF-8 in
                // the query.
                go("星舷 攻略", "https://www.bing.com/search?q=%E6%98%9F%E8%88%B7%20%E6%94%BB%E7%95%A5");
                // A full address keeps its own scheme and port.
                go("http://127.0.0.1:8765/x", "http://127.0.0.1:8765/x");
                // A whitespace-only line is typed before the site pill is clicked; the Back step
                // below shows it added no history entry of its own.
                host.Type(addr, "   ");
                host.Click(mfd, "YouTube");
                host.Until(() => view.Source.Host == "www.youtube.com");

                // History is now example.com, the search, the local page and the pill's site, so
                // one Back lands on the local page.
                host.Click(mfd, "←");
                host.Until(() => view.Source.AbsoluteUri == "http://127.0.0.1:8765/x");
                host.Click(mfd, "→");
                host.Until(() => view.Source.Host == "www.youtube.com");
                // After Forward returns to the last entry, there is nothing further ahead.
                Assert.False(host.On(() => view.CoreWebView2.CanGoForward));
            }
        }

        [Fact]
        public void ZoomFollowsTheWidthAndTheOpacitySliderIsRemembered()
        {
            using (var host = new Host())
            {
                MfdBrowser mfd = Open(host);
                WebView2 view = Host.View(mfd);
                Func<string> label = () => host.On(() => Field<PillButton>(mfd, "btnZoom").Text);
                // At 1400 px wide, the zoom label reads 100% and the factor is exactly 1.
                host.On(() => mfd.Width = 1400);
                Assert.Equal("100%", label());
                Assert.Equal(1.0, host.On(() => view.ZoomFactor), 2);

                host.On(() => mfd.Width = 600);
                // At 600 px, the automatic factor is the view width over 1024. For a 590 px view
                // that is about 0.576, so percent(1.0) is "58%".
                double auto = host.On(() => view.Width / 1024.0);
                Func<double, string> percent = bias => (int)Math.Round(auto * bias * 100) + "%";
                Assert.Equal(percent(1.0), label());
                // Eight "+" clicks from a bias of 1.0 end at 1.6, not 1.8, so the bias stops
                // there; one "−" then gives 1.5, a step of 0.1.
                for (int i = 0; i < 8; i++) host.Click(mfd, "+");
                Assert.Equal(percent(1.6), label());
                host.Click(mfd, "−");
                Assert.Equal(percent(1.5), label());
                Assert.Equal(auto * 1.5, host.On(() => view.ZoomFactor), 3);
                // Clicking the zoom label itself returns the bias to 1.0.
                host.Click(mfd, label());
                Assert.Equal(percent(1.0), label());

                // A slider value of 50 becomes an opacity of 0.5, and the first memory line ends
                // in that opacity.
                host.On(() => Host.Find<SlimSlider>(mfd, s => true).Value = 50);
                Assert.Equal(0.5, host.On(() => mfd.Opacity), 2);
                Assert.EndsWith(",0.50", File.ReadAllLines(Path.Combine(host.Data, "entertainment_win.txt"))[0]);
            }
        }

        [Fact]
        public void LockPassesClicksThroughUntilThePillUnlocks()
        {
            using (var host = new Host())
            {
                MfdBrowser mfd = Open(host);
                Panel bar = Field<Panel>(mfd, "bar"), quickBar = Field<Panel>(mfd, "quickBar");
                UnlockPill pill = Field<UnlockPill>(mfd, "pill");

                host.Click(mfd, "锁");
                // 0x80020 is WS_EX_LAYERED with WS_EX_TRANSPARENT; both bits must be set while the
                // window is locked.
                Assert.Equal(0x80020, host.On(() => Native.GetWindowLong(mfd.Handle, -20)) & 0x80020);
                Assert.False(host.On(() => bar.Visible || quickBar.Visible));
                Assert.True(host.On(() => pill.Visible));
                // The unlock pill sits 6 px in from the browser's right edge and 4 px below its
                // top.
                Assert.Equal(host.On(() => new Point(mfd.Right - pill.Width - 6, mfd.Top + 4)), host.On(() => pill.Location));

                host.Click(pill, "解锁");
                // Unlocking clears the transparent bit and restores both bars.
                Assert.Equal(0, host.On(() => Native.GetWindowLong(mfd.Handle, -20)) & 0x20);
                Assert.True(host.On(() => bar.Visible && quickBar.Visible));
                Assert.False(host.On(() => pill.Visible));
            }
        }
    }
}
