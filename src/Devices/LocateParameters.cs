using System;

namespace Renmeza.Torridon.Devices
{
    public enum UserAccesControlState
    {
        UserIdRequired,
        UserIdSpecified,
        UserIdCanceled,
        UserIdAccepted
    }

    public enum ScanStautus
    {
        Stopped,
        Running
    }

    /// <summary>
    /// The user ID a module asks for, passed to and back from the open callbacks
    /// </summary>
    public class UserAccesControlInfo
    {
        public UserAccesControlInfo()
        {
            id = "";
        }

        public string id { get; set; }

        public UserAccesControlState userAccesControlState { get; set; }
    }

    public class OpenParameters
    {
        /// <summary>
        /// Asked for a user ID while the module answers "conf user?" with REQUIRED
        /// </summary>
        public Func<UserAccesControlInfo, UserAccesControlInfo> userAccesControlNeededCallback { get; set; }

        /// <summary>
        /// Told once the module has accepted a user ID
        /// </summary>
        public Func<UserAccesControlInfo, UserAccesControlInfo> userAccesControlClearedCallback { get; set; }
    }

    public class LocateParameters
    {
        public LocateParameters()
        {
            openParameters = new OpenParameters();
            LanTimeout = 3000;
        }

        public OpenParameters openParameters { get; private set; }

        /// <summary>
        /// Reply timeout on LAN links, in ms
        /// </summary>
        public int LanTimeout { get; set; }
    }

    public class ConnectionsChangedEventArgs : EventArgs
    {
        public ConnectionsChangedEventArgs(AttachedDevice DeviceAffected)
        {
            this.DeviceAffected = DeviceAffected;
        }

        public AttachedDevice DeviceAffected { get; private set; }
    }
}
