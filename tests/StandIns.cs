using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Renmeza.Torridon.Tests
{
    /// <summary>
    /// Starts the stand-ins of stubs/ for a test and stops them on Dispose
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public static readonly string RepoRoot = FindRoot();
        public readonly string DataFile = Path.GetTempFileName();
        private readonly System.Collections.Generic.List<Process> mProcesses = new System.Collections.Generic.List<Process>();
        private readonly System.Collections.Generic.List<string> mSerialLinks = new System.Collections.Generic.List<string>();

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
        /// A TCP peer on a free port of 127.0.0.1 that echoes each line and answers it with Reply(line)
        /// </summary>
        public static int StartPeer(Func<string, string> Reply)
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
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
