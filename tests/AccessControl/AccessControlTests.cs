/*
 * Runs the program's InternalController on its own UI thread against an access-control HTTP server
 * on port 6350 and a module server on 6360 with array controller CTRL0001, both started through
 * StandIns, and drives access control through the registry values under Key. AccessControlRun is
 * the shared fixture: it saves and later restores those values, writes the reservation file,
 * starts the servers, finds the controller's sub-modules and creates the controller. Every
 * controller event is added to AccessControlReach.Raised. Configure empties it after each settings
 * change, so a test sees only the events its own settings produce. The orderers run this
 * collection last, with the program-ending test at the very end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.ModuleSelector;
using Renmeza.Torridon.Tests.Program;
using Torridon_Terminal;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using static Renmeza.Torridon.ModuleSelector.ControllerAbstract;

[assembly: TestCollectionOrderer("Renmeza.Torridon.Tests.AccessControl.ProgramEndsLast", "Renmeza.Torridon.Tests")]
[assembly: TestCaseOrderer("Renmeza.Torridon.Tests.AccessControl.ProgramEndsLast", "Renmeza.Torridon.Tests")]

namespace Renmeza.Torridon.Tests.AccessControl
{
    /// <summary>
    /// The tests share one controller, one registry key and the static Raised queue, so they must
    /// not run in parallel.
    /// </summary>
    [CollectionDefinition("AccessControl", DisableParallelization = true)]
    public class AccessControlCollection
    {
    }

    /// <summary>
    /// Runs the access-control tests after all others, and the one that ends the program last:
    /// Stop() ends access control and closes every form of the process
    /// </summary>
    public class ProgramEndsLast : ITestCollectionOrderer, ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> Collections)
        {
            // OrderBy on a bool puts false before true and is stable, so only the AccessControl
            // collection moves to the end and the others keep their order.
            return Collections.OrderBy(Collection => Collection.DisplayName == "AccessControl");
        }

        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> Cases) where TTestCase : ITestCase
        {
            // Only AnUnreachableServerIsReportedAfterTheRetriesInOneMessageThenTheProgramEnds
            // matches, so it runs after every other access-control case.
            return Cases.OrderBy(Case => Case.TestMethod.Method.Name.EndsWith("TheProgramEnds"));
        }
    }

    /// <summary>
    /// Reaches the protected ExternalAccessControl as InternalController does, from a subclass
    /// </summary>
    public abstract class AccessControlReach : ControllerAbstract
    {
        /// <summary>
        /// Thread-safe and unbounded; tests read it with TryTake and a timeout, so a missing event
        /// fails the test instead of hanging it.
        /// </summary>
        public static readonly BlockingCollection<AccessControllerEventArgs> Raised = new BlockingCollection<AccessControllerEventArgs>();

        /// <summary>
        /// Drops the handlers of the controllers that earlier tests created, and records each event
        /// beside the handler of the controller created next
        /// </summary>
        public static void Reset()
        {
            // Assignment rather than += is what drops the handlers added earlier.
            ExternalAccessControl.AccessControllerEvent = (Sender, Args) => Raised.Add(Args);
        }
    }

    /// <summary>
    /// The program's controller on a UI thread, the array controller CTRL0001 of the module
    /// stand-in (port 6360) with its sub-modules 2.1 and 3.1, and the access-control stand-in
    /// (port 6350), where port 2 is reserved for MOD00021. Restores the registry at the end.
    /// </summary>
    public sealed class AccessControlRun : IDisposable
    {
        // The program's own spelling: Mono caches a key by the path it was opened with
        private const string Key = "SOFTWARE\\Renmeza\\TestMonkey2\\AccessControl\\";
        /// <summary>
        /// The order here fixes the indexes of mSaved, which Dispose uses to restore each value.
        /// </summary>
        private static readonly string[] Names = { "AccessControl", "AccessControlServer", "ServerPollRate", "ServerTimeout", "ServerRetries" };
        private readonly object[] mSaved;
        /// <summary>
        /// GetTempFileName creates an empty file now; the constructor fills it, and Dispose deletes
        /// it.
        /// </summary>
        private readonly string mReservations = Path.GetTempFileName();
        public readonly StandIns StandIns = new StandIns();
        public readonly InternalController Controller;
        public readonly AttachedDevice[] SubModules;

        public AccessControlRun()
        {
            using (RegistryKey Values = Registry.LocalMachine.CreateSubKey(Key))
            {
                // Saves the old values (null where one is missing) before anything is changed,
                // then sets AccessControl to 0 so the controller created below starts from 0
                // whatever the machine had.
                mSaved = Names.Select(Name => Values.GetValue(Name)).ToArray();
                Values.SetValue("AccessControl", 0);
            }
            // A single reservation line of user name, controller, port and module; port 3 has no
            // line, which the refused case in TheServerDecidesWhetherAControllerPortOpens relies
            // on.
            File.WriteAllText(mReservations, WindowsIdentity.GetCurrent().Name + " CTRL0001 2 MOD00021\n");
            StandIns.Start("python3", "stubs/access_standin.py 6350 " + mReservations, 6350);
            // [6360] defines the controller; the [6360/2.1] and [6360/3.1] sections define its
            // sub-modules at array addresses 2.1 and 3.1.
            StandIns.StartModules("[6360]\nSERIAL: CTRL0001\nNAME: Array Controller\nCONTROLLER: YES\n" +
                "[6360/2.1]\nSERIAL: MOD00021\nNAME: Sub Module\n[6360/3.1]\nSERIAL: MOD00031\nNAME: Sub Module\n", 6360);
            LocateDevices Locator = StandIns.Scan(new List<string>() { "127.0.0.1:6360" }, EnumeratedDeviceTarget.CommsType.Telnet);
            // Single throws unless exactly one controller was found, so a failed scan stops the
            // fixture here.
            SubModules = Locator.FindChildren(Locator.FoundDevices.Single(Device => Device.IsController));

            AccessControlReach.Reset();
            InternalController Created = null;
            using (ManualResetEventSlim Ready = new ManualResetEventSlim())
            {
                // The controller needs a thread with a message loop so that the tests' Invoke and
                // BeginInvoke calls have somewhere to run. Ready is set before Application.Run
                // because Run does not return while the loop runs. IsBackground keeps this thread
                // from holding the test process open.
                new Thread(() =>
                {
                    Created = new InternalController(new string[0]);
                    Ready.Set();
                    Application.Run();
                }) { IsBackground = true }.Start();
                // After 20 s without Ready, Controller stays null and the tests fail on first use
                // instead of here.
                Ready.Wait(20000);
            }
            Controller = Created;
        }

        public void Configure(int AccessControl, string ServerUrl, int Retries)
        {
            using (RegistryKey Values = Registry.LocalMachine.CreateSubKey(Key))
            {
                Values.SetValue("AccessControl", AccessControl);
                Values.SetValue("AccessControlServer", ServerUrl);
                Values.SetValue("ServerPollRate", 1);
                Values.SetValue("ServerTimeout", 2);
                Values.SetValue("ServerRetries", Retries);
            }
            // The pause lets the events caused by the change arrive so the loop below can discard
            // them; only events raised afterwards reach the test.
            Thread.Sleep(100);
            while (AccessControlReach.Raised.TryTake(out _))
            {
            }
        }

        public int OpenForms(string Title)
        {
            // Application.OpenForms is read on the controller's UI thread through Invoke, which
            // returns the count as object, hence the cast.
            return (int)Controller.Invoke(new Func<int>(() => Application.OpenForms.Cast<Form>().Count(Open => Open.Text == Title)));
        }

        public void Dispose()
        {
            using (RegistryKey Values = Registry.LocalMachine.CreateSubKey(Key))
            {
                for (int Index = 0; Index < Names.Length; Index++)
                {
                    // Null means the value did not exist before, so it is deleted; false stops
                    // DeleteValue from throwing when it is already absent.
                    if (mSaved[Index] == null)
                    {
                        Values.DeleteValue(Names[Index], false);
                    }
                    else
                    {
                        Values.SetValue(Names[Index], mSaved[Index]);
                    }
                }
            }
            StandIns.Dispose();
            File.Delete(mReservations);
        }
    }

    [Collection("AccessControl")]
    public class AccessControlTests : IClassFixture<AccessControlRun>
    {
        private readonly AccessControlRun mRun;

        public AccessControlTests(AccessControlRun Run)
        {
            mRun = Run;
        }

        /// <summary>
        /// Cases: with AccessControl 0, port 3.1 opens with no server check; with 1, reserved port
        /// 2.1 opens; with 1, unreserved port 3.1 is refused with the server's message.
        /// </summary>
        [Theory]
        [InlineData(0, "3.1", null)]
        [InlineData(1, "2.1", null)]
        [InlineData(1, "3.1", "Port 3 of controller CTRL0001 is not reserved\r\nHTTP status: Forbidden (403)")]
        public void TheServerDecidesWhetherAControllerPortOpens(int AccessControl, string Port, string Refusal)
        {
            mRun.Configure(AccessControl, "http://127.0.0.1:6350/", 3);
            // The sub-module is chosen by its array-controller address, "2.1" or "3.1".
            AttachedDevice Module = mRun.SubModules.Single(Sub => Sub.AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.ArrayController].Address == Port);

            // as the grid does on a double click
            mRun.Controller.BeginInvoke(new Action(() => mRun.Controller.PhysicalDeviceSelected(Module, EnumeratedDeviceTarget.CommsType.ArrayController)));
            if (Refusal == null)
            {
                // Polls for up to 10 s until a terminal screen opens; ChildFormChangeModule is the
                // same call the screen's Change Module button makes.
                ProgramRun.WaitFor(() => mRun.Controller.OpenScreens.Count > 0, 10000);
                TerminalScreen Terminal = mRun.Controller.OpenScreens.Single();
                Assert.Same(Module, Terminal.Device);
                mRun.Controller.ChildFormChangeModule(Terminal);
            }
            else
            {
                // StandIns.Answer must succeed on a form titled "Access Refused" within 10 s, and
                // no terminal screen may remain open.
                Assert.True(StandIns.Answer(mRun.Controller, "Access Refused", 10000));
                Assert.Empty(mRun.Controller.OpenScreens);
                Assert.True(AccessControlReach.Raised.TryTake(out AccessControllerEventArgs Refused, 5000));
                // StartsWith, because the event message may continue past the refusal text and
                // status line.
                Assert.StartsWith(Refusal, Refused.message);
                // A refusal asks for the program to end, like every access-control failure checked
                // here.
                Assert.True(Refused.terminate);
            }
        }

        [Fact]
        public void AnUnparsableServerIsReportedAsInvalidConfiguration()
        {
            // Port 99999 is above the TCP maximum of 65535, so the URL cannot be parsed and no
            // connection is tried.
            mRun.Configure(1, "http://127.0.0.1:99999/", 3);

            Assert.True(AccessControlReach.Raised.TryTake(out AccessControllerEventArgs Invalid, 5000));
            Assert.StartsWith("Invalid Configuration: Access Control Server", Invalid.message);
            Assert.True(Invalid.terminate);
        }

        [Fact]
        public void AnUnreachableServerIsReportedAfterTheRetriesInOneMessageThenTheProgramEnds()
        {
            // server checks (0x11) every second, where nothing listens
            mRun.Configure(0x11, "http://127.0.0.1:6351/", 2);

            // With retries set to 2 and a check every second, the third failure comes after about
            // two polls. The lower bound of 1500 ms shows the first failures were not reported,
            // and 8000 ms leaves room for connect timeouts.
            Stopwatch Down = Stopwatch.StartNew();
            // two silent failures, the third is reported, and so is each one after it
            Assert.True(AccessControlReach.Raised.TryTake(out AccessControllerEventArgs Failure, 10000));
            Assert.InRange(Down.ElapsedMilliseconds, 1500, 8000);
            Assert.Equal("Failed to obtain authorization: ConnectFailure (2)", Failure.message);
            Assert.True(Failure.terminate);
            // A further failure event must follow, yet after it only one "Access Control" form is
            // open, so repeated failures share one window instead of stacking.
            Assert.True(AccessControlReach.Raised.TryTake(out Failure, 5000));
            Thread.Sleep(500);
            Assert.Equal(1, mRun.OpenForms("Access Control"));

            // Answering that form requests exit, which is why the orderer runs this test last.
            Assert.True(StandIns.Answer(mRun.Controller, "Access Control", 1000));
            ProgramRun.WaitFor(() => mRun.Controller.exitRequested, 5000);
            Assert.True(mRun.Controller.exitRequested);
        }

        /// <summary>
        /// Cases: a first prompt with no refused ID, answered by a valid 8-character ID; a prompt
        /// showing refused ID BADID001, answered with Cancel; and "ABCD", whose wrong length leaves
        /// the prompt open until its title bar closes it, which counts as a cancel with the ID left
        /// empty.
        /// </summary>
        [Theory]
        [InlineData("", "Ok", "ABCDEFGH", UserAccesControlState.UserIdSpecified, "ABCDEFGH", "Enter 8 Character Id:")]
        [InlineData("BADID001", "Cancel", "ABCDEFGH", UserAccesControlState.UserIdCanceled, "BADID001", "User Id [BADID001] is Not Valid|Enter 8 Character Id:")]
        [InlineData("", "Ok", "ABCD", UserAccesControlState.UserIdCanceled, "", "Enter 8 Character Id:")]
        public void TheUserIdPromptAnswersTheModule(string Refused, string Pressed, string Typed, UserAccesControlState State, string Id, string Shown)
        {
            // the callback the controller gives the locator, called from a locator thread
            MethodInfo Callback = typeof(ControllerAbstract).GetMethod("UserAccesControlNeededCallback", BindingFlags.Instance | BindingFlags.NonPublic);
            UserAccesControlInfo Info = new UserAccesControlInfo { id = Refused };
            // The callback blocks until the prompt is answered, so it runs on a pool thread while
            // the loop below works the prompt on the controller's UI thread.
            Task Asked = Task.Run(() => Callback.Invoke(mRun.Controller, new object[] { Info }));
            string Labels = null;
            // Polls every 100 ms for up to 10 s, stopping as soon as the callback returns; each
            // pass looks for the "User ID" form on the UI thread.
            for (Stopwatch Waited = Stopwatch.StartNew(); !Asked.Wait(100) && Waited.ElapsedMilliseconds < 10000; )
            {
                mRun.Controller.Invoke(new Action(() =>
                {
                    Form Prompt = Application.OpenForms.Cast<Form>().FirstOrDefault(Open => Open.Text == "User ID");
                    if (Prompt != null)
                    {
                        // Label texts are joined with "|" so the whole prompt is checked in one
                        // comparison against Shown.
                        Labels = string.Join("|", Prompt.Controls.OfType<Label>().Select(Text => Text.Text));
                        Prompt.Controls.OfType<TextBox>().Single().Text = Typed;
                        Prompt.Controls.OfType<Button>().Single(Button => Button.Text == Pressed).PerformClick();
                        // a prompt still open, as after an ID of the wrong length, is closed from its title bar
                        if (Prompt.Visible)
                            Prompt.Close();
                    }
                }));
            }

            // Fails if the callback was still waiting when the 10 s ran out.
            Assert.True(Asked.IsCompleted);
            Assert.Equal(Shown, Labels);
            Assert.Equal(State, Info.userAccesControlState);
            Assert.Equal(Id, Info.id);
        }
    }
}
