/*
 * Drives the whole program under xUnit. ProgramRun is one fixture shared by every ProgramTests
 * test. It turns access control off in the local-machine registry, sets the saved settings and
 * starts the controller on its own STA thread with a message loop. It then starts modules on local
 * ports and waits until the selection grid lists them. Tests reach the forms only through OnUi,
 * which runs work on that thread and fails fast if the thread has died. They poll with WaitFor
 * because scans and redraws land later. Since the program is shared, tests that change favourites,
 * settings or open terminals restore them before ending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Renmeza.Controls.TreeGrid;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.LookAndFeel;
using Renmeza.Torridon.ModuleSelector;
using Renmeza.Torridon.ModuleSelector.Properties;
using Torridon_Terminal;
using Xunit;

namespace Renmeza.Torridon.Tests.Program
{
    /// <summary>
    /// The program's controller and module selector on a UI thread, scanning the module stand-in
    /// on the LAN (ports 6201-6210), with access control off while it runs
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// Registry path under HKLM whose AccessControl value the constructor sets to 0; the value
        /// outlives the process, so Dispose must put it back.
        /// </summary>
        private const string Key = "SOFTWARE\\Renmeza\\TestMonkey2\\AccessControl\\";
        /// <summary>
        /// Each bracketed header is the port a module answers on. The "[6210/2.1]" section is a
        /// sub-module behind the controller on 6210, shown at enclosure position "2.1". The
        /// unreadable FW line of 10005 is what later makes its update cell show the Error icon.
        /// </summary>
        private const string ModuleData =
            "[6201]\nSERIAL: 10001\nNAME: Power Module\nPART: 2001-001\nPRODUCT: 2001\nFW: 11 1.2.0\nMODE: RUN\n" +
            "[6203]\nSERIAL: 10005\nNAME: Odd Module\nPART: 2001-003\nPRODUCT: 2001\nFW: garbage\nMODE: RUN\n" +
            "[6210]\nSERIAL: 30001\nNAME: Array Controller\nPART: 3001-001\nPRODUCT: 3001\nFW: 31 2.0.0\nMODE: RUN\nCONTROLLER: YES\n" +
            "[6210/2.1]\nSERIAL: 20001\nNAME: Load Module\nPART: 2002-001\nPRODUCT: 2002\nFW: 12 1.0.0\nMODE: RUN\n";
        /// <summary>
        /// Null when the value did not exist, so Dispose deletes it instead of writing null back.
        /// </summary>
        private readonly object mSavedAccessControl;
        /// <summary>
        /// Owns the controller's forms and message loop; OnUi checks that it is still alive.
        /// </summary>
        private readonly Thread mUi;
        public readonly StandIns Modules = new StandIns();
        /// <summary>
        /// Assigned inside the UI thread's start routine; the constructor reads it only after Ready
        /// is set or the wait times out.
        /// </summary>
        public InternalController Controller;

        public ProgramRun()
        {
            using (RegistryKey Values = Registry.LocalMachine.CreateSubKey(Key))
            {
                mSavedAccessControl = Values.GetValue("AccessControl");
                Values.SetValue("AccessControl", 0);
            }
            // 6204 is scanned but ModuleData puts nothing there, and 99999 is a favourite that no
            // module has, so it appears as an absent favourite.
            Settings.Default.LanAddresses = "127.0.0.1:6201\n127.0.0.1:6203\n127.0.0.1:6204\n127.0.0.1:6210";
            Settings.Default.ConnectionPreferences = "Telnet";
            Settings.Default.Favourites = "99999";
            Settings.Default.UpdateFrequency = UpdateCheckerFrequency.Never;
            using (ManualResetEventSlim Ready = new ManualResetEventSlim())
            {
                mUi = new Thread(() =>
                {
                    // Created on this thread so its forms belong to it and BeginInvoke calls run
                    // in this thread's loop.
                    Controller = new InternalController(new string[0]);
                    Ready.Set();
                    // A loop with no main form runs until the process ends; IsBackground keeps it
                    // from holding the test host open.
                    Application.Run();
                });
                mUi.IsBackground = true;
                // Windows Forms controls need a single-threaded apartment, so this must be set
                // before Start.
                mUi.SetApartmentState(ApartmentState.STA);
                mUi.Start();
                // Waits at most 20 s; on timeout Controller is still null and the check below
                // throws.
                Ready.Wait(20000);
            }
            if (Controller == null)
                throw new InvalidOperationException("The controller did not start");
            // Modules start only once the controller exists; the second argument is the first
            // port, 6201.
            Modules.StartModules(ModuleData, 6201);
            // Showing the form and loading the list touch controls, so they must run on the UI
            // thread.
            OnUi(() =>
            {
                Controller.SelectionScreen.Show();
                Controller.SelectionScreen.LoadPhysicalDeviceList();
                return true;
            });
            // Returns once the grid is complete or after 30 s; WaitFor never throws, so a missing
            // module surfaces as a failed assertion in a test.
            WaitForModules();
        }

        /// <summary>
        /// Runs Work on the UI thread; fails at once, rather than waiting for good, when an
        /// exception the program does not catch has ended that thread
        /// </summary>
        public T OnUi<T>(Func<T> Work)
        {
            // Row and Cell call OnUi from inside OnUi work. Running directly here avoids posting
            // to the UI thread from itself and then waiting for it, which would never finish.
            if (!Controller.InvokeRequired)
                return Work();
            // BeginInvoke rather than Invoke so the loop below can notice a dead UI thread instead
            // of blocking for ever.
            IAsyncResult Running = Controller.BeginInvoke(Work);
            while (!Running.AsyncWaitHandle.WaitOne(100))
            {
                if (!mUi.IsAlive)
                    throw new InvalidOperationException("The program's UI thread has ended");
            }
            // EndInvoke rethrows any exception thrown by Work on the UI thread.
            return (T)Controller.EndInvoke(Running);
        }

        /// <summary>
        /// Returns silently whether or not Condition became true; callers assert afterwards. For
        /// 5000 ms, Condition is checked at 0, 100, … 5000, which is 51 checks and 50 sleeps.
        /// </summary>
        public static void WaitFor(Func<bool> Condition, int Milliseconds)
        {
            for (int Waited = 0; !Condition() && Waited < Milliseconds; Waited += 100)
            {
                Thread.Sleep(100);
            }
        }

        public TreeGridView Grid
        {
            get { return Controller.SelectionScreen.Grid; }
        }

        /// <summary>
        /// The first grid row showing the serial number, or null
        /// </summary>
        public TreeGridNode Row(string Serial)
        {
            // Serial.Equals on the cell value treats a null or non-string cell as no match rather
            // than throwing.
            return OnUi(() => Grid.Rows.Cast<TreeGridNode>().FirstOrDefault(r => Serial.Equals(r.Cells["colPrimarySerial"].Value)));
        }

        public object Cell(string Serial, string Column)
        {
            // Row runs twice, both times directly, because this lambda is already on the UI
            // thread.
            return OnUi(() => Row(Serial) == null ? null : Row(Serial).Cells[Column].Value);
        }

        /// <summary>
        /// Waits until the scan has listed every module, the controller's sub-module included
        /// </summary>
        public void WaitForModules()
        {
            // A child node without a Tag is not counted, so the wait lasts until 6210's sub-module
            // has been filled in under 30001.
            WaitFor(() => Row("10001") != null && Row("10005") != null && Row("30001") != null
                && OnUi(() => Row("30001").Nodes.Any(n => n.Tag != null)), 30000);
        }

        public void Dispose()
        {
            using (RegistryKey Values = Registry.LocalMachine.CreateSubKey(Key))
            {
                if (mSavedAccessControl == null)
                    Values.DeleteValue("AccessControl", false);
                else
                    Values.SetValue("AccessControl", mSavedAccessControl);
            }
            // Reset returns the settings to their defaults, not to the values they had before the
            // run.
            Settings.Default.Reset();
            // Stops the modules only after the settings are reset.
            Modules.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates one ProgramRun before the first test here and disposes it after the last, so
    /// all tests share one program and grid.
    /// </summary>
    public class ProgramTests : IClassFixture<ProgramRun>
    {
        private readonly ProgramRun mRun;

        public ProgramTests(ProgramRun Run)
        {
            mRun = Run;
            // An earlier test may have rebuilt the grid or changed the LAN list; this waits for
            // the full list again before each test.
            mRun.WaitForModules();
        }

        /// <summary>
        /// Calls the grid's click handlers directly with the cell's column and row indexes instead
        /// of generating mouse input; Twice selects the double-click handler.
        /// </summary>
        private void Click(string Serial, string Column, bool Twice)
        {
            mRun.OnUi(() =>
            {
                DataGridViewCellEventArgs Args = new DataGridViewCellEventArgs(mRun.Grid.Columns[Column].Index, mRun.Row(Serial).Index);
                if (Twice)
                    mRun.Controller.SelectionScreen.Grid_CellDoubleClick(mRun.Grid, Args);
                else
                    mRun.Controller.SelectionScreen.Grid_CellClick(mRun.Grid, Args);
                return true;
            });
        }

        [Fact]
        public void FavouritesAreSavedAndListedFirstEvenWhileAbsent()
        {
            // The absent favourite 99999 sits on row 0 and is greyed.
            Assert.Equal("99999", mRun.OnUi(() => mRun.Grid.Rows[0].Cells["colPrimarySerial"].Value));
            Assert.Same(Resources.Favourite, mRun.Cell("99999", "colFavourite"));
            Assert.Equal(Color.Gray, mRun.OnUi(() => mRun.Row("99999").DefaultCellStyle.ForeColor));

            // Each click on the favourite cell toggles it. The first click saves 10005 and moves
            // it to row 1, right after 99999; the second click removes it.
            Click("10005", "colFavourite", false);
            Assert.Contains("10005", Settings.Default.Favourites);
            Assert.Equal("10005", mRun.OnUi(() => mRun.Grid.Rows[1].Cells["colPrimarySerial"].Value));
            Assert.Same(Resources.Favourite, mRun.Cell("10005", "colFavourite"));

            Click("10005", "colFavourite", false);
            Assert.DoesNotContain("10005", Settings.Default.Favourites);
            Assert.Same(Resources.NotFavourite, mRun.Cell("10005", "colFavourite"));

            // a favourite controller lists its sub-modules, without the "No Sub-Devices" row
            Click("30001", "colFavourite", false);
            Assert.Equal(new object[] { "20001" }, mRun.OnUi(() => mRun.Row("30001").Nodes.Select(n => n.Cells[mRun.Grid.Columns["colPrimarySerial"].Index].Value).ToArray()));
            // Toggled back so the other tests see only the fixture's favourite.
            Click("30001", "colFavourite", false);
        }

        [Fact]
        public void IconsShowIdentificationErrorsUpdatesAndLockedPorts()
        {
            // 10005's unreadable firmware shows the Error icon; 10001 has no update yet, so its
            // cell is null.
            Assert.Same(Resources.Error, mRun.Cell("10005", "colUpdate"));
            Assert.Null(mRun.Cell("10001", "colUpdate"));

            // redrawing the one row keeps the selection the user has made since the last full redraw
            mRun.OnUi(() =>
            {
                mRun.Grid.ClearSelection();
                mRun.Row("10005").Selected = true;
                return true;
            });
            // Called from the test thread; the wait below allows the icon to appear after the call
            // returns.
            mRun.Controller.SelectionScreen.DeviceUpdateWasFound("10001");
            ProgramRun.WaitFor(() => mRun.Cell("10001", "colUpdate") != null, 5000);
            Assert.Same(Resources.UpdateIcon, mRun.Cell("10001", "colUpdate"));
            Assert.True(mRun.OnUi(() => mRun.Row("10005").Selected));

            List<TreeGridNode> Locked = mRun.OnUi(() =>
            {
                // Refreshing and collecting the locked rows happen in one UI call, so no scan
                // redraw can come between them.
                mRun.Controller.SelectionScreen.Display.RefreshGrid(new AttachedDevice[0], 1, 1);
                return mRun.Grid.Rows.Cast<TreeGridNode>().Where(r => "Locked Device".Equals(r.Cells["colType"].Value)).ToList();
            });
            Assert.Equal(new object[] { "USB", "Serial" }, Locked.Select(r => r.Cells["colConnection"].Value));
            Assert.All(Locked, r => Assert.Same(Resources.Locked, r.Cells["colUpdate"].Value));
            Assert.All(Locked, r => Assert.Null(r.Tag));
            // Flagging changes makes the grid rebuild from the device list, which this test
            // expects to drop the rows whose serial cell reads UNKNOWN.
            mRun.Controller.SelectionScreen.DeviceChangesWereMade = true;
            ProgramRun.WaitFor(() => mRun.Row("UNKNOWN") == null, 5000);
            Assert.Null(mRun.Row("UNKNOWN"));
        }

        [Fact]
        public void ExpandingAControllerIsKeptWhenTheGridIsRebuilt()
        {
            // found and expanded in one step, as a late scan result may rebuild the grid
            TreeGridNode Controller = mRun.OnUi(() =>
            {
                TreeGridNode Row = mRun.Row("30001");
                mRun.Grid.ToggleNode(Row);
                return Row;
            });
            Assert.NotNull(mRun.Row("20001"));
            // The position comes from the "[6210/2.1]" section header.
            Assert.Equal("2.1", mRun.Cell("20001", "colEnclosurePosition"));

            mRun.Controller.SelectionScreen.DeviceChangesWereMade = true;
            // Waits for the rebuild to produce a new node for 30001. That new node must still be
            // expanded, with 20001 directly below it.
            ProgramRun.WaitFor(() => mRun.Row("30001") != Controller, 5000);
            Assert.NotSame(Controller, mRun.Row("30001"));
            Assert.True(mRun.OnUi(() => mRun.Row("30001").IsExpanded));
            Assert.Equal(mRun.Row("30001").Index + 1, mRun.Row("20001").Index);
        }

        [Theory]
        [InlineData("-a 127.0.0.1:6210 -p 2", "127.0.0.1:6210", 2)]
        [InlineData("torridon://127.0.0.1:4", "127.0.0.1", 4)]
        [InlineData("torridon://open%20127.0.0.1:5", "127.0.0.1", 5)]
        [InlineData("", "", -1)]
        [InlineData("-a 127.0.0.1 -p two", null, 0)]
        [InlineData("-a", null, 0)]
        public void TheCommandLineNamesTheControllerPort(string CommandLine, string Address, int Port)
        {
            // RemoveEmptyEntries turns "" into an empty argument array; the constructor runs on
            // the UI thread because it creates forms.
            InternalController Started = mRun.OnUi(() => new InternalController(CommandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));

            Assert.Equal(Address, Started.commandLineDevice == null ? null : Started.commandLineDevice.iPAddress);
            if (Address != null)
                Assert.Equal(Port, Started.commandLineDevice.portNo);
        }

        private static IEnumerable<Control> ControlsOf(Control Parent)
        {
            // Depth-first: each control comes before its own children, so First picks the earliest
            // in that order.
            return Parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(ControlsOf(c)));
        }

        /// <summary>
        /// Opens the settings as the Settings button does, enters the LAN addresses and the alias of 10001 and presses Save
        /// </summary>
        private void SaveSettings(string LanAddresses, string Alias)
        {
            mRun.OnUi(() =>
            {
                mRun.Controller.ShowSettingsScreen(mRun.Controller.SelectionScreen);
                // Single fails if more than one settings form is open, for example one left over
                // from an earlier failure.
                SettingsScreen Screen = Application.OpenForms.OfType<SettingsScreen>().Single();
                Screen.OpenAliasSettings("10001");
                ControlsOf(Screen).OfType<TextBox>().First(t => t.Multiline).Text = LanAddresses;
                // CurrentCell is the alias cell that OpenAliasSettings("10001") selected.
                ControlsOf(Screen).OfType<DataGridView>().Single().CurrentCell.Value = Alias;
                // PerformClick runs the Save handler at once, still inside this UI call.
                ControlsOf(Screen).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                return true;
            });
        }

        [Fact]
        public void SavedSettingsShowAnAliasAndStopScanningARemovedLanAddress()
        {
            // Kept so the finally block restores the fixture's list even when an assertion fails.
            string LanAddresses = Settings.Default.LanAddresses;
            try
            {
                SaveSettings("127.0.0.1:6201\n127.0.0.1:6210", "Bench A");
                // The rescan now covers only 6201 and 6210, so waiting for 30001's sub-module
                // means the new list has taken effect.
                ProgramRun.WaitFor(() => mRun.OnUi(() => mRun.Row("30001") != null && mRun.Row("30001").Nodes.Any(n => n.Tag != null)), 30000);
                // The alias cell shows the alias followed by one space.
                Assert.Equal("Bench A ", mRun.Cell("10001", "colAlias"));
                Assert.Null(mRun.Row("10005"));
            }
            finally
            {
                // An empty alias clears 10001's; WaitForModules then waits until 10005 is back
                // from 6203.
                SaveSettings(LanAddresses, "");
                mRun.WaitForModules();
            }
        }

        [Fact]
        public void TheCommandLineOpensTheSubModuleStraightAway()
        {
            // A second controller, separate from the fixture's, started as if -a named the
            // controller on 6210 and -p 2 named its sub-module.
            InternalController Started = mRun.OnUi(() => new InternalController(new[] { "-a", "127.0.0.1:6210", "-p", "2" }));
            // Invoke runs Begin on the UI thread and waits for it to finish.
            Started.Invoke(new Action(Started.Begin));

            Assert.Equal(new[] { "20001" }, Started.OpenScreens.Select(s => s.Device.IdentityInfo.PrimarySerialNumber));
            Assert.False(Started.SelectionScreen.Visible);
            // The command-line target is cleared once it has been opened.
            Assert.Null(Started.commandLineDevice);
            // Closes the terminal so the second controller leaves no link open.
            Started.Invoke(new Action(() => Started.OpenScreens[0].CloseDevice()));
        }

        /// <summary>
        /// The serial line /dev/ttyUSB91 to the fixture's 10001, or the stand-in of 10014, member 1 of the enclosure 50011 on port 6204
        /// </summary>
        private static StandIns StartLink(EnumeratedDeviceTarget.CommsType Comms)
        {
            // Each call returns a new StandIns, so a test can drop the link by disposing it and
            // restore it by calling again.
            StandIns Link = new StandIns();
            if (Comms == EnumeratedDeviceTarget.CommsType.Usb)
                Link.StartSerialLine("/dev/ttyUSB91", 6201);
            else
                Link.StartModules("[6204]\nSERIAL: 10014\nNAME: Power Module\nMODE: RUN\nENCLOSURE: 50011 1\n", 6204);
            return Link;
        }

        [Theory]
        [InlineData(EnumeratedDeviceTarget.CommsType.Usb, "10001")]
        [InlineData(EnumeratedDeviceTarget.CommsType.Telnet, "10014")]
        public void ALostLinkIsReportedAndReconnectedOnceItIsBack(EnumeratedDeviceTarget.CommsType Comms, string Serial)
        {
            StandIns Line = StartLink(Comms);
            // A locator separate from the program's own scan, limited to the given connection
            // type; it is closed at the end of the test.
            LocateDevices Locator = StandIns.Scan(new List<string>() { "127.0.0.1:6204" }, Comms);
            AttachedDevice Device = Locator.FoundDevices.Single(Found => Found.IdentityInfo.PrimarySerialNumber == Serial);
            mRun.OnUi(() =>
            {
                mRun.Controller.PhysicalDeviceSelected(Device, Comms);
                return true;
            });
            // Single also checks that no other terminal was left open by an earlier test.
            TerminalScreen Terminal = mRun.Controller.OpenScreens.Single();
            // Drops the link while the terminal still holds it.
            Line.Dispose();

            // The link is back before the next send, so the send finds the old connection lost but
            // a reconnect can succeed.
            using (StandIns Back = StartLink(Comms))
            {
                mRun.OnUi(() =>
                {
                    Terminal.SendCommand("hello?");
                    return true;
                });
                // The reconnect is expected only after StandIns.Answer has seen the program's
                // "Module Disconnected" prompt within 10 s.
                Assert.True(StandIns.Answer(mRun.Controller, "Module Disconnected", 10000));
                ProgramRun.WaitFor(() => mRun.OnUi(() => Terminal.OutputText).Contains("[reconnected]"), 15000);
                mRun.OnUi(() =>
                {
                    Terminal.SendCommand("hello?");
                    return true;
                });
                ProgramRun.WaitFor(() => mRun.OnUi(() => Terminal.OutputText).Contains("Hello from"), 10000);
                // The loss, the reconnect, the echoed command and its reply must appear in this
                // order.
                Assert.Matches("\\[connection lost\\]\\s+\\[reconnected\\]\\s+> hello\\?\\s+Hello from Power Module", mRun.OnUi(() => Terminal.OutputText));
                // Closes the terminal and returns to the selection screen, so later tests find no
                // open screens.
                mRun.Controller.ChildFormChangeModule(Terminal);
            }
            Locator.Close();
        }

        [Fact]
        public void ShowingLanPicsNamesTheModuleWithoutOneAndHidingGoesToTheModuleShown()
        {
            using (StandIns WithPic = new StandIns())
            using (StandIns WithoutPic = new StandIns())
            {
                WithPic.StartModules("[6221]\nSERIAL: 10011\nNAME: Power Module\nMODE: RUN\nLANPIC: YES\n", 6221);
                WithoutPic.StartModules("[6222]\nSERIAL: 10012\nNAME: Power Module\nMODE: RUN\n", 6222);
                LocateDevices Locator = StandIns.Scan(new List<string>() { "127.0.0.1:6221", "127.0.0.1:6222" }, EnumeratedDeviceTarget.CommsType.Telnet);
                // A controller used only for its LAN PIC calls; the hide below still runs on the
                // fixture's UI thread.
                InternalController Controller = mRun.OnUi(() => new InternalController(new string[0]));

                // Only 10012 lacks "LANPIC: YES", so it is the only module named in the returned
                // text.
                Assert.Equal("\t* 10012 does not have a separate LAN Pic", Controller.SearchForLanPic(Locator.FoundDevices));

                // with the shown module's link gone, hiding its LAN PIC fails and says so
                WithPic.Dispose();
                // BeginInvoke leaves the test thread free to answer the failure message while the
                // hide is running; EndInvoke then waits for it and rethrows any exception.
                IAsyncResult Hiding = mRun.Controller.BeginInvoke(new Action(Controller.HideVisibleLanPics));
                Assert.True(StandIns.Answer(mRun.Controller, "Failed to hide PICs", 10000));
                mRun.Controller.EndInvoke(Hiding);
                Locator.Close();
            }
        }

        [Fact]
        public void TheUpdaterButtonStartsTheUpdaterFromTheProgramsFolder()
        {
            // under the test host, the program's folder is the host's, not the tests'
            string Updater = Path.Combine(Application.StartupPath, "Torridon Updater.exe");
            // Overwrites any copy left by an earlier run.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Torridon Updater.exe"), Updater, true);
            try
            {
                // Queued without waiting, since the updater is a separate process.
                mRun.Controller.BeginInvoke(new Action(mRun.Controller.OpenUpdater));
                Process Started = null;
                // Finds the started updater by reading each matching process's /proc/<id>/cmdline
                // for the copied path; this works only where /proc exists.
                ProgramRun.WaitFor(() => (Started = Process.GetProcessesByName("mono-sgen").FirstOrDefault(Running => File.ReadAllText("/proc/" + Running.Id + "/cmdline").Contains(Updater))) != null, 10000);
                Assert.NotNull(Started);
                // Killed so the updater does not outlive the test.
                Started.Kill();
            }
            finally
            {
                // Runs even when the process was not found, so no copy is left in the program's
                // folder.
                File.Delete(Updater);
            }
        }

        [Fact]
        public void AModuleOpensInATerminalThatRunsCommandsUntilChangeModule()
        {
            // A double-click on the type cell opens the module in a terminal and hides the
            // selection screen.
            Click("10001", "colType", true);
            TerminalScreen Terminal = mRun.Controller.OpenScreens.Single();
            Assert.False(mRun.OnUi(() => mRun.Controller.SelectionScreen.Visible));

            mRun.OnUi(() =>
            {
                Terminal.SendCommand("ident?");
                return true;
            });
            ProgramRun.WaitFor(() => mRun.OnUi(() => Terminal.OutputText).Contains("MODE: RUN"), 10000);
            // Line endings are converted to \r\n so the expected text matches on any platform.
            Assert.Contains("> ident?\r\nSERIAL: 10001\r\nNAME: Power Module\r\n", mRun.OnUi(() => Terminal.OutputText).Replace(Environment.NewLine, "\r\n"));

            // Changing module closes and disposes the terminal and shows the selection screen
            // again.
            mRun.Controller.ChildFormChangeModule(Terminal);
            Assert.Empty(mRun.Controller.OpenScreens);
            Assert.True(mRun.OnUi(() => mRun.Controller.SelectionScreen.Visible));
            Assert.True(Terminal.IsDisposed);
        }
    }
}
