using System;
using System.Collections.Concurrent;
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
using Torridon_Terminal;
using Xunit;
using static Renmeza.Torridon.ModuleSelector.ControllerAbstract;

namespace Renmeza.Torridon.Tests.AccessControl
{
    [CollectionDefinition("AccessControl", DisableParallelization = true)]
    public class AccessControlCollection
    {
    }

    /// <summary>
    /// Reaches the protected ExternalAccessControl as InternalController does, from a subclass
    /// </summary>
    public abstract class AccessControlReach : ControllerAbstract
    {
        public static readonly BlockingCollection<AccessControllerEventArgs> Events = new BlockingCollection<AccessControllerEventArgs>();

        public static void Start()
        {
            try
            {
                ExternalAccessControl.Start();
            }
            catch (ThreadStateException)
            {
                // the controller started it
            }
        }

        public static EventHandler<AccessControllerEventArgs> Listen(EventHandler<AccessControllerEventArgs> Handler)
        {
            EventHandler<AccessControllerEventArgs> Old = ExternalAccessControl.AccessControllerEvent;
            ExternalAccessControl.AccessControllerEvent = Handler;
            return Old;
        }

        /// <summary>
        /// Opens port module Module of controller CTRL0001 as the program does; null if no answer in 10 s
        /// </summary>
        public static bool? Open(string Port, string Module)
        {
            Task<bool> Asked = Task.Run(() => ExternalAccessControl.RegisterDeviceAndWaitAccess("CTRL0001", "127.0.0.1", Module, Port));
            return Asked.Wait(10000) ? Asked.Result : (bool?)null;
        }
    }

    /// <summary>
    /// Runs the program's controller on a UI thread, with access control off in the registry while
    /// it starts and a port is opened; restores the registry at the end
    /// </summary>
    public sealed class AccessControlRun : IDisposable
    {
        // The program's own spelling: Mono caches a key by the path it was opened with
        private const string Key = "SOFTWARE\\Renmeza\\TestMonkey2\\AccessControl\\";
        private static readonly string[] Names = { "AccessControl", "AccessControlServer", "ServerPollRate", "ServerTimeout", "ServerRetries" };
        private readonly object[] mSaved;
        private readonly EventHandler<AccessControllerEventArgs> mOldHandler;
        public readonly StandIns Server = new StandIns();
        public readonly InternalController Controller;
        public readonly bool? OpenedWithAccessControlOff;

        public AccessControlRun()
        {
            using (RegistryKey Values = Registry.LocalMachine.CreateSubKey(Key))
            {
                mSaved = Names.Select(Name => Values.GetValue(Name)).ToArray();
                Values.SetValue("AccessControl", 0);
            }
            File.WriteAllText(Server.DataFile, WindowsIdentity.GetCurrent().Name + " CTRL0001 2 MOD00021\n");
            Server.Start("python3", "stubs/access_standin.py 6350 " + Server.DataFile, 6350);

            mOldHandler = AccessControlReach.Listen(null);
            InternalController Created = null;
            using (ManualResetEventSlim Ready = new ManualResetEventSlim())
            {
                // left running: closing the controller's forms would end access control for the process
                new Thread(() =>
                {
                    Created = new InternalController(new string[0]);
                    Ready.Set();
                    Application.Run();
                }) { IsBackground = true }.Start();
                Ready.Wait(20000);
            }
            Controller = Created;
            AccessControlReach.Start();
            AccessControlReach.Listen((Sender, Args) => AccessControlReach.Events.Add(Args));
            OpenedWithAccessControlOff = AccessControlReach.Open("3.1", "MOD00021");
        }

        public void Configure(string ServerUrl, int Retries)
        {
            using (RegistryKey Values = Registry.LocalMachine.CreateSubKey(Key))
            {
                Values.SetValue("AccessControl", 1);
                Values.SetValue("AccessControlServer", ServerUrl);
                Values.SetValue("ServerPollRate", 1);
                Values.SetValue("ServerTimeout", 2);
                Values.SetValue("ServerRetries", Retries);
            }
            Thread.Sleep(100);
            while (AccessControlReach.Events.TryTake(out _))
            {
            }
        }

        public void Dispose()
        {
            using (RegistryKey Values = Registry.LocalMachine.CreateSubKey(Key))
            {
                for (int Index = 0; Index < Names.Length; Index++)
                {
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
            AccessControlReach.Listen(mOldHandler);
            Server.Dispose();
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

        [Fact]
        public void NothingIsAskedWithAccessControlOff()
        {
            Assert.True(mRun.OpenedWithAccessControlOff);
        }

        [Theory]
        [InlineData("http://127.0.0.1:6350/", "2.1", "MOD00021", null)]
        [InlineData("http://127.0.0.1:6350/", "3.1", "MOD00021", "Port 3 of controller CTRL0001 is not reserved\r\nHTTP status: Forbidden (403)")]
        [InlineData("http://127.0.0.1:6350/", "2.1", "MOD00099", "Port 2 of controller CTRL0001 is reserved by ")]
        [InlineData("http://127.0.0.1:99999/", "2.1", "MOD00021", "Invalid Configuration: Access Control Server")]
        public void TheServerDecidesWhetherAPortOpens(string ServerUrl, string Port, string Module, string Refusal)
        {
            mRun.Configure(ServerUrl, 3);

            Assert.Equal(Refusal == null, AccessControlReach.Open(Port, Module));
            if (Refusal != null)
            {
                Assert.True(AccessControlReach.Events.TryTake(out AccessControllerEventArgs Refused, 5000));
                Assert.StartsWith(Refusal, Refused.message);
                Assert.True(Refused.terminate);
            }
        }

        [Fact]
        public void AnUnreachableServerIsReportedAfterTheConfiguredRetries()
        {
            using (StandIns Standin = new StandIns())
            {
                File.Copy(mRun.Server.DataFile, Standin.DataFile, true);
                Process Server = Standin.Start("python3", "stubs/access_standin.py 6351 " + Standin.DataFile, 6351);
                mRun.Configure("http://127.0.0.1:6351/", 2);
                Assert.True(AccessControlReach.Open("2.1", "MOD00021"));

                Server.Kill();
                Server.WaitForExit();
                Stopwatch Down = Stopwatch.StartNew();
                // polled every second: two silent failures, the third is reported
                Assert.True(AccessControlReach.Events.TryTake(out AccessControllerEventArgs Failure, 10000));
                Assert.InRange(Down.ElapsedMilliseconds, 1500, 8000);
                Assert.Equal("Failed to obtain authorization: ConnectFailure (2)", Failure.message);
                Assert.True(Failure.terminate);
                // an open that waits for the answer is told at once
                Assert.False(AccessControlReach.Open("2.1", "MOD00021"));
            }
        }

        [Theory]
        [InlineData("", "Ok", UserAccesControlState.UserIdSpecified, "ABCDEFGH", "Enter 8 Character Id:")]
        [InlineData("BADID001", "Cancel", UserAccesControlState.UserIdCanceled, "BADID001", "User Id [BADID001] is Not Valid|Enter 8 Character Id:")]
        public void TheUserIdPromptAnswersTheModule(string Refused, string Pressed, UserAccesControlState State, string Id, string Shown)
        {
            // the callback the controller gives the locator, called from a locator thread
            MethodInfo Callback = typeof(ControllerAbstract).GetMethod("UserAccesControlNeededCallback", BindingFlags.Instance | BindingFlags.NonPublic);
            UserAccesControlInfo Info = new UserAccesControlInfo { id = Refused };
            Task Asked = Task.Run(() => Callback.Invoke(mRun.Controller, new object[] { Info }));
            string Labels = null;
            for (Stopwatch Waited = Stopwatch.StartNew(); !Asked.Wait(100) && Waited.ElapsedMilliseconds < 10000; )
            {
                mRun.Controller.Invoke(new Action(() =>
                {
                    Form Prompt = Application.OpenForms.Cast<Form>().FirstOrDefault(Open => Open.Text == "User ID");
                    if (Prompt != null)
                    {
                        Labels = string.Join("|", Prompt.Controls.OfType<Label>().Select(Text => Text.Text));
                        Prompt.Controls.OfType<TextBox>().Single().Text = "ABCDEFGH";
                        Prompt.Controls.OfType<Button>().Single(Button => Button.Text == Pressed).PerformClick();
                    }
                }));
            }

            Assert.True(Asked.IsCompleted);
            Assert.Equal(Shown, Labels);
            Assert.Equal(State, Info.userAccesControlState);
            Assert.Equal(Id, Info.id);
        }
    }
}
