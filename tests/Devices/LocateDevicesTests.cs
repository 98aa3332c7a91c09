/*
 * Checks LocateDevices against module servers started through StandIns. Each test writes module
 * definitions in the bracketed text format, may map serial line names onto their ports, then scans
 * or builds targets by hand, and asserts on FoundDevices, identity fields, parent and child links
 * and the events raised. The constructor wires the user-ID callbacks to a queue of prepared
 * answers and records every prompt and every clear; each locator event is stored in mEvents as
 * "kind serial". xUnit creates a new instance per test, so each test gets its own locator and
 * servers, and Dispose closes both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Renmeza.Torridon.Devices;
using Xunit;

namespace Renmeza.Torridon.Tests
{
    /// <summary>
    /// LocateDevices against the module stand-in on ports 6101-6112 and the serial lines /dev/ttyS101,
    /// /dev/ttyS102 and /dev/ttyUSB93
    /// </summary>
    public class LocateDevicesTests : IDisposable
    {
        /// <summary>
        /// One module listed on ports 6101 and 6102; the scan test reaches 6101 through a serial
        /// line and 6102 over LAN, so the same serial arrives twice.
        /// </summary>
        private const string Module = "[6101,6102]\nSERIAL: 10101\nNAME: Power Module\nPART: 2001-001\nPRODUCT: 2001\nFW: 2001-F 1.2.3\n" +
            "FPGA: 2001-G 4.5\nALIAS: rig2\nNETBIOS: PWR10101\nMODE: BOOT\n";
        /// <summary>
        /// Two modules sharing enclosure 90001 at positions 1 and 2; the scan test expects an extra
        /// enclosure device to be created above them.
        /// </summary>
        private const string Enclosure = "[6104]\nSERIAL: 10104\nNAME: Load Module\nENCLOSURE: 90001 1\n[6105]\nSERIAL: 10105\nNAME: Load Module\nENCLOSURE: 90001 2\n";
        /// <summary>
        /// A controller on 6110 with sub-modules at array addresses 2.1 and 3.1.
        /// </summary>
        private const string Controller = "[6110]\nSERIAL: 30110\nNAME: Array Controller\nCONTROLLER: YES\n" +
            "[6110/2.1]\nSERIAL: 20021\nNAME: Sub Module\n[6110/3.1]\nSERIAL: 20031\nNAME: Sub Module\n";
        /// <summary>
        /// The USER field makes this module require ID ABCD1234 before a connection opens, as the
        /// user-ID test depends on.
        /// </summary>
        private const string UserModule = "[6103]\nSERIAL: 10103\nNAME: Locked Module\nUSER: ABCD1234\n";
        private readonly StandIns mStandIns = new StandIns();
        private readonly List<string> mEvents = new List<string>();
        private readonly LocateDevices mLocator;
        private readonly Queue<string> mUserIds = new Queue<string>();
        private readonly List<string> mPromptedWith = new List<string>();
        private int mCleared;

        public LocateDevicesTests()
        {
            LocateParameters Parameters = new LocateParameters();
            Parameters.LanTimeout = 1000;
            // Records the ID the locator offers, answers with the next queued ID, and cancels when
            // the queue is empty; on cancel Info.id keeps the offered value.
            Parameters.openParameters.userAccesControlNeededCallback = Info =>
            {
                mPromptedWith.Add(Info.id);
                string Id = mUserIds.Count > 0 ? mUserIds.Dequeue() : null;
                Info.userAccesControlState = Id == null ? UserAccesControlState.UserIdCanceled : UserAccesControlState.UserIdSpecified;
                Info.id = Id ?? Info.id;
                return Info;
            };
            // Counts clears; the user-ID test expects exactly one after a successful open.
            Parameters.openParameters.userAccesControlClearedCallback = Info => { mCleared++; return Info; };
            mLocator = new LocateDevices(Parameters);
            mLocator.NewDeviceWasDiscovered += (Sender, E) => Record("new", Sender);
            mLocator.DeviceConnectionsWereChanged += (Sender, E) => Record("changed", Sender);
            mLocator.DeviceWasRemoved += (Sender, E) => Record("removed", Sender);
            mLocator.ControllerScanComplete += (Sender, E) => Record("controller", Sender);
        }

        public void Dispose()
        {
            mLocator.Close();
            mStandIns.Dispose();
        }

        private void Record(string Event, object Sender)
        {
            lock (mEvents)
            {
                mEvents.Add(Event + " " + ((AttachedDevice)Sender).IdentityInfo.PrimarySerialNumber);
            }
        }

        private void Scan(params EnumeratedDeviceTarget.CommsType[] Types)
        {
            List<string> Errors;
            // ScanForDevices only starts the scan; the loop polls its status every 100 ms for up
            // to 300 times, about 30 s, and the scan must have finished by then.
            Assert.True(mLocator.ScanForDevices(out Errors, new List<EnumeratedDeviceTarget.CommsType>(Types)));
            Assert.Empty(Errors);
            for (int Waits = 0; mLocator.GetStatusOfScan() == ScanStautus.Running && Waits < 300; Waits++)
            {
                Thread.Sleep(100);
            }
            Assert.NotEqual(ScanStautus.Running, mLocator.GetStatusOfScan());
        }

        private AttachedDevice Found(string Serial)
        {
            // Returns null when the serial is not found, which
            // RescanRemovesAModuleThatNoLongerAnswers relies on.
            return mLocator.FoundDevices.Find(Device => Device.IdentityInfo.PrimarySerialNumber == Serial);
        }

        [Fact]
        public void ScanListsAModuleOnSerialAndLanOnceWithBothLinksAndItsIdentity()
        {
            mStandIns.StartModules(Module, 6101);
            // Serves the module on port 6101 as serial line /dev/ttyS101.
            mStandIns.StartSerialLine("/dev/ttyS101", 6101);
            mLocator.LanAddresses = new List<string>() { "127.0.0.1:6102" };

            Scan(EnumeratedDeviceTarget.CommsType.Serial, EnumeratedDeviceTarget.CommsType.Telnet);

            AttachedDevice Device = Found("10101");
            // The serial and LAN finds of 10101 must merge into one device that holds both links.
            Assert.Single(mLocator.FoundDevices.FindAll(Other => Other.IdentityInfo.PrimarySerialNumber == "10101"));
            Assert.Equal("/dev/ttyS101", Device.AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.Serial].SerialPort);
            Assert.Equal(6102, Device.AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.Telnet].Port);
            Assert.Equal("127.0.0.1", Device.IpAddress);
            DeviceIdentity Id = Device.IdentityInfo;
            // Version fields split into a part number and a Version: "2001-F 1.2.3" gives 2001-F
            // and 1.2.3, and "2001-G 4.5" gives FPGA 2001-G and 4.5.
            Assert.Equal(new object[] { "Power Module", "2001-001", "2001", "2001-F", new Version(1, 2, 3), "2001-G", new Version(4, 5), "rig2", "PWR10101" },
                new object[] { Id.Name, Id.PartNumber, Id.ProductNumber, Id.FirmwareNumber, Id.FirmwareVer, Id.FpgaNumbers[0].FpgaNumber, Id.FpgaNumbers[0].FpgaVersion, Id.Alias, Id.NetBios });
            // The definition's MODE: BOOT must map to DeviceModes.BootLoad.
            Assert.Equal(DeviceModes.BootLoad, Device.DeviceMode);
            Assert.True(Device.HasCompleteInformation);
            // The first link raises "new" and the second link, added to the same device, raises
            // "changed".
            Assert.Equal(new List<string>() { "new 10101", "changed 10101" }, mEvents.FindAll(Event => Event.EndsWith("10101")));
        }

        [Fact]
        public void PortsAreUsbOrSerialByTheDriverInTheWindowsSerialDeviceMap()
        {
            mStandIns.StartModules("[6111]\nSERIAL: 10111\nNAME: Usb Module\n[6112]\nSERIAL: 10112\nNAME: Serial Module\n", 6111);
            mStandIns.StartSerialLine("/dev/ttyS102", 6111);
            mStandIns.StartSerialLine("/dev/ttyUSB93", 6112);
            try
            {
                // The type follows the driver name in the map, not the path: VCP0 makes
                // /dev/ttyS102 Usb, and Serial0 makes /dev/ttyUSB93 Serial even though its name
                // contains USB.
                using (RegistryKey Map = Registry.LocalMachine.CreateSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"))
                {
                    Map.SetValue("\\Device\\VCP0", "/dev/ttyS102");
                    Map.SetValue("\\Device\\Serial0", "/dev/ttyUSB93");
                }
                Scan(EnumeratedDeviceTarget.CommsType.Usb, EnumeratedDeviceTarget.CommsType.Serial);
            }
            finally
            {
                // Deleted in finally so the map cannot reach other tests when the scan fails;
                // false means no throw when the key is already gone.
                Registry.LocalMachine.DeleteSubKeyTree("HARDWARE\\DEVICEMAP\\SERIALCOMM", false);
            }

            Assert.Equal("/dev/ttyS102", Found("10111").AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.Usb].SerialPort);
            Assert.Equal("/dev/ttyUSB93", Found("10112").AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.Serial].SerialPort);
        }

        [Fact]
        public void EnclosureMembersAreListedUnderTheirEnclosure()
        {
            mStandIns.StartModules(Enclosure, 6104);
            mLocator.LanAddresses = new List<string>() { "127.0.0.1:6104", "127.0.0.1:6105" };

            Scan(EnumeratedDeviceTarget.CommsType.Telnet);

            List<AttachedDevice> Devices = mLocator.FoundDevices;
            // Three devices: enclosure 90001, listed first, plus its two members.
            Assert.Equal(3, Devices.Count);
            Assert.True(Devices[0].IsEnclosure);
            Assert.Equal("90001", Devices[0].IdentityInfo.PrimarySerialNumber);
            // Sorted because only the set of positions is checked, not the order FindChildren
            // returns them in.
            List<string> Positions = new List<string>(Array.ConvertAll(mLocator.FindChildren(Devices[0]), Member => Member.IdentityInfo.EnclosurePosition));
            Positions.Sort();
            Assert.Equal(new List<string>() { "1", "2" }, Positions);
            Assert.All(Devices.GetRange(1, 2), Member => Assert.Same(Devices[0], Member.ParentDevice));
        }

        [Fact]
        public void RescanRemovesAModuleThatNoLongerAnswers()
        {
            mStandIns.StartModules(Module + Enclosure, 6101);
            mLocator.LanAddresses = new List<string>() { "127.0.0.1:6102", "127.0.0.1:6104" };
            Scan(EnumeratedDeviceTarget.CommsType.Telnet);
            AttachedDevice Gone = Found("10101");

            // Overwriting DataFile drops the Power Module definition, so the second scan no longer
            // finds 10101.
            File.WriteAllText(mStandIns.DataFile, Enclosure);
            Scan(EnumeratedDeviceTarget.CommsType.Telnet);

            Assert.Null(Found("10101"));
            // The removed device object loses all its links, not just its place in FoundDevices.
            Assert.Empty(Gone.AvailableConnectionTypes);
            Assert.NotNull(Found("10104"));
            Assert.Contains("removed 10101", mEvents);
        }

        [Fact]
        public void ControllerSubModulesAreFoundIdentifiedAndOpenedThroughPortMode()
        {
            mStandIns.StartModules(Controller, 6110);
            mLocator.LanAddresses = new List<string>() { "127.0.0.1:6110" };

            Scan(EnumeratedDeviceTarget.CommsType.Telnet);

            AttachedDevice Parent = Found("30110");
            AttachedDevice[] Subs = mLocator.FindChildren(Parent);
            // Addresses come back in order, so Subs[1] is 3.1, whose serial is 20031.
            Assert.Equal(new[] { "2.1", "3.1" }, Array.ConvertAll(Subs, Sub => Sub.AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.ArrayController].Address));
            Assert.Equal("20031", Subs[1].IdentityInfo.PrimarySerialNumber);
            Assert.True(Subs[1].IsControllerSubDevice && Parent.HasBeenScannedForSubDevices);
            Assert.Null(mLocator.ErrorForControllerScan(Parent));
            Assert.Contains("controller 30110", mEvents);

            // The sub-module is reached through the controller's link, so the parent opens first,
            // and the sub is closed before the parent answers its own ident? again.
            Assert.True(Parent.OpenConnection());
            Assert.True(Subs[1].OpenConnection());
            Assert.Contains("SERIAL: 20031", Subs[1].ExecuteTerminalCommand("ident?").TerminalResponse);
            Subs[1].CloseConnection();
            Assert.Contains("SERIAL: 30110", Parent.ExecuteTerminalCommand("ident?").TerminalResponse);
            Parent.CloseConnection();
        }

        /// <summary>
        /// Cases: the right ID at once opens with one prompt offering ""; a wrong ID first causes a
        /// second prompt offering WRONG123, giving ",WRONG123"; no answers cancels the first prompt
        /// and the open fails.
        /// </summary>
        [Theory]
        [InlineData("ABCD1234", true, "")]
        [InlineData("WRONG123,ABCD1234", true, ",WRONG123")]
        [InlineData("", false, "")]
        public void OpenConnectionGivesTheUserIdTheModuleWants(string Answers, bool Opens, string Prompts)
        {
            mStandIns.StartModules(UserModule, 6103);
            foreach (string Id in Answers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                mUserIds.Enqueue(Id);
            }
            // The target comes from the address string, and the device is identified before
            // OpenConnection is asked to handle the ID.
            AttachedDevice Device = new AttachedDevice(mLocator.LocateRestTargets("127.0.0.1:6103")[0]);
            Device.LanTimeout = 1000;
            Assert.True(mLocator.IdentifyTerminalDevice(Device, true));

            Assert.Equal(Opens, Device.OpenConnection());

            Assert.Equal(Prompts, string.Join(",", mPromptedWith));
            Assert.Equal(Opens ? 1 : 0, mCleared);
            if (Opens)
            {
                Assert.Equal(new List<string>() { "Hello from Locked Module" }, Device.ExecuteTerminalCommand("hello?").TerminalResponse);
                Device.CloseConnection();
            }
        }

        [Fact]
        public void CommandLinePathReachesASubModule()
        {
            mStandIns.StartModules(Controller, 6110);
            // An address where nothing listens yields an empty target list rather than an error.
            Assert.Empty(mLocator.LocateRestTargets("127.0.0.1:6199"));

            AttachedDevice Main = new AttachedDevice(mLocator.LocateRestTargets("127.0.0.1:6110")[0]);
            Main.LanTimeout = 1000;
            mLocator.IdentifyTerminalDevice(Main, false);
            Assert.True(Main.IsController);
            // Takes the target whose address starts with "2.", which is 2.1, serial 20021.
            EnumeratedDeviceTarget SubTarget = mLocator.LocateArraySubTargets(Main, true).Find(Target => Target.Address.StartsWith("2."));
            AttachedDevice Sub = mLocator.createControllerDeviceFromDeviceTarget(SubTarget, Main);
            mLocator.IdentifyTerminalDevice(Sub, false);

            Assert.Equal("20021", Sub.IdentityInfo.PrimarySerialNumber);
            Assert.Same(Main, Sub.ParentDevice);
            Assert.True(Sub.OpenConnection());
            Assert.Equal(new List<string>() { "Hello from Sub Module" }, Sub.ExecuteTerminalCommand("hello?").TerminalResponse);
            Sub.CloseConnection();
        }

        [Fact]
        public void CommandThatTimesOutOnTheOpenLinkRaisesDeviceTimeout()
        {
            // The peer answers only "conf user?", with NONE and a prompt, and sends nothing for
            // other lines, so the link opens but hello? gets no reply.
            AttachedDevice Device = new AttachedDevice(new EnumeratedDeviceTarget(EnumeratedDeviceTarget.CommsType.Telnet, "127.0.0.1", null, StandIns.StartPeer(Line => Line == "conf user?" ? "NONE\r\n>" : "")));
            Device.LanTimeout = 500;
            int Timeouts = 0;
            Device.DeviceTimeout += (Sender, E) => Timeouts++;
            Assert.True(Device.OpenConnection());

            // With LanTimeout 500 the command gives up with Error "TIMEOUT" and raises
            // DeviceTimeout exactly once.
            Assert.Equal("TIMEOUT", Device.ExecuteTerminalCommand("hello?").Error);

            Assert.Equal(1, Timeouts);
            Device.CloseConnection();
        }

        [Fact]
        public void DemoDeviceAnswersFromItsEntryAndRevision()
        {
            AttachedDemoDevice Demo = AttachedDemoDevice.LoadDemoDevices().Find(Device => Device.Name == "Power Module");

            // The demo entry lists its revisions, and RunCommand answers according to the revision
            // passed, as the FW line for 1.1.0 shows.
            Assert.Equal(new List<string>() { "1.0.0", "1.1.0", "2.0.0" }, Demo.Revisions);
            Assert.Contains("FW: 2001-FW 1.1.0", Demo.RunCommand("ident?", "1.1.0"));
            Assert.Contains("PART: 2001-001", Demo.RunCommand("ident?", "1.1.0"));
            // The demo device answers "conf user?" with a single error line instead of a user
            // setting.
            Assert.Equal(new List<string>() { "ERROR: DEMO DEVICE" }, Demo.RunCommand("conf user?", "1.1.0"));
        }
    }
}
