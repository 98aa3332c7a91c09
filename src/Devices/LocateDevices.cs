/*
 * Discovers modules and keeps the shared list of found devices up to date. ScanForDevices starts
 * one background thread for each link type. That thread starts one thread per port or address to
 * open, identify and list a module, and any controller it finds is searched for sub-modules
 * through its own link. AddFoundDevice merges repeated finds by serial number and groups enclosure
 * members under an enclosure device. RemoveMissing takes away the links that a finished scan did
 * not see. A generation counter lets StopScans cancel work, and events are raised after the device
 * lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Renmeza.Torridon.Terminal;

namespace Renmeza.Torridon.Devices
{
    /// <summary>
    /// Finds modules on serial and USB ports, at LAN addresses and behind array controllers. The
    /// events are raised on the scan threads.
    /// </summary>
    public class LocateDevices
    {
        private LocateParameters mParameters;
        /// <summary>
        /// Every listed device, including enclosures and sub-modules, linked to each other through
        /// mParent. Guarded by mDevicesLock.
        /// </summary>
        private List<AttachedDevice> mDevices = new List<AttachedDevice>();
        /// <summary>
        /// The last sub-module search error for each controller; null when that search had none.
        /// </summary>
        private Dictionary<AttachedDevice, string> mControllerErrors = new Dictionary<AttachedDevice, string>();
        /// <summary>
        /// The link types that currently have a scan thread, so a second scan of the same type is
        /// refused. Guarded by mScanLock.
        /// </summary>
        private List<EnumeratedDeviceTarget.CommsType> mRunningScans = new List<EnumeratedDeviceTarget.CommsType>();
        private readonly object mDevicesLock = new object();
        private readonly object mScanLock = new object();
        /// <summary>
        /// Counts link scans plus background controller searches. The status reports Running while
        /// this is above zero.
        /// </summary>
        private int mActiveScans;
        /// <summary>
        /// Each scan remembers the value it saw at its start. StopScans increments it, so running
        /// work sees a mismatch and stops, and a stopped scan does not remove devices.
        /// </summary>
        private volatile int mScanGeneration;

        public event EventHandler<ConnectionsChangedEventArgs> NewDeviceWasDiscovered;
        public event EventHandler<ConnectionsChangedEventArgs> DeviceConnectionsWereChanged;
        public event EventHandler<ConnectionsChangedEventArgs> DeviceWasRemoved;
        /// <summary>
        /// Raised with the controller as sender when a search for its sub-modules has ended
        /// </summary>
        public event EventHandler ControllerScanComplete;

        public LocateDevices(LocateParameters Parameters)
        {
            mParameters = Parameters ?? new LocateParameters();
            LanAddresses = new List<string>();
        }

        /// <summary>
        /// Reply timeout on LAN links, in ms
        /// </summary>
        public int LanTimeout
        {
            get { return mParameters.LanTimeout; }
        }

        /// <summary>
        /// The LAN addresses a scan tries, "host" or "host:port" (default port 23)
        /// </summary>
        public List<string> LanAddresses { get; set; }

        /// <summary>
        /// Serial ports that the last serial scan found held by another program
        /// </summary>
        public int LockedSerialPorts { get; private set; }

        /// <summary>
        /// USB ports that the last USB scan found held by another program
        /// </summary>
        public int LockedUsbPorts { get; private set; }

        /// <summary>
        /// Every device found, parents before their children
        /// </summary>
        public List<AttachedDevice> FoundDevices
        {
            get
            {
                List<AttachedDevice> Ordered = new List<AttachedDevice>();
                lock (mDevicesLock)
                {
                    // Starting from devices with no parent gives a depth-first order, where each
                    // enclosure or controller is followed at once by its children. A device whose
                    // parent is no longer listed is not reached.
                    AddWithChildren(null, Ordered);
                }
                return Ordered;
            }
        }

        private void AddWithChildren(AttachedDevice Parent, List<AttachedDevice> Ordered)
        {
            foreach (AttachedDevice Device in mDevices)
            {
                if (Device.mParent == Parent)
                {
                    Ordered.Add(Device);
                    AddWithChildren(Device, Ordered);
                }
            }
        }

        /// <summary>
        /// Starts a background scan of each link type; returns at once with the errors that
        /// stopped a scan from starting
        /// </summary>
        public bool ScanForDevices(out List<string> Errors, List<EnumeratedDeviceTarget.CommsType> Types)
        {
            Errors = new List<string>();
            // Read before any thread starts, so a StopScans call made during setup already cancels
            // these scans.
            int Generation = mScanGeneration;
            List<EnumeratedDeviceTarget.CommsType> Scans = new List<EnumeratedDeviceTarget.CommsType>();

            foreach (EnumeratedDeviceTarget.CommsType Type in Types ?? new List<EnumeratedDeviceTarget.CommsType>())
            {
                // Every LAN type is reached by Telnet; array controller ports by their controller
                EnumeratedDeviceTarget.CommsType Scan = Type == EnumeratedDeviceTarget.CommsType.Rest || Type == EnumeratedDeviceTarget.CommsType.Tcp ? EnumeratedDeviceTarget.CommsType.Telnet : Type;
                // Duplicates collapse, so asking for Rest and Telnet together starts a single
                // Telnet scan. ArrayController is dropped because sub-modules are only reached
                // through their controller.
                if (Scan != EnumeratedDeviceTarget.CommsType.ArrayController && !Scans.Contains(Scan))
                {
                    Scans.Add(Scan);
                }
            }

            foreach (EnumeratedDeviceTarget.CommsType Scan in Scans)
            {
                List<EnumeratedDeviceTarget> Targets = new List<EnumeratedDeviceTarget>();
                try
                {
                    if (Scan == EnumeratedDeviceTarget.CommsType.Telnet)
                    {
                        // A copy of LanAddresses is walked, so changing the list during setup does
                        // not affect it. Addresses that do not parse are skipped without an error.
                        foreach (string Address in new List<string>(LanAddresses ?? new List<string>()))
                        {
                            EnumeratedDeviceTarget Target = ParseLanAddress(Address);
                            if (Target != null)
                            {
                                Targets.Add(Target);
                            }
                        }
                    }
                    else
                    {
                        foreach (string Port in SerialPort.GetPortNames())
                        {
                            // Each COM port goes to exactly one of the Serial and USB scans,
                            // depending on whether IsUsbPort classes it as USB.
                            if (IsUsbPort(Port) == (Scan == EnumeratedDeviceTarget.CommsType.Usb))
                            {
                                Targets.Add(new EnumeratedDeviceTarget(Scan, null, Port, 0));
                            }
                        }
                    }
                }
                catch (Exception Ex)
                {
                    // A failure to list ports skips only this link type; the other types still
                    // start.
                    Errors.Add("Could not list the " + Scan.GetDescriptionFromEnum() + " ports: " + Ex.Message);
                    continue;
                }

                lock (mScanLock)
                {
                    // A type that is already being scanned is reported as an error and not
                    // restarted. ScanForDevices then returns false even though that scan
                    // continues.
                    if (mRunningScans.Contains(Scan))
                    {
                        Errors.Add("A " + Scan.GetDescriptionFromEnum() + " scan is already running");
                        continue;
                    }
                    mRunningScans.Add(Scan);
                    mActiveScans++;
                }
                // Scan, Targets and Generation are new variables on each pass, so each thread
                // captures its own values.
                StartThread(() => ScanLink(Scan, Targets, Generation));
            }
            return Errors.Count == 0;
        }

        public ScanStautus GetStatusOfScan()
        {
            lock (mScanLock)
            {
                return mActiveScans > 0 ? ScanStautus.Running : ScanStautus.Stopped;
            }
        }

        /// <summary>
        /// Asks the running scans to stop before their next module; found devices stay
        /// </summary>
        public void StopScans(bool WaitForScansToEnd)
        {
            // Running work checks the generation only before each module and between steps, so a
            // module already being identified finishes first.
            mScanGeneration++;
            // With true, the caller is blocked, polling every 50 ms, until all link scans and
            // background controller searches have ended.
            while (WaitForScansToEnd && GetStatusOfScan() == ScanStautus.Running)
            {
                Thread.Sleep(50);
            }
        }

        public void ClearAllFoundDevices()
        {
            lock (mDevicesLock)
            {
                // Running scans are not stopped, so they can list devices again after the clear.
                mDevices.Clear();
                mControllerErrors.Clear();
                LockedSerialPorts = 0;
                LockedUsbPorts = 0;
            }
        }

        public void Close()
        {
            StopScans(false);
            // FoundDevices returns a new list, so connections are closed without holding the
            // device lock.
            foreach (AttachedDevice Device in FoundDevices)
            {
                Device.CloseConnection();
            }
        }

        public AttachedDevice[] FindChildren(AttachedDevice Parent)
        {
            lock (mDevicesLock)
            {
                // A null parent matches nothing here, because devices without a parent are
                // excluded.
                return mDevices.FindAll(Device => Device.mParent != null && ReferenceEquals(Device.mParent, Parent)).ToArray();
            }
        }

        /// <summary>
        /// The error of the last sub-module search of Controller, null when it had none
        /// </summary>
        public string ErrorForControllerScan(AttachedDevice Controller)
        {
            lock (mDevicesLock)
            {
                string Error;
                return Controller != null && mControllerErrors.TryGetValue(Controller, out Error) ? Error : null;
            }
        }

        public AttachedDevice DeviceWithIdentity(DeviceIdentity Identity)
        {
            lock (mDevicesLock)
            {
                // Returns the first listed device with the same serial number, or null.
                return Identity == null ? null : mDevices.Find(Device => Device.IdentityInfo.PrimarySerialNumber == Identity.PrimarySerialNumber);
            }
        }

        /// <summary>
        /// Finds, identifies and lists the sub-modules of Controller, removes those it no longer
        /// has, then raises ControllerScanComplete. Error is null when the search ran (in the
        /// background) or succeeded.
        /// </summary>
        public bool SearchForControllerSubDevices(AttachedDevice Controller, bool RunInBackground, out string Error)
        {
            Error = null;
            // IsController comes from the identity's CONTROLLER line, so the controller must have
            // been identified first.
            if (Controller == null || !Controller.IsController)
            {
                Error = "The module is not an array controller";
                return false;
            }
            int Generation = mScanGeneration;
            if (!RunInBackground)
            {
                // In the foreground, the search runs on the caller's thread, and the active-scan
                // count is not raised.
                Error = ScanController(Controller, Generation);
                return Error == null;
            }
            lock (mScanLock)
            {
                // Counted before the thread starts, so GetStatusOfScan already reports Running
                // when this returns. RunControllerScan lowers the count when it is done.
                mActiveScans++;
            }
            StartThread(() => RunControllerScan(Controller, Generation));
            return true;
        }

        /// <summary>
        /// The targets a reachable LAN address offers ("host" or "host:port", default port 23)
        /// </summary>
        public List<EnumeratedDeviceTarget> LocateRestTargets(string IpAddress)
        {
            List<EnumeratedDeviceTarget> Targets = new List<EnumeratedDeviceTarget>();
            EnumeratedDeviceTarget Target = ParseLanAddress(IpAddress);
            if (Target == null)
            {
                return Targets;
            }
            try
            {
                using (TcpClient Client = new TcpClient())
                {
                    // Only checks that a TCP connection to the address and port can be made within
                    // LanTimeout ms; nothing is sent. A refused or failed connection, or a
                    // timeout, gives an empty list.
                    if (Client.ConnectAsync(Target.Address, Target.Port).Wait(LanTimeout) && Client.Connected)
                    {
                        Targets.Add(Target);
                    }
                }
            }
            catch
            {
            }
            return Targets;
        }

        /// <summary>
        /// Reads the identity of Device over its DeviceTarget
        /// </summary>
        public bool IdentifyTerminalDevice(AttachedDevice Device, bool KeepConnectionOpen)
        {
            if (Device.mOpenParameters == null)
            {
                // Parameters already set on the device take priority; the locator's parameters are
                // only a default.
                Device.mOpenParameters = mParameters.openParameters;
            }
            // An already open link is used as it is and is left open afterwards.
            bool OpenedHere = !Device.IsLinkOpen;
            if (OpenedHere && !Device.OpenLink())
            {
                return false;
            }
            bool Identified = Device.Identify();
            if (OpenedHere && !KeepConnectionOpen)
            {
                Device.CloseLink();
            }
            return Identified;
        }

        /// <summary>
        /// The sub-module addresses an array controller lists on its ports
        /// </summary>
        public List<EnumeratedDeviceTarget> LocateArraySubTargets(AttachedDevice Controller, bool OpenControllerLink)
        {
            string Error;
            return ListSubTargets(Controller, OpenControllerLink, out Error);
        }

        public AttachedDevice createControllerDeviceFromDeviceTarget(EnumeratedDeviceTarget SubTarget, AttachedDevice Controller)
        {
            AttachedDevice SubDevice = new AttachedDevice(SubTarget);
            SubDevice.mParent = Controller;
            SubDevice.LanTimeout = Controller.LanTimeout;
            // The sub-module takes the controller's LAN timeout and user-ID callbacks, so both
            // open with the same settings.
            SubDevice.mOpenParameters = Controller.mOpenParameters ?? mParameters.openParameters;
            return SubDevice;
        }

        /// <summary>
        /// Runs Work on a background thread; an exception there is traced rather than ending the program
        /// </summary>
        private static Thread StartThread(ThreadStart Work)
        {
            // Exceptions are caught, so a failing scan thread is traced instead of ending the
            // process. Background threads do not keep the program running.
            Thread Worker = new Thread(() =>
            {
                try
                {
                    Work();
                }
                catch (Exception Ex)
                {
                    System.Diagnostics.Trace.TraceError("LocateDevices: scan thread failed: " + Ex);
                }
            });
            Worker.IsBackground = true;
            Worker.Start();
            return Worker;
        }

        private static bool SameTarget(EnumeratedDeviceTarget Known, EnumeratedDeviceTarget Target)
        {
            // Compares serial port, address and port, but not the link type, which AddFoundDevice
            // checks separately by dictionary key.
            return Known.SerialPort == Target.SerialPort && Known.Address == Target.Address && Known.Port == Target.Port;
        }

        private static EnumeratedDeviceTarget ParseLanAddress(string Address)
        {
            // Example: "host:2323" gives host with port 2323, and "host" keeps port 23. Input such
            // as "a:b:c", ":23" or a non-numeric port gives null.
            string[] Parts = (Address ?? "").Trim().Split(':');
            int Port = 23;
            if (Parts[0].Length == 0 || Parts.Length > 2 || (Parts.Length == 2 && !int.TryParse(Parts[1], out Port)))
            {
                return null;
            }
            return new EnumeratedDeviceTarget(EnumeratedDeviceTarget.CommsType.Telnet, Parts[0], null, Port);
        }

        /// <summary>
        /// Whether Port is a USB port: by the driver the Windows serial device map lists it under
        /// (\Device\Serial... for a built-in port), else by its name
        /// </summary>
        private static bool IsUsbPort(string Port)
        {
            // The map's value names are driver device paths and its values are port names. The
            // first value equal to Port decides.
            using (RegistryKey Map = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"))
            {
                foreach (string Device in Map == null ? new string[0] : Map.GetValueNames())
                {
                    if (Port.Equals(Map.GetValue(Device)))
                    {
                        return !Device.StartsWith("\\Device\\Serial");
                    }
                }
            }
            // A port missing from the map, or a system with no map at all, is judged by whether
            // its name contains USB or ACM.
            string Name = Port.ToUpperInvariant();
            return Name.Contains("USB") || Name.Contains("ACM");
        }

        private List<EnumeratedDeviceTarget> ListSubTargets(AttachedDevice Controller, bool OpenControllerLink, out string Error)
        {
            List<EnumeratedDeviceTarget> Targets = new List<EnumeratedDeviceTarget>();
            // With OpenControllerLink false, the controller's link must already be open. Otherwise
            // the command fails with NOT OPEN, and that failure is returned as the error.
            bool OpenedHere = OpenControllerLink && !Controller.IsLinkOpen;
            if (OpenedHere && !Controller.OpenLink())
            {
                Error = "Could not open a connection to the controller";
                return Targets;
            }
            SynchronousResponseReader Reply = Controller.RunOnLink("conf array list?");
            Error = Reply.Success ? null : "No reply to the sub-module list: " + Reply.Error;
            foreach (string Line in Reply.TerminalResponse)
            {
                // Blank and NONE lines are skipped. A line starting with ERROR is skipped and
                // becomes the error, so the last such line wins. Every other trimmed line is taken
                // as a port address.
                if (Line.Trim().Length == 0 || Line.Trim() == "NONE" || Line.StartsWith("ERROR"))
                {
                    Error = Line.StartsWith("ERROR") ? Line : Error;
                    continue;
                }
                Targets.Add(new EnumeratedDeviceTarget(EnumeratedDeviceTarget.CommsType.ArrayController, Line.Trim(), null, 0));
            }
            if (OpenedHere)
            {
                Controller.CloseLink();
            }
            return Targets;
        }

        private void Raise(EventHandler<ConnectionsChangedEventArgs> Handler, AttachedDevice Device)
        {
            if (Handler != null)
            {
                // The device is both the sender and the event argument, and the handler runs on
                // the calling scan thread.
                Handler(Device, new ConnectionsChangedEventArgs(Device));
            }
        }

        /// <summary>
        /// Identifies the module on each target in parallel, then removes the link from the
        /// listed devices this scan did not find
        /// </summary>
        private void ScanLink(EnumeratedDeviceTarget.CommsType Scan, List<EnumeratedDeviceTarget> Targets, int Generation)
        {
            List<AttachedDevice> Found = new List<AttachedDevice>();
            int Locked = 0;
            List<Thread> Workers = new List<Thread>();
            try
            {
                foreach (EnumeratedDeviceTarget Target in Targets)
                {
                    // One thread per target, so all ports or addresses are probed at once. Target
                    // is a new variable on each pass, so each lambda captures its own.
                    Workers.Add(StartThread(() =>
                    {
                        if (Generation != mScanGeneration)
                        {
                            return;
                        }
                        AttachedDevice Device = new AttachedDevice(Target);
                        Device.LanTimeout = LanTimeout;
                        Device.mOpenParameters = mParameters.openParameters;
                        if (!Device.OpenLink())
                        {
                            if (Device.mLinkLocked)
                            {
                                // Incremented with Interlocked because several worker threads
                                // count locked ports at the same time.
                                Interlocked.Increment(ref Locked);
                            }
                            return;
                        }
                        bool Identified = Device.Identify();
                        // The link is closed right after identifying; later use opens it again
                        // through OpenConnection.
                        Device.CloseLink();
                        if (!Identified)
                        {
                            return;
                        }
                        AttachedDevice Listed = AddFoundDevice(Device, Target);
                        lock (Found)
                        {
                            Found.Add(Listed);
                        }
                        // A controller's sub-modules are searched on this worker thread, so the
                        // link scan ends only after they are listed.
                        if (Listed.IsController && Generation == mScanGeneration)
                        {
                            ScanController(Listed, Generation);
                        }
                    }));
                }
                // Waiting for every worker before RemoveMissing means Found holds every module
                // that this scan reached.
                foreach (Thread Worker in Workers)
                {
                    Worker.Join();
                }

                // Locked-port counts are updated even after a stop. Removal is skipped, because a
                // stopped scan saw only part of its targets.
                if (Scan == EnumeratedDeviceTarget.CommsType.Serial)
                {
                    LockedSerialPorts = Locked;
                }
                else if (Scan == EnumeratedDeviceTarget.CommsType.Usb)
                {
                    LockedUsbPorts = Locked;
                }
                if (Generation == mScanGeneration)
                {
                    RemoveMissing(Scan, null, Found);
                }
            }
            finally
            {
                // Always runs, even when a worker throws, so the type can be scanned again and the
                // status can reach Stopped.
                lock (mScanLock)
                {
                    mRunningScans.Remove(Scan);
                    mActiveScans--;
                }
            }
        }

        /// <summary>
        /// Lists a newly identified module, or adds Target to the device already listed with its
        /// serial number
        /// </summary>
        private AttachedDevice AddFoundDevice(AttachedDevice Device, EnumeratedDeviceTarget Target)
        {
            List<AttachedDevice> Added = new List<AttachedDevice>();
            List<AttachedDevice> Changed = new List<AttachedDevice>();
            AttachedDevice Listed;
            lock (mDevicesLock)
            {
                // First looks for a device under the same parent with the same serial. Failing
                // that, and only when neither is a sub-module, it takes any other device with that
                // serial. A sub-module is therefore never merged with a module found directly.
                Listed = mDevices.Find(Other => !Other.IsEnclosure && Other.mParent == Device.mParent && Other.Equals(Device))
                    ?? mDevices.Find(Other => !Other.IsEnclosure && !Other.IsControllerSubDevice && !Device.IsControllerSubDevice && Other.Equals(Device));
                if (Listed == null)
                {
                    Listed = Device;
                    DeviceIdentity Identity = Device.IdentityInfo;
                    // An enclosure member goes under an enclosure device named by the ENCLOSURE
                    // serial. That device is created on first sight, and marked as changed when it
                    // already exists.
                    if (Identity.PartOfMultiDeviceEnclosure && !Device.IsControllerSubDevice)
                    {
                        AttachedDevice Enclosure = mDevices.Find(Other => Other.IsEnclosure && Other.IdentityInfo.PrimarySerialNumber == Identity.EnclosureSerialNumber);
                        if (Enclosure == null)
                        {
                            Enclosure = new AttachedDevice(null);
                            Enclosure.mIsEnclosure = true;
                            Enclosure.IdentityInfo = new DeviceIdentity() { PrimarySerialNumber = Identity.EnclosureSerialNumber, Name = "Multi-Device Enclosure" };
                            mDevices.Add(Enclosure);
                            Added.Add(Enclosure);
                        }
                        else
                        {
                            Changed.Add(Enclosure);
                        }
                        Device.mParent = Enclosure;
                    }
                    mDevices.Add(Device);
                    Added.Add(Device);
                }
                else
                {
                    EnumeratedDeviceTarget Known;
                    bool ModeChanged = Listed.DeviceMode != Device.DeviceMode;
                    bool NewTarget = !Listed.AvailableConnectionTypes.TryGetValue(Target.DeviceComms, out Known) || !SameTarget(Known, Target);
                    // The listed object is kept, so references held by callers stay valid; only
                    // its identity, errors and connections are refreshed.
                    Listed.IdentityInfo = Device.IdentityInfo;
                    Listed.IdentificationErrors = Device.IdentificationErrors;
                    if (NewTarget)
                    {
                        Listed.AddConnection(Target);
                    }
                    // Finding the device again with the same link and mode raises no event.
                    if (NewTarget || ModeChanged)
                    {
                        Changed.Add(Listed);
                        if (Listed.mParent != null && Listed.mParent.IsEnclosure)
                        {
                            Changed.Add(Listed.mParent);
                        }
                    }
                }
                // Rebuilt under the lock, so an enclosure's connections already include the
                // member's new link when the events are raised.
                UpdateEnclosures();
            }
            // Raised after the lock is released, so handlers run without holding the device lock.
            foreach (AttachedDevice New in Added)
            {
                Raise(NewDeviceWasDiscovered, New);
            }
            foreach (AttachedDevice Change in Changed)
            {
                Raise(DeviceConnectionsWereChanged, Change);
            }
            return Listed;
        }

        /// <summary>
        /// Takes the link Scan from the devices under Parent that are not in Found; a device left
        /// with no link is removed with its children
        /// </summary>
        private void RemoveMissing(EnumeratedDeviceTarget.CommsType Scan, AttachedDevice Parent, List<AttachedDevice> Found)
        {
            List<AttachedDevice> Removed = new List<AttachedDevice>();
            List<AttachedDevice> Changed = new List<AttachedDevice>();
            lock (mDevicesLock)
            {
                foreach (AttachedDevice Device in mDevices.ToArray())
                {
                    // With no parent, the scope is every device that is not a controller
                    // sub-module; otherwise, only that controller's children.
                    bool InScope = Parent == null ? !Device.IsControllerSubDevice : ReferenceEquals(Device.mParent, Parent);
                    // Enclosures, devices without this link, and devices found in this pass are
                    // left alone.
                    if (!InScope || Device.IsEnclosure || !Device.AvailableConnectionTypes.ContainsKey(Scan) || Found.Exists(Other => ReferenceEquals(Other, Device)))
                    {
                        continue;
                    }
                    Device.RemoveConnection(Scan);
                    if (Device.mParent != null && Device.mParent.IsEnclosure && !Changed.Contains(Device.mParent))
                    {
                        Changed.Add(Device.mParent);
                    }
                    // A device with another link left stays listed, with only this link removed.
                    if (Device.AvailableConnectionTypes.Count > 0)
                    {
                        Changed.Add(Device);
                        continue;
                    }
                    // The device's direct children go with it. Their connections are emptied
                    // first, so anyone still holding a child sees no links.
                    foreach (AttachedDevice Child in FindChildren(Device))
                    {
                        Child.SetConnections(new Dictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget>());
                        mDevices.Remove(Child);
                        Removed.Add(Child);
                    }
                    mDevices.Remove(Device);
                    mControllerErrors.Remove(Device);
                    Removed.Add(Device);
                }
                // Enclosures left without members are removed. They are also taken out of the
                // changed list, so no change event follows their removal.
                foreach (AttachedDevice Enclosure in mDevices.FindAll(Other => Other.IsEnclosure && FindChildren(Other).Length == 0))
                {
                    mDevices.Remove(Enclosure);
                    Changed.Remove(Enclosure);
                    Removed.Add(Enclosure);
                }
                UpdateEnclosures();
                if (Parent != null)
                {
                    Parent.NumberOfSubDevices = FindChildren(Parent).Length;
                }
            }
            foreach (AttachedDevice Device in Removed)
            {
                Raise(DeviceWasRemoved, Device);
            }
            foreach (AttachedDevice Device in Changed)
            {
                Raise(DeviceConnectionsWereChanged, Device);
            }
        }

        /// <summary>
        /// An enclosure offers the links of its members
        /// </summary>
        private void UpdateEnclosures()
        {
            foreach (AttachedDevice Enclosure in mDevices.FindAll(Other => Other.IsEnclosure))
            {
                Dictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> Connections = new Dictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget>();
                AttachedDevice[] Members = FindChildren(Enclosure);
                foreach (AttachedDevice Member in Members)
                {
                    foreach (KeyValuePair<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> Connection in Member.AvailableConnectionTypes)
                    {
                        // When two members share a link type, the later member's target wins.
                        Connections[Connection.Key] = Connection.Value;
                    }
                }
                Enclosure.SetConnections(Connections);
                Enclosure.NumberOfSubDevices = Members.Length;
            }
        }

        private void RunControllerScan(AttachedDevice Controller, int Generation)
        {
            try
            {
                ScanController(Controller, Generation);
            }
            finally
            {
                lock (mScanLock)
                {
                    mActiveScans--;
                }
            }
        }

        /// <summary>
        /// Identifies every sub-module through the controller's link in port mode and lists it
        /// </summary>
        private string ScanController(AttachedDevice Controller, int Generation)
        {
            List<AttachedDevice> Found = new List<AttachedDevice>();
            string Error;
            bool OpenedHere = !Controller.IsLinkOpen;
            // An already open controller link is reused and left open, as the scan threads do.
            if (OpenedHere && !Controller.OpenLink())
            {
                Error = "Could not open a connection to the controller";
            }
            else
            {
                // Passes false because the controller link has just been opened or was already
                // open.
                List<EnumeratedDeviceTarget> Targets = ListSubTargets(Controller, false, out Error);
                foreach (EnumeratedDeviceTarget Target in Targets)
                {
                    // A stop ends the loop early with an error. The RemoveMissing call below is
                    // then skipped, so sub-modules not yet visited stay listed.
                    if (Generation != mScanGeneration)
                    {
                        Error = "The search was stopped";
                        break;
                    }
                    AttachedDevice SubDevice = createControllerDeviceFromDeviceTarget(Target, Controller);
                    if (IdentifyTerminalDevice(SubDevice, false))
                    {
                        Found.Add(AddFoundDevice(SubDevice, Target));
                    }
                    else
                    {
                        // Example: two failing ports give "The module at X could not be
                        // identified; The module at Y could not be identified", appended after any
                        // list error.
                        Error = (Error == null ? "" : Error + "; ") + "The module at " + Target.Address + " could not be identified";
                    }
                }
                if (OpenedHere)
                {
                    Controller.CloseLink();
                }
            }
            if (Generation == mScanGeneration)
            {
                RemoveMissing(EnumeratedDeviceTarget.CommsType.ArrayController, Controller, Found);
            }
            lock (mDevicesLock)
            {
                Controller.HasBeenScannedForSubDevices = true;
                Controller.NumberOfSubDevices = FindChildren(Controller).Length;
                // Stored even when null, which clears an earlier error for this controller.
                mControllerErrors[Controller] = Error;
            }
            // Raised on whichever thread ran the search, including after an error or a stop.
            EventHandler Handler = ControllerScanComplete;
            if (Handler != null)
            {
                Handler(Controller, EventArgs.Empty);
            }
            return Error;
        }
    }
}
