// Stand-in of the WebView2 runtime (Microsoft Edge) for machines that lack it, such as Linux
// under Mono. It keeps the names and signatures of the Microsoft.Web.WebView2 package for the
// members that src/ calls, and renders no page: the view paints the current address, scaled by
// ZoomFactor, and the messages posted to the page. The one-line text box under it stands for the
// page's script: a line typed there and Enter arrives as WebMessageReceived, as the page's
// chrome.webview.postMessage would.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        // As the runtime does, the user data folder is made here, and a folder that cannot be
        // made fails the returned task. Nothing is left to wait for, so the task is complete on
        // return.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            try
            {
                Directory.CreateDirectory(userDataFolder);
                return Task.FromResult(new CoreWebView2Environment());
            }
            catch (Exception e)
            {
                return Task.FromException<CoreWebView2Environment>(e);
            }
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string TryGetWebMessageAsString() { return Message; }
    }

    public class CoreWebView2
    {
        readonly List<string> history = new List<string>();
        int current = -1;
        readonly Control ui;
        internal readonly List<string> Posted = new List<string>();
        internal event Action Changed;

        internal CoreWebView2(Control ui) { this.ui = ui; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get { return current < 0 ? "about:blank" : history[current]; } }
        public bool CanGoBack { get { return current > 0; } }
        public bool CanGoForward { get { return current < history.Count - 1; } }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        // No page runs here, so no page ever asks for a pop-up.
#pragma warning disable 67
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 67
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // Like the runtime, navigation events arrive on the UI thread after the call returns.
        public void Navigate(string uri)
        {
            string u = new Uri(uri).AbsoluteUri;
            Later(u, () =>
            {
                history.RemoveRange(current + 1, history.Count - current - 1);
                history.Add(u);
                current++;
            });
        }

        public void GoBack() { if (CanGoBack) Later(history[current - 1], () => current--); }
        public void GoForward() { if (CanGoForward) Later(history[current + 1], () => current++); }
        public void Reload() { Later(Source, () => { }); }

        void Later(string uri, Action move) { ui.BeginInvoke(new Action(() => Visit(uri, move))); }

        void Visit(string uri, Action move)
        {
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs { Uri = uri });
            string before = Source;
            move();
            if (Source != before) SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            Changed?.Invoke();
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Posted.Add(webMessageAsString);
            Changed?.Invoke();
        }

        internal void Receive(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Message = message });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        readonly Label page = new Label { Dock = DockStyle.Fill, UseMnemonic = false, BackColor = Color.White, ForeColor = Color.FromArgb(120, 132, 148) };
        readonly TextBox script = new TextBox { Dock = DockStyle.Bottom };
        double zoom = 1.0;

        public WebView2()
        {
            Controls.Add(page);
            Controls.Add(script);
            script.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Return || CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                string line = script.Text;
                script.Clear();
                CoreWebView2.Receive(line);
            };
            Render();
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source { get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); } }

        public double ZoomFactor
        {
            get { return zoom; }
            set { zoom = value; Render(); }
        }

        public Color DefaultBackgroundColor
        {
            get { return page.BackColor; }
            set { page.BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                CoreWebView2.Changed += Render;
            }
            return Task.CompletedTask;
        }

        void Render()
        {
            page.Font = new Font(FontFamily.GenericSansSerif, (float)(9 * zoom));
            page.Text = (Source == null ? "" : Source.ToString())
                + (CoreWebView2 == null ? "" : string.Concat(CoreWebView2.Posted.ConvertAll(m => "\n→ " + m)));
        }
    }
}
