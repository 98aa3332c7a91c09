/*
 * Tests the application's own update check against a version file served by WebSite. The check
 * compares that file with the running assembly's informational version. CheckForUpdates runs the
 * search on the shared UI thread and returns the recorded message boxes, followed by any installer
 * failures. The cases cover an up-to-date result, error reports, a slow server answer and a full
 * download of a newer executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Renmeza.Torridon.ModuleSelector;
using Xunit;

namespace Renmeza.Torridon.Tests
{
    [Collection("Updates")]
    public class SoftwareUpdateTests
    {
        /// <summary>
        /// Path inside the web site's data directory, written through WebSite.Write.
        /// </summary>
        private const string VersionFile = "software_update/terminal/current_version.txt";
        /// <summary>
        /// Serving exactly this string makes the check report that the program is up to date.
        /// </summary>
        private static readonly string RunningVersion = typeof(SearchForSoftwareUpdates).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

        /// <summary>
        /// Answered decides after each message box whether RunUi stops. Search is captured so that
        /// Answered can see the search object once it exists.
        /// </summary>
        private static List<string> CheckForUpdates(Func<SearchForSoftwareUpdates, List<string>, bool> Answered)
        {
            List<string> Failures = new List<string>();
            SearchForSoftwareUpdates Search = null;
            List<string> Shown = WebSite.RunUi(() =>
            {
                // The second argument builds and runs the installer for a handler, and reports
                // installer failures into Failures.
                Search = new SearchForSoftwareUpdates(null, Handler => new InstallSoftwareUpdate(Handler, Failures.Add).Run());
                Search.SearchForUpdate(true);
            }, Messages => Answered(Search, Messages));
            // Failures come after the messages, so a test's expected list puts any installer
            // failure last.
            Shown.AddRange(Failures);
            return Shown;
        }

        /// <summary>
        /// The cases are: null serves the running version, so it is up to date; text that is not a
        /// version is rejected; if the server is never started, nothing answers the proxy port and
        /// the scan fails.
        /// </summary>
        [Theory]
        [InlineData(null, true, ": Torridon Terminal is up to date")]
        [InlineData("not a version", true, "An Error Occurred when Searching for Updates: Error: Discovered update is not valid")]
        [InlineData("0.1", false, "An Error Occurred when Searching for Updates: Error: Scan failed to initialise")]
        public void CheckSaysUpToDateOrReportsTheError(string Served, bool ServerUp, string Expected)
        {
            using (WebSite Site = new WebSite(6301))
            {
                Site.Write(VersionFile, Served ?? RunningVersion);
                // a version file unchanged for longer than 100 days, as between releases
                File.SetLastWriteTimeUtc(Path.Combine(Site.DataDirectory, VersionFile), DateTime.UtcNow.AddDays(-200));
                if (ServerUp)
                    Site.Start();
                // Returning true stops after the first message box, which is the only one these
                // cases show.
                Assert.Equal(new[] { Expected }, CheckForUpdates((Search, Messages) => true));
            }
        }

        [Fact]
        public void AnAnswerSlowerThanTheTimersSecondIsStillShown()
        {
            // The site is used only for its proxy setting. Start is never called, because the port
            // belongs to the listener below.
            using (WebSite Site = new WebSite(6302))
            {
                TcpListener Slow = new TcpListener(IPAddress.Loopback, 6302);
                Slow.Start();
                new Thread(() =>
                {
                    using (TcpClient Client = Slow.AcceptTcpClient())
                    {
                        StreamReader Request = new StreamReader(Client.GetStream());
                        // Reads the request header lines until the blank line that ends them.
                        while (!string.IsNullOrEmpty(Request.ReadLine()))
                        {
                        }
                        // Waits 2.5 s before answering, so the reply comes well after one second.
                        Thread.Sleep(2500);
                        // An HTTP/1.0 reply with no Content-Length: its body ends when the using
                        // block closes the connection.
                        byte[] Answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n" + RunningVersion);
                        Client.GetStream().Write(Answer, 0, Answer.Length);
                    }
                    Slow.Stop();
                }) { IsBackground = true }.Start();
                Assert.Equal(new[] { ": Torridon Terminal is up to date" }, CheckForUpdates((Search, Messages) => true));
            }
        }

        [Fact]
        public void NewerVersionIsOfferedAndDownloadedIntoDownloads()
        {
            // The executable is saved into the user's Downloads folder. The folder is created if
            // absent and removed again in finally only in that case.
            string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            string Target = Path.Combine(Downloads, "Torridon Terminal.exe");
            bool MadeDownloads = !Directory.Exists(Downloads);
            Directory.CreateDirectory(Downloads);
            try
            {
                using (WebSite Site = new WebSite(6303))
                {
                    // A version high enough to be newer than the running one, so an update is
                    // offered.
                    Site.Write(VersionFile, "999.1");
                    Site.Write("software_update/terminal/Torridon Terminal.exe", "new program");
                    Site.Start();
                    // Answered runs after each message box. After the offer the count is 1, then
                    // the progress entry is added, and the completion box brings it to 3, which
                    // ends the run.
                    List<string> Shown = CheckForUpdates((Search, Messages) => Messages.Count > 2);
                    Assert.Equal(new[]
                    {
                        "Torridon Terminal Update Available: Torridon Terminal 999.1 is available.\n\nDownload now?",
                        "progress: Torridon Terminal.exe (file 1 of 1)",
                        "Download Complete: The new .exe file can be found here:\n" + Target
                    }, Shown);
                    Assert.Equal("new program", File.ReadAllText(Target));
                }
            }
            finally
            {
                // Removes the downloaded file even when an assertion fails.
                File.Delete(Target);
                if (MadeDownloads)
                    Directory.Delete(Downloads);
            }
        }
    }
}
