/*
 * Shows the modules that a LocateDevices scan finds in a tree grid, the demo modules in a list
 * that takes the grid's place, and the results of update searches, and passes the user's choices
 * to the controller. Scan callbacks only set a volatile flag, and a UI-thread timer redraws the
 * whole grid when it sees that flag, so many reports become one redraw every 250 ms at most.
 * Favourite serial numbers are stored in the settings as newline-separated text. They are rebuilt
 * into a dictionary that this form and PhysicalDeviceDisplay share by reference. Work that must
 * touch controls from other threads goes through RunOnUiThread, which needs the window handle that
 * the constructor creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Renmeza.Controls.TreeGrid;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.LookAndFeel;
using Renmeza.Torridon.ModuleSelector.Properties;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// The main window: the controller's toolbar, the grid of found modules drawn by
    /// PhysicalDeviceDisplay, and the demo list. The locator's events arrive on scan threads and
    /// are redrawn here on the UI thread.
    /// </summary>
    public class ModuleSelectorScreen : Form
    {
        private ControllerAbstract mController;
        private LocateDevices mLocator;
        private PhysicalDeviceDisplay mDisplay;
        private TreeGridView mGrid;
        private ListBox mDemoList;
        private ToolStripStatusLabel mStatus;
        private Timer mRedrawTimer;
        /// <summary>
        /// Keyed by primary serial number. Each value is the found top-level module, or a
        /// placeholder that holds only the serial. The same instance is given to
        /// mDisplay.FavouriteDevices, so RedrawDeviceList updates the values in place and the
        /// display sees the change.
        /// </summary>
        private Dictionary<string, AttachedDevice> mFavourites;
        /// <summary>
        /// Volatile because scan threads set it while the timer tick reads and clears it on the UI
        /// thread.
        /// </summary>
        private volatile bool mDeviceChangesWereMade;
        private bool mDoNotReload;

        public ModuleSelectorScreen(ControllerAbstract Controller, LocateDevices Locator, ToolStripItem[] ToolbarItems)
        {
            mController = Controller;
            mLocator = Locator;

            this.Text = "Torridon Terminal - Module Selector";
            this.ClientSize = new Size(1180, 440);
            this.StartPosition = FormStartPosition.CenterScreen;

            ToolStrip Toolbar = new ToolStrip();
            Toolbar.Items.AddRange(ToolbarItems);

            mGrid = new TreeGridView()
            {
                Dock = DockStyle.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AllowUserToResizeRows = false,
                BackgroundColor = SystemColors.Window
            };
            // Other methods look up these column names as strings (colConnection, colType,
            // colPrimarySerial, colFavourite, colUpdate, colAlias), so renaming a column breaks
            // those lookups.
            AddImageColumn("colFavourite", "");
            AddImageColumn("colUpdate", "");
            AddTextColumn("colPrimarySerial", "Serial Number");
            AddTextColumn("colEnclosurePosition", "Position");
            AddTextColumn("colType", "Type");
            // Connection is the only editable column, and user edits to it reach
            // Grid_CellValueChanged.
            AddTextColumn("colConnection", "Connection").ReadOnly = false;
            AddTextColumn("colIP", "IP Address");
            AddTextColumn("colNetBios", "NetBIOS");
            AddTextColumn("colPort", "Port");
            AddTextColumn("colAlias", "Alias");
            AddTextColumn("colPartNumber", "Part Number");
            AddTextColumn("colFirmware", "Firmware");
            AddTextColumn("colFpga", "CPLD");
            mGrid.CellDoubleClick += Grid_CellDoubleClick;
            mGrid.CellClick += Grid_CellClick;
            mGrid.CellValueChanged += Grid_CellValueChanged;
            mGrid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                // Commits the edit as soon as the cell becomes dirty, so CellValueChanged fires at
                // once instead of when the user leaves the cell.
                if (mGrid.IsCurrentCellDirty)
                    mGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Grid data errors are discarded instead of raising an exception.
            mGrid.DataError += (s, e) => e.ThrowException = false;
            // An empty image cell shows the blank image, not the "missing image" cross.
            mGrid.CellFormatting += (s, e) =>
            {
                if (e.Value == null && e.ColumnIndex >= 0 && mGrid.Columns[e.ColumnIndex] is DataGridViewImageColumn)
                {
                    e.Value = Resources.Blank;
                    e.FormattingApplied = true;
                }
            };
            mGrid.NodeExpanded += (s, e) =>
            {
                // Nodes without a Tag are placeholder rows, so only device nodes go to the
                // display; column visibility is recomputed after every expand or collapse.
                if (e.Node.Tag != null)
                    mDisplay.NodeClickedToExpand(e.Node);
                mDisplay.SetColumnVisibility();
            };
            mGrid.NodeCollapsed += (s, e) =>
            {
                if (e.Node.Tag != null)
                    mDisplay.NodeClickedToContract(e.Node);
                mDisplay.SetColumnVisibility();
            };

            mDemoList = new ListBox() { Dock = DockStyle.Fill, Visible = false, IntegralHeight = false };
            mDemoList.DoubleClick += DemoList_DoubleClick;

            StatusStrip Status = new StatusStrip();
            mStatus = new ToolStripStatusLabel();
            Status.Items.Add(mStatus);

            // The fill controls are added before the toolbar and status strip, so they take only
            // the space left once those strips have docked.
            this.Controls.Add(mGrid);
            this.Controls.Add(mDemoList);
            this.Controls.Add(Toolbar);
            this.Controls.Add(Status);

            // The display must exist before LoadFavourites, which assigns
            // mDisplay.FavouriteDevices; aliases stay empty until ModuleAliases is set.
            mDisplay = new PhysicalDeviceDisplay(mGrid);
            mDisplay.ModuleAlias = new Dictionary<string, string>();
            LoadFavourites();
            // The handle exists from the start so that scan threads can always marshal to it.
            IntPtr Handle = this.Handle;

            // A Windows Forms timer ticks on the UI thread. The flag is cleared before the redraw,
            // so a change reported during the redraw starts another one on the next tick.
            mRedrawTimer = new Timer() { Interval = 250 };
            mRedrawTimer.Tick += (s, e) =>
            {
                if (mDeviceChangesWereMade)
                {
                    mDeviceChangesWereMade = false;
                    RedrawDeviceList();
                }
            };
            mRedrawTimer.Start();
        }

        private void AddImageColumn(string Name, string Header)
        {
            DataGridViewImageColumn Column = new DataGridViewImageColumn() { Name = Name, HeaderText = Header, Width = 24, ReadOnly = true };
            // NullValue, together with the CellFormatting handler, makes empty image cells show
            // the blank image.
            Column.DefaultCellStyle.NullValue = Resources.Blank;
            mGrid.Columns.Add(Column);
        }

        private DataGridViewColumn AddTextColumn(string Name, string Header)
        {
            // Sorting is turned off so that the row order PhysicalDeviceDisplay builds for the
            // tree is kept.
            DataGridViewTextBoxColumn Column = new DataGridViewTextBoxColumn() { Name = Name, HeaderText = Header, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable };
            mGrid.Columns.Add(Column);
            return Column;
        }

        internal TreeGridView Grid
        {
            get { return mGrid; }
        }

        internal PhysicalDeviceDisplay Display
        {
            get { return mDisplay; }
        }

        public bool DoNotReload
        {
            set { mDoNotReload = value; }
        }

        public bool DeviceChangesWereMade
        {
            set { mDeviceChangesWereMade = value; }
        }

        public bool IsInDemoMode
        {
            get { return mDemoList.Visible; }
        }

        /// <summary>
        /// Redraws at once, so set it only from the UI thread, because RedrawDeviceList touches the
        /// grid and status label.
        /// </summary>
        internal Dictionary<string, string> ModuleAliases
        {
            set
            {
                mDisplay.ModuleAlias = value;
                RedrawDeviceList();
            }
        }

        /// <summary>
        /// The connected modules of the selected rows.
        /// </summary>
        internal List<AttachedDevice> SelectedDevices
        {
            get
            {
                List<AttachedDevice> Devices = new List<AttachedDevice>();
                foreach (DataGridViewRow Row in mGrid.SelectedRows)
                {
                    // A row counts only if the display calls it a valid device and the module has
                    // at least one connection type. The Contains check keeps a device out of the
                    // list twice, so two selected rows tagged with the same device give one entry.
                    if (mDisplay.RowForValidDevice(Row.Index) && ((AttachedDevice)Row.Tag).AvailableConnectionTypes.Count > 0 && !Devices.Contains((AttachedDevice)Row.Tag))
                        Devices.Add((AttachedDevice)Row.Tag);
                }
                return Devices;
            }
        }

        /// <summary>
        /// Sets each selected module to the connection that its row shows.
        /// </summary>
        internal void UseShownConnections()
        {
            foreach (DataGridViewRow Row in mGrid.SelectedRows)
            {
                // Convert.ToString turns a null cell into an empty string, so rows with no
                // connection shown are skipped.
                string Connection = Convert.ToString(Row.Cells["colConnection"].Value);
                if (mDisplay.RowForValidDevice(Row.Index) && Connection != "")
                    ((AttachedDevice)Row.Tag).ChangeConnectionType(EnumHandler.GetEnumFormDescription<EnumeratedDeviceTarget.CommsType>(Connection));
            }
        }

        /// <summary>
        /// Clears the grid and scans the connection types of the saved preferences, including the
        /// saved LAN addresses. Found modules are drawn as the scan reports them.
        /// </summary>
        public void LoadPhysicalDeviceList()
        {
            // While DoNotReload is set, the grid and the found devices are left as they are.
            if (mDoNotReload)
                return;
            mDisplay.ClearDisplay();
            // Stops the running scans and clears the old results before the new scan, so stale
            // modules never mix into it. Favourites are reloaded after the clear, so every
            // favourite is a placeholder until the scan finds it again.
            mLocator.StopScans(false);
            mLocator.ClearAllFoundDevices();
            LoadFavourites();
            mLocator.LanAddresses = SettingsScreen.ReadList(Settings.Default.LanAddresses);
            List<string> Errors;
            mLocator.ScanForDevices(out Errors, SettingsScreen.ConnectionPreferences);
            // Any start-up errors from ScanForDevices are joined into the status text; otherwise
            // "Scanning..." is shown until the next redraw replaces it with the count.
            mStatus.Text = Errors.Count > 0 ? string.Join("; ", Errors) : "Scanning...";
            mDeviceChangesWereMade = true;
        }

        /// <summary>
        /// Rebuilds the whole grid from the locator's devices, keeping selection and expansion.
        /// </summary>
        private void RedrawDeviceList()
        {
            List<AttachedDevice> Found = mLocator.FoundDevices;
            // Loops over a copy of the keys because assigning through the indexer while
            // enumerating the dictionary itself can invalidate the enumerator.
            foreach (string Serial in new List<string>(mFavourites.Keys))
            {
                mFavourites[Serial] = FindDevice(Found, Serial) ?? AbsentDevice(Serial);
            }
            // Passes an array snapshot of the found list, together with the locked USB and serial
            // ports.
            mDisplay.RefreshGrid(Found.ToArray(), mLocator.LockedUsbPorts, mLocator.LockedSerialPorts);
            mStatus.Text = Found.Count + " module(s) found";
        }

        private static AttachedDevice FindDevice(List<AttachedDevice> Devices, string SerialNumber)
        {
            foreach (AttachedDevice Device in Devices)
            {
                // Controller sub-devices are skipped, so a favourite matches only a top-level
                // module, and the first match wins.
                if (SerialNumber.Equals(Device.IdentityInfo.PrimarySerialNumber) && !Device.IsControllerSubDevice)
                    return Device;
            }
            return null;
        }

        /// <summary>
        /// Builds the favourites from the saved serial numbers: the found module when there is one,
        /// else a module with no connections that shows only its serial number.
        /// </summary>
        private void LoadFavourites()
        {
            List<AttachedDevice> Found = mLocator.FoundDevices;
            mFavourites = new Dictionary<string, AttachedDevice>();
            foreach (string Serial in SettingsScreen.ReadList(Settings.Default.Favourites))
            {
                mFavourites[Serial] = FindDevice(Found, Serial) ?? AbsentDevice(Serial);
            }
            mDisplay.FavouriteDevices = mFavourites;
        }

        private static AttachedDevice AbsentDevice(string SerialNumber)
        {
            AttachedDevice Absent = new AttachedDevice(null);
            Absent.IdentityInfo.PrimarySerialNumber = SerialNumber;
            return Absent;
        }

        private void ToggleFavourite(AttachedDevice Device)
        {
            List<string> Favourites = SettingsScreen.ReadList(Settings.Default.Favourites);
            string Serial = Device.IdentityInfo.PrimarySerialNumber;
            // Remove returns false when the serial was not saved, so the serial is added instead.
            // For example, "A\nB" becomes "A" when B is toggled, and "A\nB\nC" when C is toggled.
            if (!Favourites.Remove(Serial))
                Favourites.Add(Serial);
            Settings.Default.Favourites = string.Join("\n", Favourites);
            Settings.Default.Save();
            // Rebuilds the dictionary from the saved list and redraws, so the star column follows
            // the settings.
            LoadFavourites();
            RedrawDeviceList();
        }

        internal void Grid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks report an index of -1 and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            TreeGridNode Node = (TreeGridNode)mGrid.Rows[e.RowIndex];
            AttachedDevice Device = (AttachedDevice)Node.Tag;
            string Column = mGrid.Columns[e.ColumnIndex].Name;
            if (Device == null)
            {
                // The only active placeholder is "Click to Rescan" under a device parent. It
                // rescans that controller's sub-devices, puts the error or "Scanning..." in the
                // serial column and blanks the type, so a second click does not start another
                // rescan.
                if ("Click to Rescan".Equals(Node.Cells["colType"].Value) && Node.Parent != null && Node.Parent.Tag != null)
                {
                    string Error;
                    mLocator.SearchForControllerSubDevices((AttachedDevice)Node.Parent.Tag, true, out Error);
                    Node.Cells["colPrimarySerial"].Value = Error ?? "Scanning...";
                    Node.Cells["colType"].Value = "";
                }
                return;
            }
            // Sub-devices cannot be favourites, which matches FindDevice ignoring them.
            if (Column == "colFavourite" && !Device.IsControllerSubDevice)
            {
                ToggleFavourite(Device);
            }
            else if (Column == "colUpdate")
            {
                // Identification errors take priority; the update is downloaded only for a module
                // that was identified without errors.
                if (Device.IdentificationErrors.Count > 0)
                {
                    MessageBox.Show(this, string.Join("\n", Device.IdentificationErrors), "Identification Errors", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (Device.HasUpdateAvailable)
                {
                    ControllerAbstract.DownloadUpdateFile(Device);
                }
            }
            else if (Column == "colAlias")
            {
                mController.ShowAliasSettings(Device.IdentityInfo.PrimarySerialNumber);
            }
        }

        internal void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A double-click on a row header has ColumnIndex -1 and still opens the module. The
            // three columns with their own single-click actions do not open it.
            if (e.RowIndex < 0 || !mDisplay.RowForValidDevice(e.RowIndex))
                return;
            string Column = e.ColumnIndex < 0 ? "" : mGrid.Columns[e.ColumnIndex].Name;
            if (Column == "colFavourite" || Column == "colUpdate" || Column == "colAlias")
                return;
            DataGridViewRow Row = mGrid.Rows[e.RowIndex];
            OpenDevice((AttachedDevice)Row.Tag, Convert.ToString(Row.Cells["colConnection"].Value));
        }

        /// <summary>
        /// Opens the module with the connection named in its row.
        /// </summary>
        private void OpenDevice(AttachedDevice Device, string Connection)
        {
            // With no connection types or an empty connection cell, the user is told the module is
            // not connected and nothing is opened.
            if (Device.AvailableConnectionTypes.Count < 1 || string.IsNullOrEmpty(Connection))
            {
                MessageBox.Show(this, Device.IdentityInfo.PrimarySerialNumber + " is not connected", "Module Not Connected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            mController.PhysicalDeviceSelected(Device, EnumHandler.GetEnumFormDescription<EnumeratedDeviceTarget.CommsType>(Connection));
        }

        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Changes are not forwarded while mDisplay.IgnorListEvents is set, or when they come
            // from any column other than Connection. The choice is passed on by serial number.
            if (e.RowIndex < 0 || mDisplay.IgnorListEvents || mGrid.Columns[e.ColumnIndex].Name != "colConnection")
                return;
            AttachedDevice Device = (AttachedDevice)mGrid.Rows[e.RowIndex].Tag;
            if (Device != null)
                mDisplay.ManualCommsSelected(Device.IdentityInfo.PrimarySerialNumber, Convert.ToString(mGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value));
        }

        /// <summary>
        /// Shows the demo list in place of the grid, or the grid again.
        /// </summary>
        internal void ShowDemoList(bool Show)
        {
            // The list is filled once, on first show, with one entry per revision; a demo with
            // revisions "A" and "B" gives two entries.
            if (Show && mDemoList.Items.Count == 0)
            {
                foreach (AttachedDemoDevice Demo in mController.LoadDemoDevices())
                {
                    foreach (string Revision in Demo.Revisions)
                    {
                        mDemoList.Items.Add(new DemoEntry(Demo, Revision));
                    }
                }
            }
            mDemoList.Visible = Show;
            mGrid.Visible = !Show;
        }

        private void DemoList_DoubleClick(object sender, EventArgs e)
        {
            DemoEntry Entry = mDemoList.SelectedItem as DemoEntry;
            if (Entry != null)
                mController.DemoDeviceSelected(Entry.Device, Entry.Revision);
        }

        private class DemoEntry
        {
            internal AttachedDemoDevice Device;
            internal string Revision;

            internal DemoEntry(AttachedDemoDevice Device, string Revision)
            {
                this.Device = Device;
                this.Revision = Revision;
            }

            public override string ToString()
            {
                // The ListBox shows this text for each entry.
                return Device.Name + "   " + Device.PartNumber + "   revision " + Revision;
            }
        }

        public void DeviceHasChanged(AttachedDevice Device)
        {
            // Only sets the flag, so it can be called from any thread; the redraw happens on the
            // next timer tick.
            mDeviceChangesWereMade = true;
        }

        public void ControllerSubDevicesChanged(AttachedDevice Controller, AttachedDevice[] SubDevices)
        {
            // The sub-device rows are refreshed on the UI thread, and the flag also schedules a
            // full redraw.
            RunOnUiThread(() => mDisplay.RefreshDeviceDisplay(Controller, SubDevices));
            mDeviceChangesWereMade = true;
        }

        /// <summary>
        /// Marks the module as having an update and redraws its row.
        /// </summary>
        public void DeviceUpdateWasFound(string PrimarySerialNumber)
        {
            // Takes the first found device with the matching serial; an unknown serial is ignored.
            // Children are passed only for controllers and enclosures.
            AttachedDevice Device = mLocator.FoundDevices.Find(d => PrimarySerialNumber.Equals(d.IdentityInfo.PrimarySerialNumber));
            if (Device == null)
                return;
            Device.HasUpdateAvailable = true;
            RunOnUiThread(() => mDisplay.RefreshDeviceDisplay(Device, Device.IsController || Device.IsEnclosure ? mLocator.FindChildren(Device) : null));
        }

        public void DeviceUpdateResults(Dictionary<string, string> Updates, Dictionary<string, string> Errors, List<string> NoInfo, int UpToDateCount, bool WaitingForResults, SearchForModuleUpdates Source)
        {
            // The summary is built only when a caller is waiting for it. For example, the update
            // entry "X" → "2" adds the line "X: 2", and the count ends the message.
            if (WaitingForResults)
            {
                string Message = "";
                foreach (KeyValuePair<string, string> Update in Updates)
                    Message += Update.Key + ": " + Update.Value + "\n";
                foreach (KeyValuePair<string, string> Error in Errors)
                    Message += Error.Key + ": Error:" + Error.Value + "\n";
                if (NoInfo.Count > 0)
                    Message += "No update information for: " + string.Join(", ", NoInfo) + "\n";
                Message += UpToDateCount + " module(s) up to date";
                // BeginInvoke lets this callback return without waiting for the user to close the
                // box.
                RunOnUiThread(() => MessageBox.Show(this, Message, "Module Updates", MessageBoxButtons.OK, MessageBoxIcon.Information));
            }
            // The search source is disposed whether or not a message was shown.
            Source.Dispose();
        }

        public void DeviceUpdateScanFailed(string Message, bool WaitingForResults, SearchForModuleUpdates Source)
        {
            if (WaitingForResults)
                RunOnUiThread(() => MessageBox.Show(this, Message, "Module Update Search Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning));
            Source.Dispose();
        }

        private void RunOnUiThread(Action Work)
        {
            // On the UI thread the work runs inline. From other threads it is queued with
            // BeginInvoke without blocking, which needs the handle created in the constructor.
            if (this.InvokeRequired)
                this.BeginInvoke(Work);
            else
                Work();
        }
    }
}
