/*
 * Downloads the application's own setup files on a low-priority background thread while a progress
 * form reports on them, then runs the downloaded setup or tells the user where it is. Run packs
 * the form, a progress record, the handler, a flag and the failure callback into one dictionary
 * for UpdateDownload_Start. That method checks that the handler's stored update is valid and
 * newer, picks the URLs by product name, and downloads each file in turn, waiting on a flag set by
 * the completion event. The form calls back into Install when done or Abort to stop the worker
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Threading;
using System.Reflection;

namespace Renmeza.Torridon.ModuleSelector
{
    class InstallSoftwareUpdate
    {
        private SoftwareUpdateHandler mHandler;
        private UpdateInstallerProgress mProgressForm;
        /// <summary>
        /// This is a struct, so the copy handed to the worker and this field change independently.
        /// Install replaces this field with the record the form passes back.
        /// </summary>
        private DownloadInfo mDownload;
        /// <summary>
        /// Kept only so Abort can stop the worker.
        /// </summary>
        private Thread mDownloadThread;
        /// <summary>
        /// Takes a message when the download is refused or fails. It is always invoked on the
        /// worker thread.
        /// </summary>
        private Action<String> mDownloadFailAction;
        private bool mDownloadComplete;

        internal InstallSoftwareUpdate(SoftwareUpdateHandler Handler, Action<String> DownloadFailAction)
        {
            mHandler = Handler;
            mDownload = new DownloadInfo();
            mDownload.DownloadComplete = false;
            // The form is created before Run so that the same instance is given to the worker and
            // closed by Install or Abort.
            mProgressForm = new UpdateInstallerProgress(Install, Abort);
            mDownloadFailAction = DownloadFailAction;
        }

        internal void Run()
        {
            // Thread.Start takes a single object, so everything the worker needs is boxed into one
            // dictionary keyed by name. The bool and the struct go in as copies, so later changes
            // on either side are not seen by the other.
            Dictionary<string, object> Params = new Dictionary<string, object>();
            Params.Add("Form", mProgressForm);
            Params.Add("Progress", mDownload);
            Params.Add("Handler", mHandler);
            Params.Add("Flag", mDownloadComplete);
            Params.Add("Method", mDownloadFailAction);
            mDownloadThread = new Thread(UpdateDownload_Start);
            mDownloadThread.IsBackground = true;
            mDownloadThread.Priority = ThreadPriority.Lowest;
            // This raises the calling thread's priority as well as lowering the worker's, and the
            // change stays in effect after Run returns.
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            mDownloadThread.Name = "DownloadFiles";
            mDownloadThread.Start(Params);
        }

        /// <summary>
        /// Receives the form's final progress record and closes the form first. Nothing else
        /// happens unless UpdatePath is set, and the worker sets that only after all its files have
        /// downloaded.
        /// </summary>
        internal void Install(DownloadInfo Download)
        {
            mProgressForm.Close();
            mDownload = Download;
            if(mDownload.UpdatePath != null)
            {
                // For the product whose update is a setup program plus installer package, the
                // setup is launched and the application exits so the setup can proceed. For the
                // other products the user is only shown where the file was saved.
                if(Application.ProductName.ToLower() == "testmonkey")
                {
                    try
                    {
                        System.Diagnostics.Process.Start(mDownload.UpdatePath);
                        System.Diagnostics.Trace.TraceInformation("AvailableUpdates.Install, Exiting to allow install");
                        Application.Exit();
                    }
                    catch
                    {
                        // Any exception from starting the process lands here, and the application
                        // keeps running.
                        MessageBox.Show("An error occurred when attempting to execute the setup file at\n\t" + mDownload.UpdatePath, "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    MessageBox.Show("The new .exe file can be found here:\n" + mDownload.UpdatePath, "Download Complete", MessageBoxButtons.OK);
                }
            }
        }

        /// <summary>
        /// Run must have been called first, because the thread field is only assigned there.
        /// </summary>
        internal void Abort()
        {
            mProgressForm.Close();
            mDownloadThread.Abort();
        }

        /// <summary>
        /// Worker body started by Run. It unpacks the dictionary by the same keys Run used, so the
        /// names and casts must stay in step with Run.
        /// </summary>
        private void UpdateDownload_Start(object Params)
        {
            Dictionary<string, object> Parameters = (Dictionary<string, object>)Params;
            UpdateInstallerProgress ProgressForm =(UpdateInstallerProgress) Parameters["Form"];
            DownloadInfo Progress = (DownloadInfo)Parameters["Progress"];
            SoftwareUpdateHandler Handler = (SoftwareUpdateHandler)Parameters["Handler"];
            bool DownloadComplete = (bool)Parameters["Flag"];
            Action<String> FailAction = (Action<String>)Parameters["Method"];

            //Determine if download should progress
            bool Validify = true;
            // Both checks read the handler's stored update: one with no version fails the first
            // check, and one not newer than the running build fails the second. Either way the
            // form is closed and a message goes through FailAction.
            if(Handler.IsValidUpdate(Handler.SoftwareUpdate) == false)
            {
                ProgressForm.Close();
                FailAction("No Update detected");
                return;
            }
            if(Handler.IsUpdate(Handler.SoftwareUpdate) == false)
            {
                ProgressForm.Close();
                FailAction("You are currently running the latest version of " + Application.ProductName);
                return;
            }

            WebClient wc = new WebClient();
            // This handler and the wait loops below share the DownloadComplete local through
            // closure capture, which is how each loop learns its file has finished. A transfer
            // error is recorded as a message but still counts as complete.
            wc.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
            {
                DownloadComplete = true;
                if(e.Error != null)
                {
                    Progress.Error = e.Error.Message;
                }
                ProgressForm.UpdateDownloadProgress(Progress);
            };
            // -1 marks a progress value that could not be read.
            wc.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e) 
            { 
                try
                {
                    Progress.Progress = e.ProgressPercentage;
                }
                catch
                {
                    Progress.Progress = -1;
                }
                ProgressForm.UpdateDownloadProgress(Progress); 
            };

            String SetupURL = null;
            String AppURL = null;
            String DownloadPath = null;
            String ExtraFile = null;
            // The product name chooses the setup URL, an optional second installer URL, the target
            // folder and the saved file name. An unknown product leaves SetupURL null, which is
            // reported further down as unrecognised software.
            switch(Application.ProductName.ToLower())
            {
                case "testmonkey":
                    SetupURL = "http://www.renmeza.example/software_update/testmonkey2/setup.exe";
                    AppURL = "http://www.renmeza.example/software_update/testmonkey2/TestMonkey2 Installer.msi";
                    DownloadPath = Path.GetTempPath();
                    ExtraFile = "setup.exe";
                    Validify = true;
                    break;
                case "torridon updater 2":
                case "torridon updater":
                    SetupURL = "http://www.renmeza.example/software_update/updater/Torridon Updater.exe";
                    AppURL = null;
                    // The two standalone tools save to the Downloads folder under the user profile
                    // and get Validify false, so they are checked against their install location
                    // next.
                    DownloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    ExtraFile = "Torridon Updater.exe";
                    Validify = false;
                    break;
                case "torridon terminal":
                    SetupURL = "http://www.renmeza.example/software_update/terminal/Torridon Terminal.exe";
                    AppURL = null;
                    DownloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    ExtraFile = "Torridon Terminal.exe";
                    Validify = false;
                    break;
            }
            if(Validify == false)
            {
                // CodeBase is the assembly's location as a URI. Any location containing "Program
                // Files" is treated as the bundled copy and refused.
                if (Assembly.GetExecutingAssembly().CodeBase.Contains("Program Files"))
                {
                    FailAction(Application.ProductName + " is an .exe file within TestMonkey and cannot be updated alone\n\nPlease update TestMonkey and " + Application.ProductName + " will be updated too");
                    return;
                }
            }


            // The form is shown from this worker thread, not from the thread that created it.
            ProgressForm.Show();
            if(SetupURL != null)
            {
                try
                {
                    // There are two files only when a second installer URL exists; for example the
                    // setup-plus-installer product reports file 1 of 2, then 2 of 2.
                    Progress.FileCount = AppURL == null ? 1 : 2;
                    Progress.FileName = ExtraFile;
                    Progress.FileNum = 1;
                    Progress.Progress = 0;
                    ProgressForm.BringToFront();
                    ProgressForm.UpdateDownloadProgress(Progress);
                    // Reset before each start so the loop waits for this file's completion event
                    // and not an earlier one.
                    DownloadComplete = false;
                    wc.DownloadFileAsync(new Uri(SetupURL), Path.Combine(DownloadPath, ExtraFile));
                    // Spins, pushing progress to the form on every pass, until the completion
                    // handler sets the flag. Exceptions from DownloadFileAsync itself, such as a
                    // malformed URI, reach the catch, while a failed transfer only sets
                    // Progress.Error.
                    while (DownloadComplete == false)
                    {
                        ProgressForm.UpdateDownloadProgress(Progress);
                    }
                }
                catch
                {
                    ProgressForm.Close();
                    FailAction("An error occurred during download of the setup file");
                    return;
                }
            }
            else
            {
                FailAction(Application.ProductName + " is not a recognised software");
                return;
            }
            if(Application.ProductName.ToLower() == "testmonkey")
            {
                try
                {
                    Progress.FileName = "TestMonkey2 Installer.msi";
                    Progress.FileNum = 2;
                    Progress.Progress = 0;
                    ProgressForm.UpdateDownloadProgress(Progress);
                    DownloadComplete = false;
                    // The installer path is built by plain concatenation, which relies on
                    // Path.GetTempPath returning a path that ends in a separator.
                    wc.DownloadFileAsync(new Uri(AppURL), DownloadPath + "TestMonkey2 Installer.msi");
                    while (DownloadComplete == false)
                    {
                        ProgressForm.UpdateDownloadProgress(Progress);
                    }
                }
                catch
                {
                    ProgressForm.Close();
                    FailAction("An error occurred during download of the Installer file");
                    return;
                }
            }
            // UpdatePath always names the first file, the setup. This final report marks the
            // download as complete for the form even if a completion event carried an error.
            Progress.UpdatePath = Path.Combine(DownloadPath, ExtraFile);
            Progress.DownloadComplete = true;
            ProgressForm.UpdateDownloadProgress(Progress);
        }

        /// <summary>
        /// Progress record sent to the form on each report. FileNum counts from 1 up to FileCount,
        /// Progress is a percentage or -1, and Error holds the message from the last failed
        /// transfer.
        /// </summary>
        internal struct DownloadInfo
        {
            internal int FileCount;
            internal int FileNum;
            internal int Progress;
            internal String FileName;
            internal String UpdatePath;
            internal String Error;
            internal bool DownloadComplete;
        }
    }
}
