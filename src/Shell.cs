using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObdeLio
{
    /// <summary>
    /// A window that shows one page of the Starboard web app; the page's web messages arrive as
    /// text commands.
    /// </summary>
    class Shell : Form
    {
        readonly WebView2 view = new WebView2();

        public Shell(CoreWebView2Environment environment, string address, string title)
        {
            Text = title;
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            // The core can only be made once the window has a handle, so setup waits for Load.
            Load += async (s, e) =>
            {
                await view.EnsureCoreWebView2Async(environment);
                view.CoreWebView2.WebMessageReceived += (ws, we) => Command(we.TryGetWebMessageAsString());
                view.CoreWebView2.Navigate(address);
            };
        }

        /// <summary>
        /// Text that no window knows ends here and is ignored.
        /// </summary>
        protected virtual void Command(string text) { }

        // Before the core exists there is no page to tell.
        protected void Post(string text)
        {
            if (view.CoreWebView2 != null) view.CoreWebView2.PostWebMessageAsString(text);
        }
    }
}
