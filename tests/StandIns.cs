using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Renmeza.Torridon.Tests
{
    /// <summary>
    /// Starts the stand-ins of stubs/ for a test and stops them on Dispose; its static helpers scan
    /// with a locator of their own and answer the program's message boxes
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public static readonly string RepoRoot = FindRoot();
        public readonly string DataFile = Path.GetTempFileName();
        private readonly List<Process> mProcesses = new List<Process>();
        private readonly List<string> mSerialLinks = new List<string>();

        private static string FindRoot([CallerFilePath] string ThisFile = "")
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(ThisFile));
        }

        /// <summary>
        /// Starts a stubs/ program and waits until it listens on the given port
        /// </summary>
        public Process Start(string Program, string Arguments, int Port)
        {
            Process Started = Process.Start(new ProcessStartInfo(Program, Arguments) { UseShellExecute = false, WorkingDirectory = RepoRoot });
            mProcesses.Add(Started);
            for (int Tries = 0; Tries < 100; Tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                    {
                        return Started;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception(Program + " did not start");
        }

        /// <summary>
        /// Writes the module stand-in's data file and starts it
        /// </summary>
        public void StartModules(string Data, int FirstPort)
        {
            File.WriteAllText(DataFile, Data);
            Start("python3", "stubs/module_standin.py " + DataFile, FirstPort);
        }

        /// <summary>
        /// Joins a pty linked as Device (e.g. /dev/ttyUSB90) to a stand-in's TCP port
        /// </summary>
        public void StartSerialLine(string Device, int Port)
        {
            File.Delete(Device);
            mSerialLinks.Add(Device);
            Process Started = Process.Start(new ProcessStartInfo("socat", "pty,link=" + Device + ",raw,echo=0 tcp:127.0.0.1:" + Port) { UseShellExecute = false });
            mProcesses.Add(Started);
            for (int Tries = 0; Tries < 50 && !File.Exists(Device); Tries++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            foreach (Process Running in mProcesses)
            {
                try
                {
                    Running.Kill();
                    Running.WaitForExit(2000);
                }
                catch (InvalidOperationException)
                {
                }
            }
            File.Delete(DataFile);
            // socat is killed outright, so its links stay behind
            mSerialLinks.ForEach(File.Delete);
        }

        /// <summary>
        /// Scans with a locator of its own, which it returns once the scan has ended
        /// </summary>
        public static LocateDevices Scan(List<string> LanAddresses, params EnumeratedDeviceTarget.CommsType[] Types)
        {
            LocateDevices Locator = new LocateDevices(new LocateParameters() { LanTimeout = 2000 });
            Locator.LanAddresses = LanAddresses;
            List<string> Errors;
            Locator.ScanForDevices(out Errors, new List<EnumeratedDeviceTarget.CommsType>(Types));
            for (int Waits = 0; Locator.GetStatusOfScan() == ScanStautus.Running && Waits < 300; Waits++)
            {
                Thread.Sleep(100);
            }
            return Locator;
        }

        /// <summary>
        /// Waits up to Milliseconds for an open form titled Title, such as a message box, and closes
        /// it on the UI thread of Ui; false when none opened
        /// </summary>
        public static bool Answer(Control Ui, string Title, int Milliseconds)
        {
            for (Stopwatch Waited = Stopwatch.StartNew(); Waited.ElapsedMilliseconds < Milliseconds; Thread.Sleep(100))
            {
                if ((bool)Ui.Invoke(new Func<bool>(() =>
                {
                    Form Open = Application.OpenForms.Cast<Form>().FirstOrDefault(Shown => Shown.Text == Title);
                    if (Open != null)
                    {
                        Open.Close();
                    }
                    return Open != null;
                })))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A TCP peer on a free port of 127.0.0.1 (or Address) that echoes each line and answers it with Reply(line)
        /// </summary>
        public static int StartPeer(Func<string, string> Reply, IPAddress Address = null)
        {
            TcpListener Listener = new TcpListener(Address ?? IPAddress.Loopback, 0);
            Listener.Start();
            new Thread(() =>
            {
                using (TcpClient Client = Listener.AcceptTcpClient())
                {
                    StreamReader In = new StreamReader(Client.GetStream());
                    StreamWriter Out = new StreamWriter(Client.GetStream()) { AutoFlush = true };
                    string Line;
                    while ((Line = In.ReadLine()) != null)
                    {
                        Out.Write(Line + "\r\n" + Reply(Line));
                    }
                }
                Listener.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)Listener.LocalEndpoint).Port;
        }
    }
}
