/*
 * Checks whether a newer build of the running application is published, by fetching a version text
 * file on a background thread and reporting on the UI thread. SearchForUpdate answers straight
 * from the handler when it already holds a finished result; otherwise it starts StartUpdateScan.
 * StartUpdateScan stores a SoftwareUpdateInfo in the shared SoftwareUpdateHandler and then sets
 * its volatile UpdateHasBeenFound flag. A one-second Windows Forms timer polls that flag, then
 * either offers the update, passing the handler to the install callback, or shows the error or
 * up-to-date message when the user asked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.IO;
using System.Windows;
using System.Diagnostics;

namespace Renmeza.Torridon.ModuleSelector
{
    public class SearchForSoftwareUpdates
    {
        //The driving force behind whether there is feedback on what happened in the search for updates
        //If user presses the software search button, or if Torridon is in the middle of an update, then true
        //Otherwise it is false. It also defines whether 'No software updates' is displayed to the user and is the flag
        //to allow multithreading down the route of 'No update found'
        private bool mWaitingForSoftwareCheckResult;

        //The timer is used to check when the software search thread has finished (uses the value of the SoftwareUpdateChecker.UpdateFound var)
        private System.Windows.Forms.Timer mSoftwareUpdateScanTimer;

        //This is the carrier for the information on the update if one is found
        private SoftwareUpdateHandler mSoftwareUpdateChecker;
        
        //This is the screen that the updates are displayed on
        private ModuleSelectorScreen mSelectionScreen;

        //This is the passback method that is called when the discovered software version is newer than the running one
        private Action<SoftwareUpdateHandler> mInstallOption;

        //This prevents a new scan from starting while one is underway.
        private bool mScanIsUnderway;

        /// <summary>
        /// The handler is built from Application.ProductVersion, which must parse as a Version or
        /// the Version constructor throws.
        /// </summary>
        public SearchForSoftwareUpdates(ModuleSelectorScreen Screen, Action<SoftwareUpdateHandler> InstallAction)
        {
            Trace.TraceInformation("AvailableUpdates.SearchForSoftwareUpdates: Creating update checker");
            mSelectionScreen = Screen;
            mInstallOption = InstallAction;
            mSoftwareUpdateChecker = new SoftwareUpdateHandler(Application.ProductVersion);
        }

        /****************************Software Search****************************/
        public void SearchForUpdate(bool WaitingForResponse)
        {
            Trace.TraceInformation("AvailableUpdates.SearchForUpdate: Starting update search");
            mWaitingForSoftwareCheckResult = WaitingForResponse;
            // Once a result exists it is answered at once on the calling thread. No new request is
            // made, so every later call on this instance reuses the same result.
            if (mSoftwareUpdateChecker.UpdateHasBeenFound)
            {
                Trace.TraceInformation("AvailableUpdates.SearchForUpdate: update info was found");
                if(mSoftwareUpdateChecker.IsValidUpdate(mSoftwareUpdateChecker.SoftwareUpdate) && mSoftwareUpdateChecker.IsUpdate(mSoftwareUpdateChecker.SoftwareUpdate))
                {
                    UpdateWasFound(mSoftwareUpdateChecker.SoftwareUpdate);
                }
                else
                {
                    UpdateNotFound(mSoftwareUpdateChecker.SoftwareUpdate);
                }
                return;
            }

            // If a scan is still in flight, the call returns quietly. Its result is later reported
            // using the WaitingForResponse value from this latest call, because the field was
            // already overwritten above.
            if(mScanIsUnderway)
            {
                return;
            }

            // The timer is created and started once. Later calls re-enable it after a tick has
            // stopped it.
            if (mSoftwareUpdateScanTimer == null)
            {
                mSoftwareUpdateScanTimer = new System.Windows.Forms.Timer();
                mSoftwareUpdateScanTimer.Interval = 1000;
                mSoftwareUpdateScanTimer.Tick += new EventHandler(softwareUpdatescanTimer_Tick);
                mSoftwareUpdateScanTimer.Start();
            }
            if(mSoftwareUpdateScanTimer.Enabled == false)
            {
                mSoftwareUpdateScanTimer.Enabled = true;

            }
            mSoftwareUpdateChecker.UpdateHasBeenFound = false;
            Trace.TraceInformation("AvailableUpdates.SearchForUpdate: Starting update search thread");
            Thread thread = new Thread(StartUpdateScan);
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            Parameters.Add("Checker", mSoftwareUpdateChecker);
            // The product name is captured here on the UI thread and passed to the worker.
            Parameters.Add("Software", Application.ProductName);
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.Lowest;
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            thread.Name = "Update" + Application.ProductName;
            // Set before the thread starts, so a second call cannot launch another fetch.
            mScanIsUnderway = true;
            thread.Start(Parameters);
        }

        /// <summary>
        /// Runs on the worker thread: picks the version-file URL by product name, fetches it while
        /// bypassing caches, and parses the body as a Version. An unknown product leaves the URL
        /// empty, so Create throws and the scan ends with the generic error.
        /// </summary>
        private void StartUpdateScan(object Params)
        {
            Dictionary<string, object> Parameters = (Dictionary<string, object>) Params;
            SoftwareUpdateHandler checker = (SoftwareUpdateHandler)Parameters["Checker"];
            String SoftwareName = (String)Parameters["Software"];

            SoftwareUpdateInfo returnInfo = new SoftwareUpdateInfo();

            String updateURL = "";
            switch(SoftwareName.ToLower())
            {
                case "testmonkey":
                    updateURL = "http://www.renmeza.example/software_update/testmonkey2/current_version.txt";
                    break;
                case "torridon updater 2":
                case "torridon updater":
                    updateURL = "http://www.renmeza.example/software_update/updater/current_version.txt";
                    break;
                case "torridon terminal":
                    updateURL = "http://www.renmeza.example/software_update/terminal/current_version.txt";
                    break;

            }
            try
            {
                Trace.TraceInformation("AvailableUpdates.StartUpdateScan: Creating web request");
                HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(updateURL);
                System.Net.Cache.HttpRequestCachePolicy noCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.BypassCache);
                httpRequest.CachePolicy = noCachePolicy;
                
                if (httpRequest.Headers == null)
                    httpRequest.Headers = new WebHeaderCollection();

                // A date no file predates, so the server never answers "not modified" without the version.
                httpRequest.IfModifiedSince = DateTime.MinValue;
                httpRequest.Method = "GET";
            
                WebResponse response = httpRequest.GetResponse();
                string responseStr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8).ReadToEnd();
                response.Close();
                Trace.TraceInformation("AvailableUpdates.StartUpdateScan: Update web request returned");
                returnInfo = checker.CreateUpdate(responseStr);
                // A body that does not parse leaves BuildVersion null with no Error, so an error
                // is set here. For example, "2.1.0" gives a valid update and "v2" does not.
                if(!checker.IsValidUpdate(returnInfo) && returnInfo.Error == null)
                {
                    returnInfo.Error = "Error: Discovered update is not valid";
                }
            }
            catch (Exception e)
            {
                Trace.TraceInformation("AvailableUpdates.StartUpdateScan: Exception:" + e.Message);
                // The exception text is traced but replaced by a fixed message for the user.
                returnInfo.Error = "Error: Scan failed to initialise";
            }

            // The result is written before the flag is raised. The flag is volatile, so a thread
            // that sees it true also sees this result.
            checker.SoftwareUpdate = returnInfo;
            checker.UpdateHasBeenFound = true;
            return;
        }

        /// <summary>
        /// This processes the data after the software scan, displaying the info to the user if requested, or scheduling the download
        /// of the software.
        /// </summary>
        private void softwareUpdatescanTimer_Tick(object sender, EventArgs e)
        {
            Trace.TraceInformation("AvailableUpdates.softwareUpdatescanTimer_Tick: Update timer scan tick");
            // Runs every second on the UI thread until the worker's flag is set. The timer then
            // stays stopped until SearchForUpdate enables it again.
            if (mSoftwareUpdateChecker.UpdateHasBeenFound == false)
                return;
            mSoftwareUpdateScanTimer.Stop();
            if(mSoftwareUpdateChecker.UpdateHasBeenFound == true)
            {
                SoftwareUpdateInfo update = mSoftwareUpdateChecker.SoftwareUpdate;
                if (update.Error != null) //nothing found
                {
                    // An error result goes to UpdateNotFound, which shows it only when the user
                    // asked.
                    UpdateNotFound(update);
                    return;
                }
                else if (mSoftwareUpdateChecker.IsUpdate(update)) //software needs updating
                {
                    // Only a version strictly greater than the running one offers an update; an
                    // equal or older version is reported as up to date.
                    UpdateWasFound(update);
                }
                else
                {
                    UpdateNotFound(update);
                }
            }

            mScanIsUnderway = false;
        }

        /// <summary>
        /// Asks the user with a product-specific prompt, and Yes passes the handler holding the new
        /// version to the install callback. An unknown product leaves the prompt text null, which
        /// string concatenation treats as empty.
        /// </summary>
        private void UpdateWasFound(SoftwareUpdateInfo Update)
        {
            String textStr = null;
            switch(Application.ProductName.ToLower())
            {
                case "testmonkey":
                    textStr = "Install now?";
                    break;
                case "torridon updater 2":
                case "torridon updater":
                    textStr = "Download now?";
                    break;
                case "torridon terminal":
                    textStr = "Download now?";
                    break;
            }
            if (MessageBox.Show(Application.ProductName + " " + Update.BuildVersion.ToString() + " is available.\n\n" + textStr, Application.ProductName + " Update Available", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                mInstallOption(mSoftwareUpdateChecker);
            }
        }

        private void UpdateNotFound(SoftwareUpdateInfo Update)
        {
            // Automatic scans stay silent; a user-started scan shows either the error text or an
            // up-to-date message.
            if (mWaitingForSoftwareCheckResult == true)
            {
                if (Update.Error != null)
                {
                    MessageBox.Show(Update.Error, "An Error Occurred when Searching for Updates", MessageBoxButtons.OK);
                }
                else
                {
                    MessageBox.Show(Application.ProductName + " is up to date");
                }
            }
        }
    }
}
