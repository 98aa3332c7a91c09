/*
 * Keeps a tree grid of attached hardware devices in step with the latest device scan. RefreshGrid
 * clears the grid and draws the favourite devices first in bold grey. It then draws each attached
 * device as a top-level row or under its parent's row, and adds a placeholder row for each locked
 * USB or serial device. RefreshDeviceDisplay redraws the rows of one device in place, with
 * UpdateDeviceRow and CreateEnclosureRow filling the cells. Selection, expanded nodes and manually
 * chosen connections are stored by primary serial number, so they survive each rebuild. The
 * favourite and alias tables are read without null checks, so both setters must run before any
 * refresh that draws device rows.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Renmeza.Controls.TreeGrid;
using Renmeza.Torridon.LookAndFeel;
using Renmeza.Torridon.Devices;
using System.Windows;
using System.Drawing;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// Wraps one TreeGridView and owns all of its rows; column indices are cached once, and every
    /// cell is addressed through those indices.
    /// </summary>
    class PhysicalDeviceDisplay
    {
        /// <summary>
        /// Favourite column tooltips: a device that is not a favourite shows the action that would
        /// favourite it, and a favourite shows the action that would remove it.
        /// </summary>
        private const string NON_FAVOURITE_TIP = "Favourite Module";
        private const string FAVOURITE_TIP = "Un-Favourite Module";

        /// <summary>
        /// Last device list passed to RefreshGrid; setting FavouriteDevices redraws from it
        /// together with the last locked counts.
        /// </summary>
        private AttachedDevice[] mAttachedDeviceList;
        /// <summary>
        /// Connection description chosen by the user, keyed by primary serial number;
        /// RestoreListState puts it back into the connection cell after each rebuild.
        /// </summary>
        private Dictionary<string, string> mSelectedConnections;
        /// <summary>
        /// Primary serial numbers of the rows selected before a rebuild, filled by RecordListState
        /// and read by RestoreListState.
        /// </summary>
        private List<string> mSelectedDevices;
        /// <summary>
        /// Primary serial numbers of nodes the user expanded; each serial appears at most once.
        /// </summary>
        private List<string> mExpandedDevices;
        private TreeGridView mGrid;
        /// <summary>
        /// Favourite devices keyed by primary serial number; null until the setter runs, and every
        /// refresh reads it without a null check.
        /// </summary>
        private Dictionary<string, AttachedDevice> mFavouriteDevices;
        /// <summary>
        /// Local aliases keyed by primary serial number; null until its setter runs, and read while
        /// filling any device or enclosure row.
        /// </summary>
        private Dictionary<string, string> mModuleAlias;
        /// <summary>
        /// Raised whenever a row shows an error, update, incomplete or locked icon;
        /// SetColumnVisibility shows the update column from it.
        /// </summary>
        private bool mShowUpdatesColumn;
        /// <summary>
        /// True while rows are being created or filled, so a caller reading IgnorListEvents can
        /// tell these grid changes apart from the user's.
        /// </summary>
        private bool mIgnoreListEvents;
        /// <summary>
        /// When true, the next UpdateDeviceRow call shows the serial number even for a module of a
        /// multi-device enclosure; UpdateDeviceRow clears it after the serial cell, so it covers
        /// one row only.
        /// </summary>
        private bool mFavouriteNodeUpdating;
        /// <summary>
        /// True during the device loop of RefreshGrid, telling RefreshDeviceDisplay not to record a
        /// selection from the half-built grid.
        /// </summary>
        private bool mRefreshingGrid;

        /// <summary>
        /// Column indices cached by SyncColumnPositions; cells are addressed by these rather than
        /// by column name.
        /// </summary>
        private int mFavoutiteColumn;
        private int mUpdateColumn;
        private int mPrimarySerialColumn;
        private int mEnclosurePositionColumn;
        private int mTypeColumn;
        private int mConnectionColumn;
        private int mIpColumn;
        private int mNetBiosColumn;
        private int mAliasColumn;
        private int mPartNumberColumn;
        private int mFirmwareColumn;
        private int mSerialPortColumn;
        private int mFpgaColumn;

        /// <summary>
        /// Number of devices found in use elsewhere, each drawn as a placeholder row by
        /// RefreshGrid.
        /// </summary>
        private int mLockedUsbDevices;
        private int mLockedSerialDevices;

        /// <summary>
        /// Starts with an empty device list and empty state lists, and reads the column indices
        /// from the grid at once, so the grid's columns must already exist when this runs.
        /// </summary>
        internal PhysicalDeviceDisplay(TreeGridView List)
        {
            mAttachedDeviceList = new Renmeza.Torridon.Devices.AttachedDevice[0];
            mSelectedConnections = new Dictionary<string, string>();
            mSelectedDevices = new List<string>();
            mExpandedDevices = new List<string>();
            mGrid = List;
            mFavouriteDevices = null;
            mModuleAlias = null;
            mShowUpdatesColumn = false;
            mIgnoreListEvents = false;
            mFavouriteNodeUpdating = false;

            SyncColumnPositions();
        }

        /// <summary>
        /// True when any child of a top-level node reports IsSited; only the second level of the
        /// tree is checked, and the nodes are walked again on every read.
        /// </summary>
        internal bool PositionColumnVisibility
        {
            get 
            {
                foreach (TreeGridNode tm in mGrid.Nodes)
                {
                    if (tm.HasChildren)
                    {
                        foreach (TreeGridNode s in tm.Nodes)
                        {
                            if (s.IsSited)
                                return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the whole grid: favourites first, then each attached device, then the locked
        /// placeholders, then it restores selection, expansion and connection choices and fits the
        /// columns. Favourite rows are drawn grey and turn black only when RefreshDeviceDisplay
        /// finds the device attached with a connection.
        /// </summary>
        internal void RefreshGrid(Renmeza.Torridon.Devices.AttachedDevice[] DeviceList, int LockedUsbDevices, int LockedSerialDevices)
        {
            mAttachedDeviceList = DeviceList;
            mLockedUsbDevices = LockedUsbDevices;
            mLockedSerialDevices = LockedSerialDevices;
         
            // Selection must be recorded before the nodes are cleared, because clearing empties
            // the selection.
            RecordListState();

            // Clearing removes the favourite rows too; they are rebuilt from mFavouriteDevices on
            // every call.
            mGrid.Nodes.Clear();
            foreach (KeyValuePair<string, AttachedDevice> kv in mFavouriteDevices)
            {
                AttachedDevice FavouriteDevice = kv.Value;
                try
                {
                    TreeGridNodeCollection ParentCollection = mGrid.Nodes;
                    // Makes the favourite row show its serial even if the device is a module of a
                    // multi-device enclosure.
                    mFavouriteNodeUpdating = true;
                    //build the entry for this device
                    TreeGridNode myNode = null;
                    if (FavouriteDevice.IsEnclosure)
                    {
                        myNode = CreateEnclosureRow(FavouriteDevice, ParentCollection);
                    }
                    else
                    {
                        myNode = CreateDeviceRow(FavouriteDevice, ParentCollection);
                    }

                    // A new bold font built from the grid font marks favourite rows, and grey
                    // marks them as not yet matched to an attached device.
                    Font myFont = mGrid.Font;
                    myFont = new Font(myFont.FontFamily, myFont.Size, FontStyle.Bold);
                    myNode.DefaultCellStyle.Font = myFont;
                    myNode.DefaultCellStyle.ForeColor = Color.Gray;

                    // A favourite controller with no sub-devices but at least one connection gets
                    // a placeholder child so it can be expanded.
                    if (FavouriteDevice.IsController && FavouriteDevice.NumberOfSubDevices < 1 && FavouriteDevice.AvailableConnectionTypes.Count > 0)
                    {
                        AddDummyChild(myNode);
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("Failed to Display Favourite Module " + FavouriteDevice.IdentityInfo.PrimarySerialNumber + ":\n" + e.Message, "Error in Display", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            // Favourites refreshed in this loop keep the selection recorded above.
            mRefreshingGrid = true;
            // A parent must come earlier in the list than its sub-devices, because their rows go
            // under a row the parent already has in the grid; a missing parent ends in the message
            // box below.
            for (int DeviceCounter = 0; DeviceCounter < mAttachedDeviceList.Length; DeviceCounter++)
			{
                AttachedDevice DeviceToDisplay = mAttachedDeviceList[DeviceCounter];
                try
                {
                    // An attached favourite updates its existing favourite rows in place, with its
                    // children, instead of getting a second top-level row.
                    if (mFavouriteDevices.ContainsKey(DeviceToDisplay.IdentityInfo.PrimarySerialNumber) && !DeviceToDisplay.IsControllerSubDevice)
                    {
                        //means this is a favourite device and we need to update the favourite not add a new one
                        RefreshDeviceDisplay(DeviceToDisplay, Array.FindAll(mAttachedDeviceList, Child => DeviceToDisplay.Equals(Child.ParentDevice)));
                        // A favourite that is a module of a multi-device enclosure also falls
                        // through to get an ordinary row, so it appears twice.
                        if (!DeviceToDisplay.IdentityInfo.PartOfMultiDeviceEnclosure)
                            continue;
                    }

                    if (DeviceToDisplay.ParentDevice != null && mFavouriteDevices.ContainsKey(DeviceToDisplay.ParentDevice.IdentityInfo.PrimarySerialNumber))
                        continue; // drawn with its favourite parent above
                    TreeGridNodeCollection ParentCollection = mGrid.Nodes;
                    // Sub-devices go under RowsForDevice(parent)[0], the first matching row in
                    // grid order.
                    if (DeviceToDisplay.ParentDevice != null)//is a controller sub-module
                    {
                        //Displaying in the parent device's node
                        ParentCollection = RowsForDevice(DeviceToDisplay.ParentDevice)[0].Nodes;
                    }
                    //build the entry for this device
                    TreeGridNode myNode = null;
                    if (DeviceToDisplay.IsEnclosure)
                    {
                        myNode = CreateEnclosureRow(DeviceToDisplay, ParentCollection);
                    }
                    else
                    {
                        myNode = CreateDeviceRow(DeviceToDisplay, ParentCollection);
                    }

                    //add the 'rescan' row to the array controller
                    if (DeviceToDisplay.IsController && DeviceToDisplay.NumberOfSubDevices < 1)
                    {
                        // Unlike the favourite case above, this placeholder does not require any
                        // available connection.
                        AddDummyChild(myNode);
                    }                    
                }
                catch (Exception e)
                {
                    MessageBox.Show("Failed to Display Module " + DeviceToDisplay.IdentityInfo.PrimarySerialNumber + ":\n" + e.Message, "Error in Display", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
			}
            // Cleared once the device loop ends, so later single-device refreshes record the
            // selection again.
            mRefreshingGrid = false;
            // Locked rows carry no Tag, so RestoreListState, RowsForDevice and RowForValidDevice
            // all pass over them.
            for (int LockedDeviceCounter = 0; LockedDeviceCounter < mLockedUsbDevices; LockedDeviceCounter++)
            {
                CreateLockedDeviceRow("USB");
            }
            for (int LockedDeviceCounter = 0; LockedDeviceCounter < mLockedSerialDevices; LockedDeviceCounter++)
            {
                CreateLockedDeviceRow("Serial");
            }

            // Restore runs after all rows exist, so sub-device rows can be reselected and nodes
            // re-expanded.
            RestoreListState();
            SetColumnVisibility();
            ResizeDeviceColumns();
        }

        /// <summary>
        /// Updates every row that shows Device, which can be both its favourite row and an ordinary
        /// row, and rebuilds the children of an enclosure or controller from ChildDevices. A
        /// non-favourite device with no connections has its rows removed, and a device with no rows
        /// leaves the grid untouched.
        /// </summary>
        internal void RefreshDeviceDisplay(Renmeza.Torridon.Devices.AttachedDevice Device, AttachedDevice[] ChildDevices)
        {
            bool setFavouriteProperty = true;
            // The rows are rebuilt below, so the selection they get back is the one they have now.
            if (!mRefreshingGrid)
            {
                // Skipped during RefreshGrid, whose grid is being rebuilt and whose selection was
                // recorded before the clear.
                RecordListState();
            }
            List<TreeGridNode> DeviceRows = RowsForDevice(Device);
            //find the rows that describe this device. If there is no match, there is nothing to update
            if (DeviceRows.Count < 1)
            {
                return;
            }
            else if (Device.AvailableConnectionTypes.Count < 1 && !mFavouriteDevices.ContainsKey(Device.IdentityInfo.PrimarySerialNumber))
            {
                //this device was removed, as it is not favourite - so clean up the UI by purging this row:
                for (int i = DeviceRows.Count - 1; i >= 0; i--)
                {
                    // Rows are removed from the end of the list towards the start, each from its
                    // own parent's node collection; this path returns before selection and columns
                    // are restored.
                    DeviceRows[i].Parent.Nodes.Remove(DeviceRows[i]);
                }
                return;
            }
            else
            {
                foreach (TreeGridNode DeviceRow in DeviceRows)
                {
                    // A favourite that has a connection is drawn black, replacing the grey it was
                    // created with.
                    if (mFavouriteDevices.ContainsKey(Device.IdentityInfo.PrimarySerialNumber) && Device.AvailableConnectionTypes.Count > 0)
                    {
                        DeviceRow.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;
                    }


                    //update the non-scanning properties of this device (for example, its connection status)
                    mFavouriteNodeUpdating = setFavouriteProperty;
                    // Only the first row that RowsForDevice returns gets the favourite serial
                    // display; the flag is false for the rest. Example: a favourite enclosure
                    // module with rows returned as favourite then ordinary shows its serial on the
                    // first and a blank serial on the second.
                    setFavouriteProperty = false;
                    try
                    {
                        UpdateDeviceRow(Device, DeviceRow);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("Failed to Display Module " + Device.IdentityInfo.PrimarySerialNumber + ":\n" + e.Message, "Error in Display", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // A row that failed to fill keeps its old children.
                        continue;
                    }

                    //deal with any subdevices if required
                    if (Device.IsEnclosure || Device.IsController)
                    {
                        // Children are rebuilt from scratch on every update, which also drops any
                        // placeholder child added earlier.
                        DeviceRow.Nodes.Clear();
                        if (ChildDevices == null || ChildDevices.Length < 1)
                        {
                            AddDummyChild(DeviceRow);
                        }
                        else
                        {
                            foreach (AttachedDevice DeviceInList in ChildDevices)
                            {
                                // Children of an enclosure are drawn as enclosure rows, children
                                // of a controller as device rows.
                                if (Device.IsEnclosure)
                                {
                                    CreateEnclosureRow(DeviceInList, DeviceRow.Nodes);
                                }
                                else
                                {
                                    CreateDeviceRow(DeviceInList, DeviceRow.Nodes);
                                }
                            }
                        }
                    }
                }
            }
            //perform these checks regardless, as we may have removed the last update issue
            SetColumnVisibility();
            ResizeDeviceColumns();
            // Restored last, after the children have been recreated, so remembered expansions and
            // selections apply to the new child rows too.
            RestoreListState();
        }

        /// <summary>
        /// Fits columns to their content, gives any spare width to the type column, then lets the
        /// last visible column fill. Example: a grid 800 wide with margins 3 and 3 and visible
        /// columns summing to 600 uses 606, so the type column grows by 194.
        /// </summary>
        internal void ResizeDeviceColumns()
        {
            //this code simply resizes entire grid distribution. This algorithm is a bit stupid but it works

            //disable auto resizing
            foreach (DataGridViewColumn c in mGrid.Columns)
            {
                // Auto sizing is turned off first so the widths set below stay fixed; the last
                // visible column is switched back to Fill at the end.
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.NotSet;
            }

            //set all to a max of their content
            SetInitialWidth(mPrimarySerialColumn);
            SetInitialWidth(mEnclosurePositionColumn);
            SetInitialWidth(mTypeColumn);
            SetInitialWidth(mConnectionColumn);
            SetInitialWidth(mIpColumn);
            SetInitialWidth(mPartNumberColumn);
            SetInitialWidth(mAliasColumn);
            SetInitialWidth(mSerialPortColumn);
            SetInitialWidth(mNetBiosColumn);
            SetInitialWidth(mFirmwareColumn);
            SetInitialWidth(mFpgaColumn);

            //size the gaps:
            int gridWidth = mGrid.Width;
            // Margins count as used width, and hidden columns are left out of the sum.
            int leftMargin = mGrid.Margin.Left;
            int rightMargin = mGrid.Margin.Right;
            int gridWidthUsed = leftMargin + rightMargin;

            //compute the gap
            foreach (DataGridViewColumn Column in mGrid.Columns)
            {
                if (Column.Visible)
                    gridWidthUsed = gridWidthUsed + Column.Width;
            }
            int gapToFill = gridWidth - gridWidthUsed;

            //add gap width to type column
            if (gapToFill > 0)
            {
                // A zero or negative gap leaves the widths as they are.
                mGrid.Columns[mTypeColumn].Width += gapToFill;
            }

            //make the last column shrinkable then autosize it by fill
            DataGridViewColumn lastColumn = null;
            foreach (DataGridViewColumn Column in mGrid.Columns)
            {
                if (Column.Visible)
                    lastColumn = Column;
            }
            // Its current width becomes its minimum, so Fill can only widen it and never squeezes
            // it below its content.
            lastColumn.MinimumWidth = lastColumn.Width;
            lastColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }

        /// <summary>
        /// Returns every row in the grid's row collection whose Tag equals Device by
        /// AttachedDevice.Equals, in grid order, favourite copies included; placeholder and locked
        /// rows have no Tag and never match.
        /// </summary>
        private List<TreeGridNode> RowsForDevice(AttachedDevice Device)
        {
            List<TreeGridNode> DeviceRows = new List<TreeGridNode>();
            //find all nodes, included duplicated favourited ones that describe this device
            foreach (DataGridViewRow Row in mGrid.Rows)
            {
                AttachedDevice RowDevice = (AttachedDevice)Row.Tag;
                if (RowDevice != null && RowDevice.Equals(Device))
                {
                    DeviceRows.Add((TreeGridNode)Row);
                }
            }
            return DeviceRows;
        }

        /// <summary>
        /// Sets the update and position columns from mShowUpdatesColumn and
        /// PositionColumnVisibility, and resizes only when either visibility actually changed,
        /// since ResizeDeviceColumns sizes only visible columns.
        /// </summary>
        internal void SetColumnVisibility()
        {
            bool ResizeNeeded = false;
            if (mGrid.Columns[mUpdateColumn].Visible != mShowUpdatesColumn ||
                mGrid.Columns[mEnclosurePositionColumn].Visible != PositionColumnVisibility)
            {
                ResizeNeeded = true;
            }
            mGrid.Columns[mUpdateColumn].Visible = mShowUpdatesColumn;
            mGrid.Columns[mEnclosurePositionColumn].Visible = PositionColumnVisibility;
            if (ResizeNeeded)
                ResizeDeviceColumns();
        }

        /// <summary>
        /// True only for a row tagged with a device that is not an enclosure; placeholder, locked
        /// and enclosure rows give false.
        /// </summary>
        internal bool RowForValidDevice(int RowIndex)
        {
            AttachedDevice Device = (AttachedDevice)mGrid.Rows[RowIndex].Tag;
            if (Device == null)
                return false;

            if (Device.IsEnclosure)
                return false;
            return true;
        }

        /// <summary>
        /// Remembers the node's serial so RestoreListState re-expands it after a rebuild; the node
        /// must carry a device in its Tag, and a serial already listed is not added again.
        /// </summary>
        internal void NodeClickedToExpand(TreeGridNode ExpandingNode)
        {
            if (!(mExpandedDevices.Contains(((AttachedDevice)ExpandingNode.Tag).IdentityInfo.PrimarySerialNumber)))
            {
                mExpandedDevices.Add(((AttachedDevice)ExpandingNode.Tag).IdentityInfo.PrimarySerialNumber);
            }
        }

        /// <summary>
        /// Forgets the expansion; removing a serial that is not listed does nothing.
        /// </summary>
        internal void NodeClickedToContract(TreeGridNode ContractingNode)
        {
            mExpandedDevices.Remove(((AttachedDevice)ContractingNode.Tag).IdentityInfo.PrimarySerialNumber);
        }

        internal string NonFavouriteTip
        {
            get { return NON_FAVOURITE_TIP; }
        }

        internal string FavouriteTip
        {
            get { return FAVOURITE_TIP; }
        }

        /// <summary>
        /// Lets a caller tell changes made while rows are built apart from changes made by the
        /// user.
        /// </summary>
        internal bool IgnorListEvents
        {
            get { return mIgnoreListEvents; }
        }

        /// <summary>
        /// Caches each column's index by column name; it must run again whenever the grid's columns
        /// are added or removed, or the cached indices address the wrong cells.
        /// </summary>
        internal void SyncColumnPositions()
        {
            mFavoutiteColumn = mGrid.Columns["colFavourite"].Index;
            mUpdateColumn = mGrid.Columns["colUpdate"].Index;
            mPrimarySerialColumn = mGrid.Columns["colPrimarySerial"].Index;
            mEnclosurePositionColumn = mGrid.Columns["colEnclosurePosition"].Index;
            mTypeColumn = mGrid.Columns["colType"].Index;
            mConnectionColumn = mGrid.Columns["colConnection"].Index;
            mIpColumn = mGrid.Columns["colIP"].Index;
            mNetBiosColumn = mGrid.Columns["colNetBios"].Index;
            mSerialPortColumn = mGrid.Columns["colPort"].Index;
            mAliasColumn = mGrid.Columns["colAlias"].Index;
            mPartNumberColumn = mGrid.Columns["colPartNumber"].Index;
            mFirmwareColumn = mGrid.Columns["colFirmware"].Index;
            mFpgaColumn = mGrid.Columns["colFpga"].Index;
        }

        /// <summary>
        /// Replacing the favourites redraws the whole grid from the last device list and locked
        /// counts, so ModuleAlias must already be set if any row will be drawn.
        /// </summary>
        internal Dictionary<string, AttachedDevice> FavouriteDevices
        {
            set
            {
                mFavouriteDevices = value;
                RefreshGrid(mAttachedDeviceList, mLockedUsbDevices, mLockedSerialDevices);
            }
        }

        /// <summary>
        /// Stores the alias table only; rows pick it up on their next refresh.
        /// </summary>
        internal Dictionary<string, string> ModuleAlias
        {
            set
            {
                mModuleAlias = value;
            }
        }
        /// <summary>
        /// Stores or replaces the connection description chosen for a serial; RestoreListState
        /// applies it only while the device still offers that connection type.
        /// </summary>
        internal void ManualCommsSelected(string SerialNumber, string SelectedComms)
        {
            if (!(mSelectedConnections.ContainsKey(SerialNumber)))
            {
                mSelectedConnections.Add(SerialNumber, SelectedComms);
            }
            else
            {
                mSelectedConnections[SerialNumber] = SelectedComms;
            }
        }

        /// <summary>
        /// Forgets all manual connection choices; rows already shown keep their current values
        /// until the next rebuild.
        /// </summary>
        internal void ClearManualCommsSelection()
        {
            mSelectedConnections.Clear();
        }

        /// <summary>
        /// Forgets selection and expansion, but not manual connection choices, and redraws with no
        /// attached or locked devices, leaving only the favourite rows.
        /// </summary>
        internal void ClearDisplay()
        {
            mSelectedDevices.Clear();
            mExpandedDevices.Clear();
            RefreshGrid(new Renmeza.Torridon.Devices.AttachedDevice[0], 0, 0);
        }

        /// <summary>
        /// Adds an empty node to ParentCollection and fills it through UpdateDeviceRow, with list
        /// events flagged for the duration.
        /// </summary>
        private TreeGridNode CreateDeviceRow(AttachedDevice Device, TreeGridNodeCollection ParentCollection)
        {
            //create a datagridview entry for a device
            mIgnoreListEvents = true;
            TreeGridNode myNode = ParentCollection.Add();
            UpdateDeviceRow(Device, myNode);
            mIgnoreListEvents = false;
            return myNode;
        }

        /// <summary>
        /// An enclosure row holds only serial, favourite icon, name, part number and alias, and its
        /// connection cell is a plain text cell.
        /// </summary>
        private TreeGridNode CreateEnclosureRow(AttachedDevice Device, TreeGridNodeCollection ParentCollection)
        {
            mIgnoreListEvents = true;
            TreeGridNode myNode = ParentCollection.Add();

            //enclosure specific properties to display
            string EnclosureSerial;
            // A null serial is shown, and looked up in the favourite and alias tables, as UNKNOWN.
            if (Device.IdentityInfo.PrimarySerialNumber != null)
            {
                EnclosureSerial = Device.IdentityInfo.PrimarySerialNumber;
            }
            else
            {
                EnclosureSerial = "UNKNOWN";
            }
            myNode.Cells[mPrimarySerialColumn].Value = EnclosureSerial;
            if (mFavouriteDevices.ContainsKey(EnclosureSerial))
            {
                myNode.Cells[mFavoutiteColumn].Value = Resources.Favourite;
                myNode.Cells[mFavoutiteColumn].ToolTipText = FAVOURITE_TIP;
            }
            else
            {
                myNode.Cells[mFavoutiteColumn].Value = Resources.NotFavourite;
                myNode.Cells[mFavoutiteColumn].ToolTipText = NON_FAVOURITE_TIP;
            }
            myNode.Cells[mTypeColumn].Value = Device.IdentityInfo.Name;

            //enclosures dont have a connection type
            myNode.Cells[mConnectionColumn] = new DataGridViewTextBoxCell();
            myNode.Cells[mPartNumberColumn].Value = Device.IdentityInfo.PartNumber;
            // The alias gets a trailing space, as in UpdateDeviceRow, where it precedes a
            // bracketed device alias.
            if (mModuleAlias.ContainsKey(EnclosureSerial))
            {
                myNode.Cells[mAliasColumn].Value = mModuleAlias[EnclosureSerial] + " ";
            }

            // The Tag links the row to its device for RowsForDevice, RecordListState and
            // RestoreListState.
            myNode.Tag = Device;

            mIgnoreListEvents = false;
            return myNode;
        }

        /// <summary>
        /// Adds a top-level placeholder for a device in use elsewhere, labelled only with its
        /// connection type; it carries no Tag and shows UNKNOWN as its serial.
        /// </summary>
        private void CreateLockedDeviceRow(string ConnectionType)
        {
            mIgnoreListEvents = true;
            TreeGridNode myNode = mGrid.Nodes.Add();
            try
            {
                //the key locked properties
                myNode.Cells[mFavoutiteColumn].Value = Resources.Blank;
                myNode.Cells[mFavoutiteColumn].ToolTipText = "";
                myNode.Cells[mUpdateColumn].Value = Resources.Locked;
                myNode.Cells[mUpdateColumn].ToolTipText = "Device is Already in Use";
                // Any locked row forces the update column to show so the lock icon is visible.
                mShowUpdatesColumn = true;

                //generically assign an unknown device that will be fixed up after manual scan
                myNode.Cells[mPrimarySerialColumn].Value = "UNKNOWN";
                myNode.Cells[mTypeColumn].Value = "Locked Device";
                // A text cell replaces the connection cell so the connection type shows as plain
                // text.
                myNode.Cells[mConnectionColumn] = new DataGridViewTextBoxCell();
                myNode.Cells[mConnectionColumn].Value = ConnectionType;

                myNode.DefaultCellStyle.ForeColor = System.Drawing.Color.Gray;
            }
            catch (Exception e)
            {
                MessageBox.Show("Failed to Display Locked " + ConnectionType + " Module:\n" + e.Message, "Error in Display", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            mIgnoreListEvents = false;
        }

        /// <summary>
        /// Fills the device cells of Node from Device and tags the node with it; it serves both new
        /// rows and refreshed ones, so cells not written on a pass keep their old values.
        /// </summary>
        private void UpdateDeviceRow(AttachedDevice Device, TreeGridNode Node)
        {
            mIgnoreListEvents = true;
            string Alias = "";

            //array placement
            if (Device.IsControllerSubDevice && !Device.IsController)
            {
                // A module inside an array controller shows its array controller address as its
                // position; the device must have an ArrayController connection.
                Node.Cells[mEnclosurePositionColumn].Value = Device.AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.ArrayController].Address;
            }


            //favourite node
            if (!Device.IsControllerSubDevice)
            {
                // Only devices that are not controller sub-devices can be favourites; sub-devices
                // get a blank icon and no tip.
                if (mFavouriteDevices.ContainsKey(Device.IdentityInfo.PrimarySerialNumber))
                {
                    Node.Cells[mFavoutiteColumn].Value = Resources.Favourite;
                    Node.Cells[mFavoutiteColumn].ToolTipText = FAVOURITE_TIP;
                }
                else
                {
                    Node.Cells[mFavoutiteColumn].Value = Resources.NotFavourite;
                    Node.Cells[mFavoutiteColumn].ToolTipText = NON_FAVOURITE_TIP;
                }
            }
            else
            {
                //controller sub module
                Node.Cells[mFavoutiteColumn].Value = Resources.Blank;
                Node.Cells[mFavoutiteColumn].ToolTipText = "";
            }

            //update image
            if (Device.IdentificationErrors.Count > 0)
            {
                // One icon is shown, chosen in order: identification errors, then an available
                // update, then identified but incomplete information. If none applies the cell is
                // left as it was.
                Node.Cells[mUpdateColumn].Value = Resources.Error;
                Node.Cells[mUpdateColumn].ToolTipText = "Errors Occurred in Identification";
                mShowUpdatesColumn = true;
            }
            else if (Device.HasUpdateAvailable)
            {
                Node.Cells[mUpdateColumn].Value = Resources.UpdateIcon;
                Node.Cells[mUpdateColumn].ToolTipText = "Download Update";
                mShowUpdatesColumn = true;
            }
            else if (Device.IdentityInfo.HasBeenIdentified && !Device.HasCompleteInformation)
            {
                Node.Cells[mUpdateColumn].Value = Resources.IncompleteDevice;
                Node.Cells[mUpdateColumn].ToolTipText = "Device has Incomplete Information";
                mShowUpdatesColumn = true;
            }


            //primary serial
            string SerialNumToDisplay;
            // Modules of a multi-device enclosure show a blank serial under their enclosure,
            // except on the favourite row being drawn.
            if (Device.IdentityInfo.PartOfMultiDeviceEnclosure && !mFavouriteNodeUpdating)
            {
                SerialNumToDisplay = "";
            }
            else
            {
                SerialNumToDisplay = Device.IdentityInfo.PrimarySerialNumber;
            }
            Node.Cells[mPrimarySerialColumn].Value = SerialNumToDisplay;
            // Cleared here so the flag applies to this one row only.
            mFavouriteNodeUpdating = false;

            //module position
            if (Device.IdentityInfo.PartOfMultiDeviceEnclosure)
            {
                Node.Cells[mEnclosurePositionColumn].Value = Device.IdentityInfo.EnclosurePosition;
            }

            //name
            Node.Cells[mTypeColumn].Value = Device.IdentityInfo.Name;
            // Bootload mode appends a marker to the name, so a name X becomes X [BOOTLOAD MODE].
            if (Device.DeviceMode == DeviceModes.BootLoad)
            {
                Node.Cells[mTypeColumn].Value += " [BOOTLOAD MODE]";
            }

            //ip
            Node.Cells[mIpColumn].Value = Device.IpAddress;

            //part number
            Node.Cells[mPartNumberColumn].Value = Device.IdentityInfo.PartNumber;

            //Serial Port
            if (Device.AvailableConnectionTypes.ContainsKey(EnumeratedDeviceTarget.CommsType.Serial))
            {
                Node.Cells[mSerialPortColumn].Value = Device.AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.Serial].SerialPort;
            }

            //Alias
            if (SerialNumToDisplay == "")
            {
                // The alias lookup always uses the primary serial number, even when the serial
                // cell was left blank.
                SerialNumToDisplay = Device.IdentityInfo.PrimarySerialNumber;
            }
            if (mModuleAlias.ContainsKey(SerialNumToDisplay))
            {
                Alias = mModuleAlias[SerialNumToDisplay] + " ";
            }

            // The device's own alias is appended in brackets unless it is blank or NOT SET in any
            // letter case. Example: local alias Rig and device alias bench give Rig [bench]; with
            // no local alias the cell reads [bench].
            if (!string.IsNullOrWhiteSpace(Device.IdentityInfo.Alias)
                && !Device.IdentityInfo.Alias.Equals("NOT SET", StringComparison.InvariantCultureIgnoreCase))
            {
                Alias = Alias + "[" + Device.IdentityInfo.Alias + "]";
            }
            Node.Cells[mAliasColumn].Value = Alias;

            //Netbios
            Node.Cells[mNetBiosColumn].Value = Device.IdentityInfo.NetBios;

            //firmware
            Node.Cells[mFirmwareColumn].Value = Device.IdentityInfo.FirmwareVer;

            //fpga
            if (Device.IdentityInfo.FpgaNumbers != null && Device.IdentityInfo.FpgaNumbers.Count > 0)
            {
                // Only the first FPGA entry is shown; no entries give a dash.
                Node.Cells[mFpgaColumn].Value = Device.IdentityInfo.FpgaNumbers[0].FpgaVersion.ToString();
            }
            else
            {
                Node.Cells[mFpgaColumn].Value = "-";
            }

            //save the device hash to this item
            Node.Tag = Device;

            //get the connection combo box
            try
            {
                DataGridViewTextBoxCell blankCell = new DataGridViewTextBoxCell();

                //extract the enumeration values and build the array
                EnumeratedDeviceTarget.CommsType[] Connections = new EnumeratedDeviceTarget.CommsType[Device.AvailableConnectionTypes.Keys.Count];
                // Dictionary key order decides the combo entries and which connection becomes the
                // default.
                Device.AvailableConnectionTypes.Keys.CopyTo(Connections, 0);

                string Type;
                bool isComboBox;
                // The returned cell is used only when there are at least two connection types;
                // otherwise a plain text cell shows the single description or an empty string.
                DataGridViewComboBoxCell Combo = CreateComboBox(Connections, out Type, out isComboBox);
                if (isComboBox)
                {
                    Node.Cells[mConnectionColumn] = Combo;
                }
                else
                {
                    Node.Cells[mConnectionColumn] = blankCell;
                }
                // The value is the first entry, which is in the combo's list; RestoreListState
                // later replaces it with a remembered manual choice.
                Node.Cells[mConnectionColumn].Value = Type;
            }
            catch (Exception e)
            {
                MessageBox.Show("Failed to Display Connections for " + Device.IdentityInfo.PrimarySerialNumber + ":\n" + e.Message, "Error in Display", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }



            mIgnoreListEvents = false;
        }

        /// <summary>
        /// Turns the available connection types into a cell value. None gives an empty Type, and
        /// one gives its description without a combo. Two or more give a flat combo of
        /// descriptions, with a tooltip joining them by commas and the first as the default.
        /// Example: types A and B give entries A and B, tooltip "A, B" and Type A.
        /// </summary>
        private DataGridViewComboBoxCell CreateComboBox(EnumeratedDeviceTarget.CommsType[] DeviceConnectionOption, out string Type, out bool isComboBox)
        {
            DataGridViewComboBoxCell CommsCell = new DataGridViewComboBoxCell();
            Type = "";
            isComboBox = true;
            string toolTipString = null;


            //determine number of entries available
            if (DeviceConnectionOption.Length < 1)
            {
                //no available connections
                isComboBox = false;
                Type = "";
            }
            else if (DeviceConnectionOption.Length == 1)
            {
                //no combo box needed
                isComboBox = false;
                Type = EnumHandler.GetDescriptionFromEnum(DeviceConnectionOption[0]);
            }
            else
            {
                //build a string of all the entries
                List<string> ConnectionList = new List<string>();
                foreach (EnumeratedDeviceTarget.CommsType c in DeviceConnectionOption)
                {
                    String connectionDescription = EnumHandler.GetDescriptionFromEnum(c);
                    ConnectionList.Add(connectionDescription);
                    if (toolTipString == null)
                    {
                        toolTipString = connectionDescription;
                    }
                    else
                    {
                        toolTipString = toolTipString + ", "+ connectionDescription;
                    }
                }

                //create the cell
                if (ConnectionList.Count == 0)
                {
                    MessageBox.Show("Failed to load available connection types", "List Error");
                    return null;
                }
                CommsCell.DataSource = ConnectionList;
                CommsCell.ToolTipText = toolTipString;
                Type = ConnectionList[0];
            }

            //remove the button style
            CommsCell.FlatStyle = FlatStyle.Flat;

            return CommsCell;
        }

        private void SetInitialWidth(int ColumnIndex)
        {
            //the grid sometimes crashes if we resize while there are no entries (renders singlethread mode unusable). 
            //Its unclear if  "AutoResizeColumn" is asynchronous, so just block access as cant get the Columns[Index].Visibility to work in singlethread mode. 
            if (!mGrid.Columns[ColumnIndex].Visible)
                return;
            // Any failure from the grid is swallowed, leaving the column at its previous width.
            try
            {
                mGrid.AutoResizeColumn(ColumnIndex, DataGridViewAutoSizeColumnMode.AllCells);
            }
            catch { }
        }

        /// <summary>
        /// Adds an untagged placeholder child so the parent node can be expanded; its text depends
        /// on whether the parent's sub-device scan has run. The parent node must be tagged with a
        /// device.
        /// </summary>
        private void AddDummyChild(TreeGridNode ParentNode)
        {
            AttachedDevice parentDevice = (AttachedDevice)ParentNode.Tag;
            TreeGridNode subScanNode = ParentNode.Nodes.Add();
            if (!parentDevice.HasBeenScannedForSubDevices)
            {
                subScanNode.Cells[mPrimarySerialColumn].Value = "Scanning...";
                // The connection cell is replaced with a text cell so the placeholder shows no
                // empty combo.
                subScanNode.Cells[mConnectionColumn] = new DataGridViewTextBoxCell();
            }
            else
            {
                subScanNode.Cells[mPrimarySerialColumn].Value = "No Sub-Devices";
                subScanNode.Cells[mTypeColumn].Value = "Click to Rescan";
                subScanNode.Cells[mConnectionColumn] = new DataGridViewTextBoxCell();
            }
        }

        /// <summary>
        /// Replaces the remembered selection with the serials of the currently selected tagged
        /// rows; untagged placeholder and locked rows are skipped.
        /// </summary>
        private void RecordListState()
        {
            mSelectedDevices.Clear();
            foreach (DataGridViewRow tr in mGrid.SelectedRows)
            {
                if (tr.Tag != null)
                {
                    mSelectedDevices.Add(((AttachedDevice)tr.Tag).IdentityInfo.PrimarySerialNumber);
                }
            }
        }

        /// <summary>
        /// Reapplies remembered state to every tagged row whose serial is not UNKNOWN. A device
        /// shown twice, as favourite and ordinary row, is selected in both.
        /// </summary>
        private void RestoreListState()
        {
            // Selection is cleared first so only remembered devices end up selected.
            mGrid.ClearSelection();
            foreach (DataGridViewRow tr in mGrid.Rows)
            {
                AttachedDevice Device = (AttachedDevice)tr.Tag;
                if (Device == null)
                    continue;
                string SerialNumber = Device.IdentityInfo.PrimarySerialNumber;
                if (SerialNumber == "UNKNOWN")
                    continue;

                if (mSelectedDevices.Contains(SerialNumber))
                {
                    tr.Selected = true;
                }

                // Expansion is restored only for devices that currently have a connection, and
                // only if the node is not already open.
                if (mExpandedDevices.Contains(SerialNumber) && Device.AvailableConnectionTypes.Count > 0 && !(((TreeGridNode)tr).IsExpanded))
                {
                    ((TreeGridNode)tr).Expand();
                }

                // A remembered choice is turned back into a connection type from its description
                // and applied only if the device still offers that type; otherwise the cell keeps
                // its default.
                if (mSelectedConnections.ContainsKey(SerialNumber) &&
                    Device.AvailableConnectionTypes.ContainsKey(EnumHandler.GetEnumFormDescription<EnumeratedDeviceTarget.CommsType>(mSelectedConnections[SerialNumber])))
                {
                    tr.Cells[mConnectionColumn].Value = mSelectedConnections[SerialNumber];
                }
            }
        }
    }
}
