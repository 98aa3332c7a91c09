/*
 * Tests the module update search end to end and its version rules. In the first test a local web
 * site serves product update files and one pack. StandIns starts five modules on ports 6310 to
 * 6314, the locator finds them over Telnet, and SearchForModuleUpdates runs on the shared UI
 * thread through WebSite.RunUi, which records the summary message box. The theories parse update
 * text with CreateAndAddUpdate and call the firmware and FPGA comparisons directly. The "Updates"
 * collection keeps these tests from running in parallel with the other update tests, which also
 * change the process-wide proxy and static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.ModuleSelector;
using Xunit;

namespace Renmeza.Torridon.Tests
{
    [Collection("Updates")]
    public class ModuleUpdateTests
    {
        /// <summary>
        /// Builds one module's text block: PRODUCT is the first four characters of Part, so Part
        /// must be at least four characters long, and a null Fpga leaves out the FPGA line.
        /// </summary>
        private static string Module(int Port, string Serial, string Part, string Firmware, string Fpga)
        {
            return "[" + Port + "]\nSERIAL: " + Serial + "\nNAME: Power Module\nPART: " + Part + "\nPRODUCT: " + Part.Substring(0, 4)
                + "\nFW: " + Firmware + (Fpga == null ? "" : "\nFPGA: " + Fpga) + "\nALIAS: NOT SET\nNETBIOS: RMZ-" + Serial + "\nMODE: RUN\n";
        }

        [Fact]
        public void SearchReportsEachModuleAndTheirPackDownloads()
        {
            using (WebSite Site = new WebSite(6304))
            {
                Site.Write("products/2001.txt", "VER: 1\nPARTS: 2001-001, 2001-002\nFW: 11 1.10\nFPGA: 21 1.1\nPACK: http://www.renmeza.example/packs/2001%20Pack.zip\n");
                Site.Write("products/2003.txt", "VER: 1\nPARTS: 2003-001\nFW: 13 1.x\n");
                Site.Write("packs/2001 Pack.zip", "pack");
                Site.Start();
                // Chosen so that each module gives a different result: M1 has older firmware (1.9
                // against 1.10) and M2 an older FPGA 21 (1.0 against 1.1). M3's product 2002 has
                // no file, M4 matches the offer, and M5's product file offers the unparsable
                // version "1.x".
                Site.StandIns.StartModules(Module(6310, "M1", "2001-001", "11 1.9", "21 1.1") + Module(6311, "M2", "2001-002", "11 1.10.0", "21 1.0")
                    + Module(6312, "M3", "2002-001", "12 1.0", null) + Module(6313, "M4", "2001-001", "11 1.10", null) + Module(6314, "M5", "2003-001", "13 1.0", null), 6310);
                LocateDevices Locator = new LocateDevices(null);
                for (int Port = 6310; Port <= 6314; Port++)
                    Locator.LanAddresses.Add("127.0.0.1:" + Port);
                List<string> Errors;
                Locator.ScanForDevices(out Errors, new List<EnumeratedDeviceTarget.CommsType>() { EnumeratedDeviceTarget.CommsType.Telnet });
                // Polls every 100 ms, for at most 300 polls (about 30 s), until the scan is no
                // longer running.
                for (int Wait = 0; Wait < 300 && Locator.GetStatusOfScan() == ScanStautus.Running; Wait++)
                    Thread.Sleep(100);
                // Sorting by serial puts the devices in the order M1 to M5, so the
                // HasUpdateAvailable array and Devices[1] (M2) below line up with the modules.
                List<AttachedDevice> Devices = Locator.FoundDevices.OrderBy(Device => Device.IdentityInfo.PrimarySerialNumber).ToList();

                // One program run has one screen, which SearchForModuleUpdates keeps; forget other tests' screens and updates
                typeof(SearchForModuleUpdates).GetField("mSelectionScreen", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                ModuleUpdatesHandler.DeviceUpdates.Clear();
                List<string> Shown = WebSite.RunUi(() =>
                {
                    ModuleSelectorScreen Screen = new ModuleSelectorScreen(null, Locator, new ToolStripItem[0]);
                    // Reading Handle creates the screen's window on the UI thread before the
                    // search uses the screen.
                    IntPtr Created = Screen.Handle;
                    new SearchForModuleUpdates(Screen, true).SearchForUpdate(Devices);
                }, Messages => true);

                // M2's firmware 1.10.0 is not older than the offered 1.10, so only its FPGA update
                // is reported. M4 is the one module counted as up to date.
                Assert.Equal(new[] { "Module Updates: M1: FW Update: 1.10\nM2: CPLD Update: 1.1\nM5: Error: Invalid update information\nNo update information for: M3\n1 module(s) up to date" }, Shown);
                // M5's invalid update information gives it no available update, the same as M3 and
                // M4.
                Assert.Equal(new[] { true, true, false, false, false }, Devices.Select(Device => Device.HasUpdateAvailable));
                string Folder = Path.Combine(Site.DataDirectory, "saved");
                Directory.CreateDirectory(Folder);
                // Devices[1] is M2, whose part 2001-002 shares product 2001's pack. The %20 in the
                // pack URL becomes a space in the saved file name.
                DownloadModuleUpdates.DownloadUpdate(ModuleUpdatesHandler.UpdateForDevice(Devices[1].IdentityInfo), Folder);
                Assert.Equal("pack", File.ReadAllText(Path.Combine(Folder, "2001 Pack.zip")));
            }
        }

        /// <summary>
        /// The offer counts only when it is newer and carries the module's firmware number. 2.10
        /// beats 2.9 because the parts are compared as numbers. 2.5 is not newer than 2.5.0, and
        /// number 11 does not match 12. An offer with no number ("2.6") is accepted for any module.
        /// </summary>
        [Theory]
        [InlineData("11 2.10", "11", "2.9", true)]
        [InlineData("11 2.5", "11", "2.5.0", false)]
        [InlineData("11 2.6", "12", "2.5", false)]
        [InlineData("2.6", "12", "2.5", true)]
        public void FirmwareUpdateIsANewerVersionOfTheSameFirmware(string Offered, string DeviceNumber, string DeviceVersion, bool Expected)
        {
            // CreateAndAddUpdate returns the dictionary keyed by part, so ["P"] picks the update
            // parsed for part P.
            ModuleUpdateInfo Update = ModuleUpdatesHandler.CreateAndAddUpdate("VER: 1\nPARTS: P\nFW: " + Offered, new Dictionary<string, ModuleUpdateInfo>())["P"];
            Assert.Equal(Expected, ModuleUpdatesHandler.IsFirmwareUpdate(Update, DeviceNumber, new Version(DeviceVersion)));
        }

        /// <summary>
        /// An update counts only when one of the module's FPGAs has the same number and an older
        /// version. An equal version, another number or an empty list all give false.
        /// </summary>
        [Theory]
        [InlineData("21 1.3", "20 0.1;21 1.2", true)]
        [InlineData("21 1.3", "21 1.3.0", false)]
        [InlineData("21 1.3", "20 1.0", false)]
        [InlineData("21 1.3", "", false)]
        public void FpgaUpdateIsANewerVersionOfAnFpgaTheModuleHas(string Offered, string DeviceFpgas, bool Expected)
        {
            ModuleUpdateInfo Update = ModuleUpdatesHandler.CreateAndAddUpdate("VER: 1\nPARTS: P\nFPGA: " + Offered, new Dictionary<string, ModuleUpdateInfo>())["P"];
            // DeviceFpgas holds "number version" pairs separated by ';'. RemoveEmptyEntries turns
            // "" into an empty list, not one malformed entry.
            List<FpgaInfo> Fpgas = DeviceFpgas.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Fpga => new FpgaInfo() { FpgaNumber = Fpga.Split(' ')[0], FpgaVersion = new Version(Fpga.Split(' ')[1]) }).ToList();
            Assert.Equal(Expected, ModuleUpdatesHandler.IsFpgaUpdate(Update, Fpgas));
        }
    }
}
