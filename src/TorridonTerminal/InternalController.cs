/*
 * Runs the terminal program from one controller form. It reads the start arguments, builds and
 * dispatches the toolbar, and takes the module selector's choices to open terminal windows for
 * physical or demo modules. Open windows are tracked in mOpenScreens under mOpenScreensLock, so
 * reports of lost connections from other threads can find the windows on a module, mark them lost
 * and start a background reconnect. Access-control events and USB arrival or removal messages are
 * handled on the UI thread. Closing the selector, or a terminal window unless Change Module asked
 * otherwise, stops the program.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.ModuleSelector;
using Renmeza.Torridon.ModuleSelector.Properties;

namespace Torridon_Terminal
{
    /// <summary>
    /// The program's controller: a hidden form that owns the locator, the module selector and the
    /// terminal windows it opens.
    /// </summary>
    public class InternalController : ControllerAbstract
    {
        /// <summary>
        /// Windows device-change message codes. WndProc rescans USB only for arrival and complete
        /// removal.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        /// <summary>
        /// OpenUpdater looks for this file in the folder of the running executable.
        /// </summary>
        private const string UPDATER_FILE = "Torridon Updater.exe";

        private ToolStripItem[] mToolbarItems;
        private ToolStripButton mSettingsButton;
        private ToolStripButton mRescanButton;
        private ToolStripButton mSoftwareUpdateButton;
        private ToolStripButton mModuleUpdateButton;
        private ToolStripButton mDownloadUpdatesButton;
        private ToolStripButton mUpdaterButton;
        private ToolStripButton mDemoListButton;
        private ToolStripButton mAdvancedModeButton;
        private ToolStripButton mBootModeButton;
        private ToolStripButton mShowLanPicsButton;
        private ToolStripButton mHideLanPicsButton;
        /// <summary>
        /// Accessed under mOpenScreensLock, because reports of lost connections may arrive off the
        /// UI thread.
        /// </summary>
        private List<TerminalScreen> mOpenScreens = new List<TerminalScreen>();
        /// <summary>
        /// Prevents a second access-control message from stacking while one is showing; events that
        /// arrive meanwhile are dropped, not queued.
        /// </summary>
        private bool mShowingAccessMessage;

        public InternalController(string[] Args)
        {
            // A first argument that starts with "torridon:", in any letter case, is treated as a
            // link; anything else goes to the ordinary command-line parser.
            if (Args.Length > 0 && Args[0].StartsWith("torridon:", StringComparison.OrdinalIgnoreCase))
            {
                parseURLArgs(Args[0]);
            }
            else
            {
                parseCommandLineArgs(Args);
            }
            // Each item's own Click, since Mono raises ItemClicked only for items not in the overflow.
            foreach (ToolStripItem Item in mToolbarItems)
            {
                // The sender is the clicked item itself, so MsToolbar_ItemClicked can compare it
                // with the button fields.
                Item.Click += (s, e) => MsToolbar_ItemClicked(s, new ToolStripItemClickedEventArgs((ToolStripItem)s));
            }
            // Closing the module selector ends the program.
            mSelectionScreen.FormClosed += (s, e) => ExitProgram();
            // Applies the current mAdvancedMode to the Advanced check and the advanced-only
            // buttons.
            EnableAdvancedOption(mAdvancedMode);

            // The handler is attached before Start so that no event raised as scanning begins is
            // missed.
            ExternalAccessControl.AccessControllerEvent += AccessControllerEventRaised;
            try
            {
                ExternalAccessControl.Start();
            }
            catch (ThreadStateException)
            {
                // Its scan thread runs once per process and was started by an earlier controller.
            }
        }

        /// <summary>
        /// Opens the module named on the command line, or else shows the module selector and scans.
        /// </summary>
        public void Begin()
        {
            // A command-line device with an address is tried first. If it opens no window and no
            // exit was requested, a warning is shown, the device is cleared, and the selector is
            // used instead.
            if (commandLineDevice != null && commandLineDevice.iPAddress != "")
            {
                // access control may have refused the module and ended the program
                if ((commandLineStart(commandLineDevice) && mOpenScreens.Count > 0) || exitRequested)
                    return;
                MessageBox.Show("No module could be opened at " + commandLineDevice.iPAddress + " port " + commandLineDevice.portNo, "Torridon Terminal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                commandLineDevice = null;
            }
            // The selector is shown before the scan so the list fills in view. The software update
            // check starts with false, while the toolbar button passes true.
            mSelectionScreen.Show();
            mSelectionScreen.LoadPhysicalDeviceList();
            SoftwareUpdateSearchRequest(false);
        }

        internal List<TerminalScreen> OpenScreens
        {
            get { return mOpenScreens; }
        }

        private void AccessControllerEventRaised(object sender, AccessControllerEventArgs e)
        {
            // A form that is already disposed cannot receive BeginInvoke, so later events are
            // ignored.
            if (this.IsDisposed)
                return;
            // The event may be raised off the UI thread, so the dialog is queued onto the UI
            // thread instead of blocking the caller.
            this.BeginInvoke(new Action(() =>
            {
                // one message at a time, and none once the program is stopping
                if (mShowingAccessMessage || exitRequested)
                    return;
                mShowingAccessMessage = true;
                MessageBox.Show(e.message, "Access Control", MessageBoxButtons.OK, e.terminate ? MessageBoxIcon.Error : MessageBoxIcon.Information);
                mShowingAccessMessage = false;
                // A terminating event stops the program only after the user has closed the
                // message.
                if (e.terminate)
                    Stop();
            }));
        }

        private void ExitProgram()
        {
            // This guard makes the closing steps run once, even though both the selector and a
            // terminal window call here.
            if (exitRequested)
                return;
            ControllerAbstract_FormClosing();
            Stop();
        }

        /// <summary>
        /// The constructor's Click loop and the ToolbarItems property both read mToolbarItems, so
        /// this array must be filled before either is used.
        /// </summary>
        protected override void InitializeComponent()
        {
            mSettingsButton = new ToolStripButton("Settings");
            mRescanButton = new ToolStripButton("Rescan");
            mSoftwareUpdateButton = new ToolStripButton("Software Update");
            mModuleUpdateButton = new ToolStripButton("Module Updates");
            mDownloadUpdatesButton = new ToolStripButton("Download Updates");
            mUpdaterButton = new ToolStripButton("Torridon Updater");
            mDemoListButton = new ToolStripButton("Demo List");
            mAdvancedModeButton = new ToolStripButton("Advanced");
            mBootModeButton = new ToolStripButton("Boot Mode");
            mShowLanPicsButton = new ToolStripButton("Show LAN PICs");
            mHideLanPicsButton = new ToolStripButton("Hide LAN PICs");
            mToolbarItems = new ToolStripItem[]
            {
                mSettingsButton, mRescanButton, mSoftwareUpdateButton, mModuleUpdateButton, mDownloadUpdatesButton,
                mUpdaterButton, mDemoListButton, mAdvancedModeButton, mBootModeButton, mShowLanPicsButton, mHideLanPicsButton
            };
            this.Text = "Torridon Terminal";
        }

        protected override ToolStripItem[] ToolbarItems
        {
            get { return mToolbarItems; }
        }

        protected override void MsToolbar_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // Holds the failure text of the boot mode or LAN PIC actions, where null means
            // success.
            string Result;
            if (e.ClickedItem == mSettingsButton)
            {
                ShowSettingsScreen(mSelectionScreen);
            }
            else if (e.ClickedItem == mRescanButton)
            {
                mSelectionScreen.LoadPhysicalDeviceList();
            }
            else if (e.ClickedItem == mSoftwareUpdateButton)
            {
                SoftwareUpdateSearchRequest(true);
            }
            else if (e.ClickedItem == mModuleUpdateButton)
            {
                // With no selection, every found module that is not a controller port or enclosure
                // and has complete information is checked.
                List<AttachedDevice> Devices = mSelectionScreen.SelectedDevices;
                if (Devices.Count == 0)
                {
                    foreach (AttachedDevice Device in mDevLocator.FoundDevices)
                    {
                        if (!Device.IsControllerSubDevice && !Device.IsEnclosure && Device.HasCompleteInformation)
                            Devices.Add(Device);
                    }
                }
                if (Devices.Count == 0)
                    MessageBox.Show(mSelectionScreen, "There are no modules to check", "Module Updates");
                else
                    new SearchForModuleUpdates(mSelectionScreen, true).SearchForUpdate(Devices);
            }
            else if (e.ClickedItem == mDownloadUpdatesButton)
            {
                // Only selected modules flagged with an available update are downloaded, and a
                // false result from DownloadUpdateFiles shows no completion message.
                List<AttachedDevice> Devices = mSelectionScreen.SelectedDevices.FindAll(d => d.HasUpdateAvailable);
                if (Devices.Count == 0)
                    MessageBox.Show(mSelectionScreen, "Select modules that have an update", "Download Updates");
                else if (DownloadUpdateFiles(Devices))
                    MessageBox.Show(mSelectionScreen, "The update packs have been downloaded", "Download Complete");
            }
            else if (e.ClickedItem == mUpdaterButton)
            {
                OpenUpdater();
            }
            else if (e.ClickedItem == mDemoListButton)
            {
                // Each toggle passes the opposite of the button's current check, and the called
                // method sets the check itself.
                Check_DemoListToggle(!mDemoListButton.Checked);
            }
            else if (e.ClickedItem == mAdvancedModeButton)
            {
                Check_AdvancedMode(!mAdvancedModeButton.Checked);
            }
            else if (e.ClickedItem == mBootModeButton)
            {
                if (MessageBox.Show(mSelectionScreen, "Switch the selected modules to boot mode?", "Boot Mode", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    mSelectionScreen.UseShownConnections();
                    Result = SwitchToBootMode(mSelectionScreen.SelectedDevices);
                    MessageBox.Show(mSelectionScreen, Result ?? "The modules are in boot mode", "Boot Mode");
                    // The list is rescanned after the result has been acknowledged.
                    mSelectionScreen.LoadPhysicalDeviceList();
                }
            }
            else if (e.ClickedItem == mShowLanPicsButton)
            {
                Result = SearchForLanPic(mSelectionScreen.SelectedDevices);
                // A null Result means every LAN PIC was shown; otherwise its list of failures is
                // appended to the message.
                MessageBox.Show(mSelectionScreen, Result == null ? "The LAN PICs of the selected modules are visible" : "Failed to show every LAN PIC:\n" + Result, "LAN PICs");
            }
            else if (e.ClickedItem == mHideLanPicsButton)
            {
                HideVisibleLanPics();
            }
        }

        public override List<AttachedDemoDevice> LoadDemoDevices()
        {
            return AttachedDemoDevice.LoadDemoDevices();
        }

        /// <summary>
        /// Opens the module's link with the chosen connection, after the access check for a port
        /// of an array controller, and shows it in a terminal window.
        /// </summary>
        public override void PhysicalDeviceSelected(AttachedDevice Device, EnumeratedDeviceTarget.CommsType ConnectionType)
        {
            // A module without a primary serial number is refused before any access request or
            // connection change, since later steps use that serial.
            if (Device.IdentityInfo.PrimarySerialNumber == null)
            {
                MessageBox.Show("The module at " + Device.DeviceTarget + " could not be identified", "Failed to Open", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (Device.IsControllerSubDevice && Device.ParentDevice != null)
            {
                AttachedDevice Controller = Device.ParentDevice;
                // For a controller port, the port is the address of the module's ArrayController
                // connection, and the controller's IP address is passed as text.
                string Port = Device.AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.ArrayController].Address;
                // The open continues only when access is granted; a refusal returns before the
                // connection type is changed.
                if (!ExternalAccessControl.RegisterDeviceAndWaitAccess(Controller.IdentityInfo.PrimarySerialNumber, Convert.ToString(Controller.IpAddress), Device.IdentityInfo.PrimarySerialNumber, Port))
                {
                    MessageBox.Show("Access to port " + Port + " of " + Controller.IdentityInfo.PrimarySerialNumber + " was refused", "Access Refused", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // The connection type is changed only when the current target is missing or differs,
            // and a failed change is reported as the module lacking that type.
            if ((Device.DeviceTarget == null || Device.DeviceTarget.DeviceComms != ConnectionType) && !Device.ChangeConnectionType(ConnectionType))
            {
                MessageBox.Show("The module has no " + ConnectionType.GetDescriptionFromEnum() + " connection", "Failed to Open", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!Device.OpenConnection())
            {
                // Clears the access-control selection, since no window will own this module.
                ExternalAccessControl.ClearDeviceSelection();
                MessageBox.Show("Failed to open a " + ConnectionType.GetDescriptionFromEnum() + " connection to " + Device.IdentityInfo.PrimarySerialNumber, "Failed to Open", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The terminal window receives the device with its connection open, and ShowTerminal
            // tracks it.
            ShowTerminal(new TerminalScreen(this, Device, null, null));
        }

        public override void DemoDeviceSelected(AttachedDemoDevice DemoDevice, string Revision)
        {
            ShowTerminal(new TerminalScreen(this, null, DemoDevice, Revision));
        }

        private void ShowTerminal(TerminalScreen Screen)
        {
            // Subscribing before Show makes even a window that closes at once leave mOpenScreens
            // and close its device.
            Screen.FormClosed += ChildForm_Closed;
            lock (mOpenScreensLock)
            {
                mOpenScreens.Add(Screen);
            }
            // The selector stays hidden while the terminal is open, and a pending command-line
            // device is cleared once its window is shown.
            mSelectionScreen.Hide();
            Screen.Show();
            if (commandLineDevice != null)
                ClearCmdLineDevice();
        }

        public override string GetDeviceName(string SerialNumber)
        {
            // Names are found in order: a saved alias, then the name reported by a found module
            // with that serial, then the serial itself. Example: with the line "SN7=Lab pump"
            // saved, SN7 shows as Lab pump. Aliases are reread on every call.
            Dictionary<string, string> Aliases = SettingsScreen.ReadPairs(Settings.Default.Aliases);
            if (Aliases.ContainsKey(SerialNumber))
                return Aliases[SerialNumber];
            foreach (AttachedDevice Device in mDevLocator.FoundDevices)
            {
                if (SerialNumber.Equals(Device.IdentityInfo.PrimarySerialNumber) && Device.IdentityInfo.Name != null)
                    return Device.IdentityInfo.Name;
            }
            return SerialNumber;
        }

        /// <summary>
        /// Reports the exception and returns from the failed window to the module selector.
        /// </summary>
        public override void ExceptionThrown(Form ClosingForm, Exception Ex)
        {
            MessageBox.Show(Ex.Message, "Torridon Terminal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // An error in the selector only shows the message, while a terminal window goes back
            // to the selector through ChildFormChangeModule.
            if (ClosingForm != null && ClosingForm != mSelectionScreen)
                ChildFormChangeModule(ClosingForm);
        }

        /// <summary>
        /// Looks for the lost module again with TryForReconnection, then reopens it in the window,
        /// or returns to the module selector when it cannot be found.
        /// </summary>
        protected override void TryToReconnect(Form ChildScreen)
        {
            TerminalScreen Screen = (TerminalScreen)ChildScreen;
            AttachedDevice Device = Screen.Device;
            // Only one reconnect runs at a time: a busy earlier search is asked to cancel, and the
            // field then refers to the new worker.
            if (mTryForReconnect != null && mTryForReconnect.IsBusy)
                mTryForReconnect.CancelAsync();
            mTryForReconnect = new BackgroundWorker() { WorkerSupportsCancellation = true };
            mTryForReconnect.DoWork += TryForReconnection;
            mTryForReconnect.RunWorkerCompleted += (s, e) =>
            {
                // A cancelled search, or a window closed meanwhile, ends here without touching the
                // window.
                if (e.Cancelled || Screen.IsDisposed)
                    return;
                // A non-null Result carries an error message from TryForReconnection. A null
                // Result means the search finished, and the module is then looked up by identity
                // among found devices.
                AttachedDevice Found = e.Result == null ? mDevLocator.DeviceWithIdentity(Device.IdentityInfo) : null;
                // The module is reopened on the connection type the window used before, and the
                // window receives the new device object.
                if (Found != null && Found.ChangeConnectionType(Device.DeviceTarget.DeviceComms) && Found.OpenConnection())
                {
                    Screen.Reconnected(Found);
                }
                else
                {
                    // Shows the search's own error text when there is one, otherwise a generic
                    // message, and then returns the window to the selector.
                    MessageBox.Show(Screen, (string)e.Result ?? "Failed to reconnect to " + Device.IdentityInfo.PrimarySerialNumber, "Reconnection Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    ChildFormChangeModule(Screen);
                }
            };
            Dictionary<string, object> Arguments = new Dictionary<string, object>();
            Arguments.Add("Device", Device);
            Arguments.Add("Connection", Device.DeviceTarget.DeviceComms);
            // Device.DeviceTarget must be set here and in the completion handler. For a controller
            // port the parent's connection type is passed; otherwise both values are the module's
            // own.
            Arguments.Add("ParentConnection", Device.IsControllerSubDevice ? Device.ParentDevice.DeviceTarget.DeviceComms : Device.DeviceTarget.DeviceComms);
            mTryForReconnect.RunWorkerAsync(Arguments);
        }

        /// <summary>
        /// Closing a terminal window ends the program, unless "Change Module" asked to keep it.
        /// </summary>
        public override void ChildForm_Closed(object sender, FormClosedEventArgs e)
        {
            TerminalScreen Screen = (TerminalScreen)sender;
            lock (mOpenScreensLock)
            {
                mOpenScreens.Remove(Screen);
            }
            // Releases this window's access-control selection and stops any pending reconnect
            // before the device is closed.
            ExternalAccessControl.ClearDeviceSelection();
            if (mTryForReconnect != null && mTryForReconnect.IsBusy)
                mTryForReconnect.CancelAsync();
            Screen.CloseDevice();
            // The keep-open flag is used up by one close, so the next close ends the program
            // again.
            if (mKeepControllerOpen)
                mKeepControllerOpen = false;
            else
                ExitProgram();
        }

        protected internal override void Check_DemoListToggle(bool Check)
        {
            mDemoListButton.Checked = Check;
            mSelectionScreen.ShowDemoList(Check);
        }

        protected internal override void Check_AdvancedMode(bool Check)
        {
            // Saved at once, so the mode persists without the settings window's Save.
            Settings.Default.AdvancedMode = Check;
            Settings.Default.Save();
            EnableAdvancedOption(Check);
        }

        protected internal override void InformWindowsOfConnectionChange(AttachedDevice Device, ConnectionsChangedEventArgs ConnectionChange)
        {
            foreach (TerminalScreen Screen in ScreensFor(Device))
            {
                // A window whose current connection type is no longer among the module's available
                // types is treated as having lost its link.
                if (Screen.Device.DeviceTarget != null && !Device.AvailableConnectionTypes.ContainsKey(Screen.Device.DeviceTarget.DeviceComms))
                    InformWindowsOfLostConnections(Device, new List<EnumeratedDeviceTarget>() { Screen.Device.DeviceTarget });
            }
        }

        /// <summary>
        /// Tells each window on the module that its link was lost, shows one message for the
        /// module and tries to reconnect. It may be called from any thread.
        /// </summary>
        protected internal override void InformWindowsOfLostConnections(AttachedDevice Device, List<EnumeratedDeviceTarget> ConnectionsLost)
        {
            // Re-posts itself to the UI thread, because it may be called from another thread and
            // it updates windows.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => InformWindowsOfLostConnections(Device, ConnectionsLost)));
                return;
            }
            foreach (TerminalScreen Screen in ScreensFor(Device))
            {
                // Skips windows that are already disconnected, so a repeated report does not start
                // a second reconnect, and skips windows whose link type was not among those lost.
                if (!Screen.IsConnected || !ConnectionsLost.Exists(t => t.DeviceComms == Screen.Device.DeviceTarget.DeviceComms))
                    continue;
                Screen.ConnectionLost();
                mDisconnectionMessages.ShowDisconnectedMessage(Screen, Device.IdentityInfo.PrimarySerialNumber, "The connection to " + GetDeviceName(Device.IdentityInfo.PrimarySerialNumber) + " was lost. Trying to reconnect.");
                TryToReconnect(Screen);
            }
        }

        private List<TerminalScreen> ScreensFor(AttachedDevice Device)
        {
            lock (mOpenScreensLock)
            {
                // FindAll builds a new list while the lock is held, so callers loop over their
                // copy without holding the lock while windows open or close.
                return mOpenScreens.FindAll(s => s.Device != null && s.Device.Equals(Device));
            }
        }

        protected internal override void EnableAdvancedOption(bool Enabled)
        {
            // Hiding the boot and LAN PIC buttons keeps their actions off the toolbar outside
            // advanced mode.
            mAdvancedMode = Enabled;
            mAdvancedModeButton.Checked = Enabled;
            mBootModeButton.Visible = Enabled;
            mShowLanPicsButton.Visible = Enabled;
            mHideLanPicsButton.Visible = Enabled;
        }

        /// <summary>
        /// Switches each module with its link's own switch. Returns null when all switched, else the failures.
        /// </summary>
        protected internal override string SwitchToBootMode(List<AttachedDevice> DevicesToSwitch)
        {
            List<string> Errors = new List<string>();
            foreach (AttachedDevice Device in DevicesToSwitch)
            {
                // Each module is opened, switched and closed in turn; a failure to open skips the
                // switch, but the loop continues.
                if (!Device.OpenConnection())
                {
                    Errors.Add("Failed to open " + Device.IdentityInfo.PrimarySerialNumber);
                    continue;
                }
                if (!Device.SetToBootloaderMode())
                    Errors.Add(Device.IdentityInfo.PrimarySerialNumber + " did not switch to boot mode");
                // Closed whether or not the switch succeeded.
                Device.CloseConnection();
            }
            // Example: if SN1 fails to open and SN2 does not switch, the result is "\t* Failed to
            // open SN1\n\t* SN2 did not switch to boot mode".
            return Errors.Count > 0 ? "\t* " + string.Join("\n\t* ", Errors) : null;
        }

        public override void SoftwareUpdateSearchRequest(bool WaitingFroResponse)
        {
            // The checker is created once and reused by later requests.
            if (mSoftwareUpdateChecker == null)
                mSoftwareUpdateChecker = new SearchForSoftwareUpdates(mSelectionScreen, UpdateSoftware);
            mSoftwareUpdateChecker.SearchForUpdate(WaitingFroResponse);
        }

        /// <summary>
        /// Starts the separate Torridon Updater program, which is installed beside this one.
        /// </summary>
        public override void OpenUpdater()
        {
            // Application.StartupPath is the folder of the running executable, so the updater must
            // be installed beside it.
            string Updater = Path.Combine(Application.StartupPath, UPDATER_FILE);
            try
            {
                Process.Start(Updater);
            }
            catch (Exception Ex)
            {
                MessageBox.Show("Failed to start " + Updater + "\n" + Ex.Message, "Torridon Updater", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public override void ShowSettingsScreen(Form OriginalScreen)
        {
            // Only one settings window is open at a time, and a second request brings the open one
            // to the front.
            if (mSettingsScreenIsActive && mOpenSettingsScreen != null && !mOpenSettingsScreen.IsDisposed)
            {
                mOpenSettingsScreen.BringToFront();
                return;
            }
            mOpenSettingsScreen = new SettingsScreen();
            mOpenSettingsScreen.FormClosed += Settings_FormClosed;
            mSettingsScreenIsActive = true;
            // The window is shown modeless with the caller as owner, so it stays above that
            // screen.
            mOpenSettingsScreen.Show(OriginalScreen);
        }

        protected override void SetScreenSettings(object Type = null)
        {
            // Applies KeepOnTop and the current alias map to the selector.
            mSelectionScreen.TopMost = Settings.Default.KeepOnTop;
            MergeApplicationAliasSettings();
        }

        /// <summary>
        /// Writes every scannable type, in ScannableTypes order, as newline-joined enum names, the
        /// form that ConnectionPreferences parses.
        /// </summary>
        protected override void InitialiseConnectionPreferenceSetting()
        {
            List<string> Types = new List<string>();
            foreach (EnumeratedDeviceTarget.CommsType Type in SettingsScreen.ScannableTypes)
            {
                Types.Add(Type.ToString());
            }
            Settings.Default.ConnectionPreferences = string.Join("\n", Types);
            Settings.Default.Save();
        }

        protected override void MergeApplicationAliasSettings()
        {
            // The selector gets a fresh map parsed from the saved text, so later alias edits reach
            // it only when this runs again.
            mSelectionScreen.ModuleAliases = SettingsScreen.ReadPairs(Settings.Default.Aliases);
        }

        protected override void WndProc(ref Message m)
        {
            // WParam carries the event type, and other device-change events pass through without a
            // rescan.
            if (m.Msg == WM_DEVICECHANGE && (m.WParam.ToInt32() == DBT_DEVICEARRIVAL || m.WParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE))
            {
                UsbDeviceChange();
            }
            // The message always goes on to the base class so its default handling still runs.
            base.WndProc(ref m);
        }
    }
}
