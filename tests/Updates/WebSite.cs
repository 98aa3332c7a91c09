/*
 * Gives each test a fresh temporary data directory and points the process-wide default web proxy
 * at a local port, so web requests for non-local addresses are sent there. Start launches a
 * python3 script that serves that directory on the port. Dispose stops StandIns, restores the old
 * proxy and deletes the directory. RunUi drives UI code on one background STA thread with a
 * message loop, which Ui creates once and every test shares. A WinForms timer polls the open forms
 * to record and answer message boxes and to press the installer's Install button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Renmeza.Torridon.ModuleSelector;

namespace Renmeza.Torridon.Tests
{
    /// <summary>
    /// The web stand-in serving its own data directory, set as the proxy of web requests
    /// </summary>
    internal sealed class WebSite : IDisposable
    {
        internal readonly StandIns StandIns = new StandIns();
        /// <summary>
        /// The GUID makes each instance's directory name unique, so sites never share or overwrite
        /// each other's files.
        /// </summary>
        internal readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "web" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured when the site is created so that Dispose can put the previous proxy back.
        /// </summary>
        private readonly IWebProxy mOldProxy = WebRequest.DefaultWebProxy;
        private readonly int mPort;

        internal WebSite(int Port)
        {
            mPort = Port;
            Directory.CreateDirectory(DataDirectory);
            // The second argument bypasses the proxy for local addresses, so only requests to
            // other hosts go to the site.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Port, true);
        }

        internal void Start()
        {
            // The script path is relative to the test's working directory. The port and data
            // directory are passed to it as arguments.
            StandIns.Start("python3", "stubs/web_standin.py " + mPort + " " + DataDirectory, mPort);
        }

        internal void Write(string FilePath, string Text)
        {
            string Target = Path.Combine(DataDirectory, FilePath);
            // Creates any missing folders in the path first, such as products or
            // software_update/terminal.
            Directory.CreateDirectory(Path.GetDirectoryName(Target));
            File.WriteAllText(Target, Text);
        }

        public void Dispose()
        {
            // Stops the server before the directory it serves is deleted.
            StandIns.Dispose();
            WebRequest.DefaultWebProxy = mOldProxy;
            Directory.Delete(DataDirectory, true);
        }

        /// <summary>
        /// Created once on the UI thread and kept for the whole run, so that later calls can
        /// BeginInvoke onto that thread.
        /// </summary>
        private static Control mUi;

        /// <summary>
        /// One long-lived thread with a message loop for all tests, as a program has one
        /// </summary>
        private static Control Ui()
        {
            // The lock ensures that only one caller creates the thread, even if several tests
            // start at once.
            lock (typeof(WebSite))
            {
                if (mUi == null)
                {
                    ManualResetEvent Ready = new ManualResetEvent(false);
                    Thread UiThread = new Thread(() =>
                    {
                        mUi = new Control();
                        // Reading Handle creates the window on this thread before Ready is set, so
                        // BeginInvoke from other threads works as soon as Ui returns.
                        IntPtr Created = mUi.Handle;
                        Ready.Set();
                        // Application.Run with no form runs the message loop for good.
                        // IsBackground lets the process exit anyway.
                        Application.Run();
                    }) { IsBackground = true };
                    // Windows Forms needs a single-threaded apartment thread.
                    UiThread.SetApartmentState(ApartmentState.STA);
                    UiThread.Start();
                    Ready.WaitOne();
                }
                return mUi;
            }
        }

        /// <summary>
        /// Runs Start on the UI thread, outside the polling tick so that its message boxes get answered. Each message box is
        /// answered Yes/OK and its "caption: text" recorded;
        /// the update progress form's Install is clicked once offered ("progress:" and its labels recorded). After each
        /// message box, Answered gets the list so far and ends the run by returning true. Gives up after 30 s.
        /// </summary>
        internal static List<string> RunUi(Action Start, Func<List<string>, bool> Answered)
        {
            List<string> Shown = new List<string>();
            ManualResetEvent Finished = new ManualResetEvent(false);
            // The setup runs on the UI thread, while the calling test thread waits on Finished
            // below.
            Ui().BeginInvoke(new MethodInvoker(() =>
            {
                DateTime GiveUp = DateTime.Now.AddSeconds(30);
                bool Started = false, Done = false, NewAnswer = false, Clicked = false;
                System.Windows.Forms.Timer Poll = new System.Windows.Forms.Timer() { Interval = 100 };
                Poll.Tick += delegate
                {
                    if (!Started)
                    {
                        Started = true;
                        // The first tick only queues Start. Later ticks still fire inside the
                        // modal loop of any message box that Start opens, so they can answer it.
                        Ui().BeginInvoke(Start);
                    }
                    else if (NewAnswer)
                    {
                        NewAnswer = false;
                        // Answered is queued rather than run inside the tick. Done is checked on a
                        // later tick.
                        Ui().BeginInvoke(new MethodInvoker(() => Done = Answered(Shown)));
                    }
                    foreach (Form Open in Application.OpenForms)
                    {
                        // A form whose type has a non-public instance field named msgbox_text is
                        // treated as a message box, and that field's value is recorded as its
                        // text.
                        FieldInfo Text = Open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        // DialogResult None means the box is not yet answered, so each box is
                        // recorded only once.
                        if (Text != null && Open.DialogResult == DialogResult.None)
                        {
                            lock (Shown)
                                Shown.Add(Open.Text + ": " + Text.GetValue(Open));
                            Open.DialogResult = DialogResult.Yes;
                            NewAnswer = true;
                            // Handles at most one message box per tick.
                            break;
                        }
                        // Clicked limits the run to one Install press, even though the progress
                        // form stays open over later ticks.
                        if (Open is UpdateInstallerProgress && !Clicked)
                        {
                            foreach (Control Install in Open.Controls)
                            {
                                if (Install is Button && Install.Visible && Install.Text == "Install")
                                {
                                    Clicked = true;
                                    string Labels = "progress:";
                                    foreach (Control Label in Open.Controls)
                                        if (Label is Label)
                                            Labels += " " + Label.Text;
                                    lock (Shown)
                                        Shown.Add(Labels.TrimEnd());
                                    // The click is queued, so the install runs after this tick
                                    // returns rather than inside it.
                                    Open.BeginInvoke(new MethodInvoker(((Button)Install).PerformClick));
                                }
                            }
                            break;
                        }
                    }
                    // The run ends when Answered returns true or 30 s have passed, whichever comes
                    // first.
                    if (Done || DateTime.Now > GiveUp)
                    {
                        Poll.Dispose();
                        Finished.Set();
                    }
                };
                Poll.Start();
            }));
            // If the run has not finished within 60 s, whatever was recorded so far is returned.
            Finished.WaitOne(60000);
            return Shown;
        }
    }
}
