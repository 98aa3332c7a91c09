/*
 * Represents one module together with every link it was found on, and owns the single open
 * transport used to talk to it. OpenLink builds a serial or Telnet transport for DeviceTarget. For
 * a sub-module it instead borrows the controller's transport and switches it to the sub-module's
 * port. OpenConnection adds the user-ID exchange on top of OpenLink, and CloseConnection undoes
 * both. Commands go through RunOnLink, which never throws and always returns a non-null line list.
 * A "TIMEOUT" error raises DeviceTimeout. Equality goes by primary serial number, so the same
 * module found on two links is one device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renmeza.Torridon.Terminal;

namespace Renmeza.Torridon.Devices
{
    /// <summary>
    /// One module, whatever links it was found on. A sub-module of an array controller talks
    /// through its controller's link in port mode.
    /// </summary>
    public class AttachedDevice
    {
        /// <summary>
        /// Reply timeout in ms for serial and USB transports. LAN transports use LanTimeout
        /// instead.
        /// </summary>
        private const uint SERIAL_TIMEOUT = 1000;

        private DeviceIdentity mIdentity;
        /// <summary>
        /// AddConnection and RemoveConnection replace this dictionary with a new one rather than
        /// editing it. A caller enumerating AvailableConnectionTypes therefore keeps a copy that
        /// does not change under it.
        /// </summary>
        private Dictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> mConnections;
        private EnumeratedDeviceTarget mTarget;
        /// <summary>
        /// Non-null exactly while a transport is open. For a sub-module it is the parent's
        /// transport object.
        /// </summary>
        private ITerminalComms mComms;
        /// <summary>
        /// True when this sub-module's OpenLink opened the parent's link. CloseLink closes the
        /// parent link again only in that case.
        /// </summary>
        private bool mOpenedParentLink;
        /// <summary>
        /// Set only by OpenConnection, after the user-ID step. OpenLink on its own, as used by the
        /// scans, leaves it false.
        /// </summary>
        private bool mConnectionOpen;
        /// <summary>
        /// Guards opening, closing and changes to the connection list. RunOnLink does not take this
        /// lock.
        /// </summary>
        private readonly object mLinkLock = new object();
        private readonly object mEventLock = new object();
        private EventHandler mDeviceTimeout;

        /// <summary>
        /// Supplies the user-ID callbacks that GiveUserId uses. LocateDevices fills it in with its
        /// own parameters when it is still null.
        /// </summary>
        internal OpenParameters mOpenParameters;
        internal AttachedDevice mParent;
        internal bool mIsEnclosure;
        /// <summary>
        /// Set by OpenLink when a serial port could not be opened because another program holds it.
        /// The link scans count these ports.
        /// </summary>
        internal bool mLinkLocked;

        public AttachedDevice(EnumeratedDeviceTarget Target)
        {
            mIdentity = new DeviceIdentity();
            mConnections = new Dictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget>();
            IdentificationErrors = new List<string>();
            LanTimeout = 3000;
            if (Target != null)
            {
                // A null target, as used for an enclosure, leaves the device with no connections
                // and no DeviceTarget.
                mConnections[Target.DeviceComms] = Target;
                mTarget = Target;
            }
        }

        /// <summary>
        /// Raised when a command on the open link times out. A handler is added only once.
        /// </summary>
        public event EventHandler DeviceTimeout
        {
            add
            {
                lock (mEventLock)
                {
                    // Removing the handler before adding it means that subscribing the same
                    // delegate twice still leaves one subscription.
                    mDeviceTimeout -= value;
                    mDeviceTimeout += value;
                }
            }
            remove
            {
                lock (mEventLock)
                {
                    mDeviceTimeout -= value;
                }
            }
        }

        public DeviceIdentity IdentityInfo
        {
            get { return mIdentity; }
            internal set { mIdentity = value; }
        }

        public Dictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> AvailableConnectionTypes
        {
            get { return mConnections; }
        }

        /// <summary>
        /// The connection that OpenConnection uses
        /// </summary>
        public EnumeratedDeviceTarget DeviceTarget
        {
            get { return mTarget; }
        }

        public List<string> IdentificationErrors { get; internal set; }

        public bool HasCompleteInformation
        {
            get
            {
                // Read once into a local so every check uses the same identity, even if
                // IdentityInfo is replaced on another thread.
                DeviceIdentity Id = mIdentity;
                // A reply that names only a serial counts as identified but not complete. Any
                // parse error recorded in IdentificationErrors also makes this false.
                return Id.HasBeenIdentified && IdentificationErrors.Count == 0 && !string.IsNullOrEmpty(Id.Name)
                    && !string.IsNullOrEmpty(Id.PartNumber) && !string.IsNullOrEmpty(Id.ProductNumber)
                    && !string.IsNullOrEmpty(Id.FirmwareNumber) && Id.FirmwareVer != null;
            }
        }

        public DeviceModes DeviceMode
        {
            get { return mIdentity.Mode; }
        }

        public string IpAddress
        {
            get
            {
                EnumeratedDeviceTarget Lan;
                // Only a Telnet connection supplies an address here. A device found only over
                // serial or USB returns null.
                return mConnections.TryGetValue(EnumeratedDeviceTarget.CommsType.Telnet, out Lan) ? Lan.Address : null;
            }
        }

        public bool IsController
        {
            get { return mIdentity.IsController; }
        }

        public bool IsEnclosure
        {
            get { return mIsEnclosure; }
        }

        public bool IsControllerSubDevice
        {
            get { return mParent != null && mParent.IsController; }
        }

        /// <summary>
        /// The array controller of a sub-module, or the enclosure of an enclosure member
        /// </summary>
        public AttachedDevice ParentDevice
        {
            get { return mParent; }
        }

        public int NumberOfSubDevices { get; internal set; }

        public bool HasBeenScannedForSubDevices { get; internal set; }

        /// <summary>
        /// Set by the selection screen when a module update search reports one for this module
        /// </summary>
        public bool HasUpdateAvailable { get; set; }

        /// <summary>
        /// Reply timeout on LAN links, in ms
        /// </summary>
        public int LanTimeout { get; set; }

        /// <summary>
        /// True whether the transport is this device's own or borrowed from its parent.
        /// </summary>
        internal bool IsLinkOpen
        {
            get { return mComms != null; }
        }

        public bool ChangeConnectionType(EnumeratedDeviceTarget.CommsType Type)
        {
            EnumeratedDeviceTarget Target;
            if (!mConnections.TryGetValue(Type, out Target))
            {
                return false;
            }
            // Switching to a different target closes any open link first, so the next
            // OpenConnection uses the new target. Choosing the current target changes nothing.
            if (mTarget != Target)
            {
                CloseConnection();
                mTarget = Target;
            }
            return true;
        }

        /// <summary>
        /// Opens the link of DeviceTarget, giving the module a user ID through the open parameters'
        /// callbacks when it asks for one
        /// </summary>
        public bool OpenConnection()
        {
            lock (mLinkLock)
            {
                // When the connection is already open, this returns true without repeating the
                // user-ID step.
                if (mConnectionOpen)
                {
                    return true;
                }
                // A link that is already open, for example one kept open after identifying, is
                // reused. When the user-ID step fails, only a link opened here is closed again.
                bool OpenedHere = !IsLinkOpen;
                if (OpenedHere && !OpenLink())
                {
                    return false;
                }
                if (!GiveUserId())
                {
                    if (OpenedHere)
                    {
                        CloseLink();
                    }
                    return false;
                }
                mConnectionOpen = true;
                return true;
            }
        }

        public SynchronousResponseReader ExecuteTerminalCommand(string Command)
        {
            SynchronousResponseReader Reply = RunOnLink(Command);
            // Only the exact error "TIMEOUT" raises the event. Other failures, such as "NOT OPEN"
            // from RunOnLink, are returned without raising anything.
            if (Reply.Error == "TIMEOUT")
            {
                RaiseTimeout();
            }
            return Reply;
        }

        /// <summary>
        /// Switches the module to its bootloader with the open link's own switch; false when the
        /// link is not open, refuses (Telnet) or fails
        /// </summary>
        public bool SetToBootloaderMode()
        {
            // Copied into a local so that a concurrent CloseLink setting the field to null cannot
            // strike between the check and the call.
            ITerminalComms Comms = mComms;
            return Comms != null && Comms.SetToBootloaderMode();
        }

        /// <summary>
        /// Starts a command on the open link; its reply lines are queued as they arrive
        /// </summary>
        public AsyncResponseReader BeginTerminalCommand(string Command)
        {
            ITerminalComms Comms = mComms;
            if (Comms == null)
            {
                throw new InvalidOperationException("The connection to the module is not open");
            }
            AsyncResponseReader Reader = Comms.BeginTerminalCommand(Command, ReaderType.TerminalAscii, ReaderParseMode.Default);
            // A background thread polls every 50 ms until the reply is complete. The caller gets
            // the reader at once, while a timeout still raises DeviceTimeout. Being a background
            // thread, it does not keep the program alive.
            Thread Watch = new Thread(() =>
            {
                while (!Reader.ResponseComplete)
                {
                    Thread.Sleep(50);
                }
                if (Reader.Error == "TIMEOUT")
                {
                    RaiseTimeout();
                }
            });
            Watch.IsBackground = true;
            Watch.Start();
            return Reader;
        }

        public void CloseConnection()
        {
            lock (mLinkLock)
            {
                // Cleared before the link closes, so a later OpenConnection runs the whole open
                // and user-ID sequence again.
                mConnectionOpen = false;
                CloseLink();
            }
        }

        public override bool Equals(object obj)
        {
            AttachedDevice Other = obj as AttachedDevice;
            if (Other == null)
            {
                return false;
            }
            // Two devices without a serial number are equal only when they are the same object.
            // This is consistent with GetHashCode, which gives 0 to all of them.
            return ReferenceEquals(this, Other) || (mIdentity.PrimarySerialNumber != null && mIdentity.PrimarySerialNumber == Other.mIdentity.PrimarySerialNumber);
        }

        public override int GetHashCode()
        {
            return mIdentity.PrimarySerialNumber == null ? 0 : mIdentity.PrimarySerialNumber.GetHashCode();
        }

        private void RaiseTimeout()
        {
            EventHandler Handler;
            lock (mEventLock)
            {
                // The delegate is copied under the lock and called outside it, so a handler can
                // subscribe or unsubscribe without blocking on mEventLock.
                Handler = mDeviceTimeout;
            }
            if (Handler != null)
            {
                Handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs "conf user?" and, while the module answers REQUIRED, asks for an ID and sends it
        /// </summary>
        private bool GiveUserId()
        {
            // Any answer other than REQUIRED counts as success. The exception is no answer at all:
            // a failed reply or an empty line list gives null, which fails.
            string Answer = FirstLine(RunOnLink("conf user?"));
            if (Answer != "REQUIRED")
            {
                return Answer != null;
            }

            UserAccesControlInfo Info = new UserAccesControlInfo();
            while (true)
            {
                // The state is reset to UserIdRequired on every pass. A callback shown a refused
                // ID on a later pass therefore sees that it must ask again.
                Info.userAccesControlState = UserAccesControlState.UserIdRequired;
                if (mOpenParameters == null || mOpenParameters.userAccesControlNeededCallback == null)
                {
                    return false;
                }
                // A callback that returns null keeps the previous info object. Any state other
                // than UserIdSpecified, such as a cancelled prompt, ends the open with false.
                Info = mOpenParameters.userAccesControlNeededCallback(Info) ?? Info;
                if (Info.userAccesControlState != UserAccesControlState.UserIdSpecified)
                {
                    return false;
                }

                // The loop ends on OK or on no answer. Any other reply asks the callback again,
                // for as long as it keeps supplying IDs.
                Answer = FirstLine(RunOnLink("conf user " + Info.id));
                if (Answer == "OK")
                {
                    Info.userAccesControlState = UserAccesControlState.UserIdAccepted;
                    if (mOpenParameters.userAccesControlClearedCallback != null)
                    {
                        mOpenParameters.userAccesControlClearedCallback(Info);
                    }
                    return true;
                }
                if (Answer == null)
                {
                    return false;
                }
                // Info.id keeps the refused ID, so the prompt can say it is not valid
            }
        }

        private static string FirstLine(SynchronousResponseReader Reply)
        {
            // Returns the trimmed first reply line, or null when the command failed or returned no
            // lines. Callers compare the result with literal answers such as "OK".
            return Reply.Success && Reply.TerminalResponse != null && Reply.TerminalResponse.Count > 0 ? Reply.TerminalResponse[0].Trim() : null;
        }

        internal SynchronousResponseReader RunOnLink(string Command)
        {
            // Copied into a local so that the field cannot become null between the check and the
            // call.
            ITerminalComms Comms = mComms;
            SynchronousResponseReader Reply;
            if (Comms == null)
            {
                // With no open link, a reply with the error "NOT OPEN" is built instead of
                // throwing.
                Reply = new SynchronousResponseReader(Command, ReaderType.TerminalAscii, ReaderParseMode.Default);
                Reply.Error = "NOT OPEN";
            }
            else
            {
                try
                {
                    Reply = Comms.RunCommand(Command);
                }
                catch (Exception Ex)
                {
                    // An exception from the transport becomes the reply's error text, so callers
                    // only need to check Success and Error.
                    Reply = new SynchronousResponseReader(Command, ReaderType.TerminalAscii, ReaderParseMode.Default);
                    Reply.Error = Ex.Message;
                }
            }
            if (Reply.TerminalResponse == null)
            {
                // Guarantees that callers can loop over TerminalResponse without a null check.
                Reply.TerminalResponse = new List<string>();
            }
            return Reply;
        }

        /// <summary>
        /// Opens the transport of DeviceTarget, for a sub-module the controller's link in port mode
        /// </summary>
        internal bool OpenLink()
        {
            EnumeratedDeviceTarget Target = mTarget;
            // An enclosure has no link of its own, so it always fails here; its members are opened
            // instead.
            if (Target == null || mIsEnclosure)
            {
                return false;
            }
            if (Target.DeviceComms == EnumeratedDeviceTarget.CommsType.ArrayController)
            {
                if (mParent == null)
                {
                    return false;
                }
                // Example: when a sub-module is scanned while its controller is closed, the
                // controller link is opened here and marked. CloseLink on the sub-module then
                // closes the controller as well. A controller that was already open is left open.
                mOpenedParentLink = !mParent.IsLinkOpen;
                if (mOpenedParentLink && !mParent.OpenLink())
                {
                    return false;
                }
                mComms = mParent.mComms;
                // The controller must answer OK to being switched to the sub-module's port.
                // Otherwise the borrowed transport is dropped, and the parent link is closed if it
                // was opened here.
                if (FirstLine(RunOnLink("conf term port " + Target.Address)) != "OK")
                {
                    mComms = null;
                    if (mOpenedParentLink)
                    {
                        mParent.CloseLink();
                    }
                    return false;
                }
                return true;
            }

            ITerminalComms Comms;
            try
            {
                if (Target.DeviceComms == EnumeratedDeviceTarget.CommsType.Usb || Target.DeviceComms == EnumeratedDeviceTarget.CommsType.Serial)
                {
                    Comms = new UsartComms(Target.SerialPort, false, SERIAL_TIMEOUT);
                }
                else
                {
                    // A target port of 0 or less falls back to 23. LanTimeout is cast to uint, so
                    // it must not be negative.
                    Comms = new TelnetComms(Target.Address, Target.Port > 0 ? Target.Port : 23, (uint)LanTimeout);
                }
            }
            catch
            {
                // Any exception while building the transport, such as one for an unknown port,
                // counts as a failed open.
                return false;
            }
            if (!Comms.OpenPort() || !Comms.IsPortOpen)
            {
                UsartComms Serial = Comms as UsartComms;
                // Only a serial transport can report a port held by another program. The flag
                // stays set for the scan to read after this returns false.
                mLinkLocked = Serial != null && Serial.IsPortLocked;
                Comms.Close();
                return false;
            }
            mComms = Comms;
            return true;
        }

        internal void CloseLink()
        {
            ITerminalComms Comms = mComms;
            if (Comms == null)
            {
                return;
            }
            // The field is cleared before the slow closing work, so the device already reports its
            // link as closed.
            mComms = null;
            // A sub-module's link is the controller's transport, so it is not closed. Instead, the
            // controller is switched back with "conf term user".
            if (mTarget != null && mTarget.DeviceComms == EnumeratedDeviceTarget.CommsType.ArrayController && mParent != null)
            {
                try
                {
                    AsyncResponseReader Reader = Comms.BeginTerminalCommand("conf term user", ReaderType.TerminalAscii, ReaderParseMode.StripTerminalAddress);
                    string Line;
                    // Waits at most 200 passes of 20 ms, about 4 s, for the command to finish,
                    // discarding reply lines as they arrive. Failures are ignored, so the parent
                    // is still closed when needed.
                    for (int Waits = 0; Reader.GetAsyncReaderStatus() != ReaderStatus.Closed && Waits < 200; Waits++)
                    {
                        while (Reader.TerminalQueue.TryDequeue(out Line))
                        {
                        }
                        Thread.Sleep(20);
                    }
                }
                catch
                {
                }
                if (mOpenedParentLink)
                {
                    mParent.CloseLink();
                }
                return;
            }
            Comms.Close();
        }

        /// <summary>
        /// Identifies the module on the open link from its "ident?" reply
        /// </summary>
        internal bool Identify()
        {
            SynchronousResponseReader Reply = RunOnLink("ident?");
            List<string> Errors = new List<string>();
            // A failed reply, or one without a serial, leaves the previous identity and errors
            // untouched and returns false.
            DeviceIdentity Identity = Reply.Success ? DeviceIdentity.FromIdentReply(Reply.TerminalResponse, Errors) : null;
            if (Identity == null)
            {
                return false;
            }
            mIdentity = Identity;
            // Parse errors are kept even when identification succeeds, which makes
            // HasCompleteInformation false.
            IdentificationErrors = Errors;
            return true;
        }

        internal void AddConnection(EnumeratedDeviceTarget Target)
        {
            lock (mLinkLock)
            {
                // A new dictionary is filled and swapped in, so readers holding the old one are
                // not disturbed.
                Dictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> Connections = new Dictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget>(mConnections);
                Connections[Target.DeviceComms] = Target;
                mConnections = Connections;
                // The first connection added to a device that has no target becomes its
                // DeviceTarget.
                if (mTarget == null)
                {
                    mTarget = Target;
                }
            }
        }

        internal void RemoveConnection(EnumeratedDeviceTarget.CommsType Type)
        {
            lock (mLinkLock)
            {
                Dictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> Connections = new Dictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget>(mConnections);
                Connections.Remove(Type);
                mConnections = Connections;
                // While no connection is open, a removed current target is replaced by any
                // remaining connection, or by null when none is left. While a connection is open,
                // the device keeps the removed target.
                if (mTarget != null && mTarget.DeviceComms == Type && !mConnectionOpen)
                {
                    mTarget = Connections.Values.FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// An enclosure offers the connections of its members
        /// </summary>
        internal void SetConnections(Dictionary<EnumeratedDeviceTarget.CommsType, EnumeratedDeviceTarget> Connections)
        {
            // The dictionary is stored as given, not copied.
            mConnections = Connections;
        }
    }
}
