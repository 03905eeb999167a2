using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The program keeps one UI thread and one set of data files at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdeLio.Tests
{
    /// <summary>
    /// Starts the program as a user does, Program.Main on an STA thread, and reaches the windows
    /// that it opens on that thread.
    /// </summary>
    sealed class Host : IDisposable
    {
        public readonly string Data;
        public readonly Main Main;
        readonly Thread thread;
        readonly Form[] earlier = Application.OpenForms.Cast<Form>().ToArray();   // left by earlier runs

        public static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "starboard-test-" + Guid.NewGuid().ToString("N"));
        }

        public Host(string url = "http://127.0.0.1:8765/", string data = null, params string[] more)
        {
            Data = data ?? NewFolder();
            string[] args = new[] { "--url", url, "--data", Data }.Concat(more).ToArray();
            thread = new Thread(() => typeof(Main).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            for (int i = 0; i < 400 && Main == null; i++, Thread.Sleep(50))
                Main = Application.OpenForms.OfType<Main>().FirstOrDefault(f => f.IsHandleCreated && !earlier.Contains(f));
            Assert.NotNull(Main);
            Until(() => View(Main).Source != null);
        }

        public T On<T>(Func<T> f) { return (T)Main.Invoke(f); }
        public void On(Action a) { Main.Invoke(a); }

        /// <summary>Waits, running the check on the UI thread, until it holds.</summary>
        public void Until(Func<bool> done)
        {
            for (int i = 0; i < 200; i++, Thread.Sleep(25))
                if (On(done)) return;
            Assert.True(On(done), "timed out");
        }

        public bool Ended { get { return thread.Join(10000); } }

        public T Open<T>() where T : Form
        {
            return On(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => !f.IsDisposed && !earlier.Contains(f)));
        }

        public NotifyIcon Tray
        {
            get { return (NotifyIcon)typeof(Main).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Main); }
        }

        public void Menu(string text)
        {
            On(() => Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick());
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t && match(t)) return t;
                T inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        public static WebView2 View(Control form) { return Find<WebView2>(form, v => true); }

        public void Click(Control root, string text)
        {
            On(() => Find<Button>(root, b => b.Text == text).PerformClick());
        }

        /// <summary>A line and Enter typed into a text box, as the user or the page types it.</summary>
        public void Type(TextBox box, string text)
        {
            On(() =>
            {
                box.Text = text;
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });
            });
        }

        /// <summary>A web message from the page of that window, through the stand-in's page line.</summary>
        public void Say(Control form, string message)
        {
            Type(On(() => Find<TextBox>(View(form), b => true)), message);
        }

        /// <summary>What the stand-in shows of the page: its address, then the messages posted to it.</summary>
        public string Page(Control form)
        {
            return On(() => Find<Label>(View(form), l => true).Text);
        }

        public void Dispose()
        {
            if (thread.IsAlive) Menu("退出");
            Assert.True(Ended);
        }
    }
}
