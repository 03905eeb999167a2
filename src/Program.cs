/*
 * Entry point of a single-instance host. It parses --url, --data and --title pairs and lets only
 * the first process past a named mutex. A later launch signals a named event, brings the running
 * window forward and returns. The first process creates one WebView2 environment under the data
 * folder and shares it with the main window and a lazily built overlay. It also wires a toggle for
 * the MfdBrowser window, and a background thread turns each wake signal into ShowMain on the UI
 * thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ObdeLio
{
    static class Program
    {
        /// <summary>
        /// Set before the message loop starts; read by ShowMain and by the waiter thread.
        /// </summary>
        static Main main;

        public static void ShowMain()
        {
            // A minimized window is restored first; Show then covers a window hidden to the tray,
            // and Activate brings it forward.
            if (main.WindowState == FormWindowState.Minimized) main.WindowState = FormWindowState.Normal;
            main.Show();
            main.Activate();
        }

        [STAThread]
        static void Main(string[] args)
        {
            string url = "http://127.0.0.1:8765/";
            string data = Path.Combine(Path.GetTempPath(), "Starboard");
            string title = "星舷 Starboard";

            // Arguments are read as pairs, so "--title Demo" sets the title. An unknown flag skips
            // its value, and a trailing unpaired argument is ignored.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--url") url = args[i + 1];
                else if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--title") title = args[i + 1];
            }

            bool primary;
            // primary is true only when this call created and now owns the mutex; the using keeps
            // it held until the message loop ends.
            using (new Mutex(true, "Starboard.Host", out primary))
            {
                // One host only: if already running, wake and raise the
                // existing window instead of opening a second one.
                EventWaitHandle wake = new EventWaitHandle(false, EventResetMode.AutoReset, "Starboard.Host.Wake");
                try
                {
                    if (!primary)
                    {
                        // Wakes the running instance's waiter thread, then restores and
                        // foregrounds every other process with this name that has a main window.
                        wake.Set();
                        foreach (Process p in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
                        {
                            if (p.Id != Process.GetCurrentProcess().Id && p.MainWindowHandle != IntPtr.Zero)
                            {
                                Native.ShowWindow(p.MainWindowHandle, Native.SW_RESTORE);
                                Native.SetForegroundWindow(p.MainWindowHandle);
                            }
                        }
                        return;
                    }

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Directory.CreateDirectory(data);

                    CoreWebView2Environment environment;
                    try
                    {
                        // Blocks this STA thread until creation finishes; the WebView2 user data
                        // lives in data/webview.
                        environment = CoreWebView2Environment.CreateAsync(null,
                            Path.Combine(data, "webview")).GetAwaiter().GetResult();
                    }
                    catch (Exception)
                    {
                        // Exit 3 = runtime missing.
                        Environment.Exit(3);
                        return;
                    }

                    Overlay overlay = null;
                    MfdBrowser mfd = null;
                    Action toggleBrowser = () =>
                    {
                        // A second toggle closes the open window. The delegate handed to
                        // MfdBrowser sets mfd back to null when it is invoked, so the next toggle
                        // opens a fresh window.
                        if (mfd != null && !mfd.IsDisposed) { mfd.Close(); mfd = null; return; }
                        mfd = new MfdBrowser(Path.Combine(data, "entertainment"),
                            Path.Combine(data, "entertainment_win.txt"),
                            delegate { mfd = null; });
                        mfd.Show();
                    };

                    // The overlay loads the same page with overlay=1 appended.
                    string join = url.Contains("?") ? "&" : "?";
                    main = new Main(environment, url, title,
                        delegate
                        {
                            return overlay ?? (overlay = new Overlay(environment, url + join + "overlay=1",
                                title, Path.Combine(data, "overlay.txt"), toggleBrowser));
                        },
                        toggleBrowser);

                    Thread waiter = new Thread(() =>
                    {
                        while (wake.WaitOne())
                        {
                            // The loop ends only once main is disposed. As a background thread,
                            // the waiter never keeps the process alive.
                            if (main == null || main.IsDisposed) break;
                            // BeginInvoke also throws before Application.Run has made the handle; the
                            // window is shown then anyway, so only a disposed main ends the waiter.
                            try { main.BeginInvoke(new Action(ShowMain)); }
                            catch (Exception) { if (main.IsDisposed) break; }
                        }
                    });
                    waiter.IsBackground = true;
                    waiter.Start();

                    Application.Run(main);
                }
                finally
                {
                    // Runs on both the early return and the normal end of the message loop.
                    wake.Dispose();
                }
            }
        }
    }
}
