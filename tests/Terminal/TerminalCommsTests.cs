/*
 * Tests the terminal links directly, without the program's forms. UsartComms reaches modules
 * through serial device names and TelnetComms over TCP, both against modules a StandIns starts for
 * each test. The constructor starts modules on 6001-6003 and a serial line /dev/ttyUSB90 to 6001;
 * Dispose stops them, so every test gets fresh peers. Commands run either synchronously through
 * RunCommand or streamed through BeginTerminalCommand, drained by ReadAll. Tests then check the
 * reply lines, the errors and whether the port is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Terminal;
using Torridon_Terminal;
using Xunit;

namespace Renmeza.Torridon.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so the constructor and Dispose bracket each test.
    /// </summary>
    public class TerminalCommsTests : IDisposable
    {
        /// <summary>
        /// "[6001,6002]" puts one module, 10001, on two ports; 6003 is a controller with a
        /// sub-module at 2.1.
        /// </summary>
        private const string Modules = "[6001,6002]\nSERIAL: 10001\nNAME: Power Module\nPART: 2001-001\nMODE: RUN\n" +
            "[6003]\nSERIAL: 30001\nNAME: Array Controller\nCONTROLLER: YES\n[6003/2.1]\nSERIAL: 20001\nNAME: Sub Module\n";
        private readonly StandIns mStandIns = new StandIns();

        public TerminalCommsTests()
        {
            mStandIns.StartModules(Modules, 6001);
            mStandIns.StartSerialLine("/dev/ttyUSB90", 6001);
        }

        public void Dispose()
        {
            mStandIns.Dispose();
        }

        private static List<string> ReadAll(AsyncResponseReader Reader)
        {
            List<string> Lines = new List<string>();
            string Line;
            // Drains every 50 ms until the reader reports Closed or 100 waits, about 5 s, have
            // passed.
            for (int Waits = 0; Reader.GetAsyncReaderStatus() != ReaderStatus.Closed && Waits < 100; Waits++)
            {
                while (Reader.TerminalQueue.TryDequeue(out Line))
                {
                    Lines.Add(Line);
                }
                Thread.Sleep(50);
            }
            return Lines;
        }

        [Fact]
        public void SerialLinkOpensChecksRunsAndCloses()
        {
            UsartComms Comms = new UsartComms("/dev/ttyUSB90", false, 2000);

            Assert.True(Comms.OpenPort());
            Assert.True(Comms.IsPortOpen);
            Assert.True(Comms.CheckComms());
            SynchronousResponseReader Reply = Comms.RunCommand("ident?");
            Assert.True(Reply.Success);
            Assert.Equal(new[] { "SERIAL: 10001", "NAME: Power Module", "PART: 2001-001", "MODE: RUN" }, Reply.TerminalResponse);
            Comms.Close();
            Assert.False(Comms.IsPortOpen);
        }

        [Fact]
        public void SerialTerminalCommandStreamsAndRefusesASecond()
        {
            UsartComms Comms = new UsartComms("/dev/ttyUSB90", false, 2000);
            Assert.True(Comms.OpenPort());

            AsyncResponseReader Reader = Comms.BeginTerminalCommand("ident?", ReaderType.TerminalAscii, ReaderParseMode.Default);
            // Rejected because the first command is still streaming. Assert.Throws<Exception>
            // needs exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => Comms.BeginTerminalCommand("hello?", ReaderType.TerminalAscii, ReaderParseMode.Default));
            Assert.Equal(new[] { "SERIAL: 10001", "NAME: Power Module", "PART: 2001-001", "MODE: RUN" }, ReadAll(Reader));
            Assert.Null(Reader.Error);
            // Once the first reader has closed, a new command is accepted.
            Assert.Equal(new[] { "Hello from Power Module" }, ReadAll(Comms.BeginTerminalCommand("hello?", ReaderType.TerminalAscii, ReaderParseMode.Default)));
            Comms.Close();
        }

        [Fact]
        public void BootModeGoesThroughTheSerialLinkButNotTelnet()
        {
            // Scans with both connection types, so the device can be switched between USB and
            // Telnet below.
            LocateDevices Locator = StandIns.Scan(new List<string>() { "127.0.0.1:6002" }, EnumeratedDeviceTarget.CommsType.Usb, EnumeratedDeviceTarget.CommsType.Telnet);
            AttachedDevice Device = Locator.FoundDevices.Single(Found => Found.IdentityInfo.PrimarySerialNumber == "10001");
            InternalController Controller = new InternalController(new string[0]);

            Assert.True(Device.ChangeConnectionType(EnumeratedDeviceTarget.CommsType.Telnet));
            // Over Telnet the switch fails and the message names the module; over USB the null
            // return means no failures.
            Assert.Equal("\t* 10001 did not switch to boot mode", Controller.SwitchToBootMode(new List<AttachedDevice>() { Device }));
            Assert.True(Device.ChangeConnectionType(EnumeratedDeviceTarget.CommsType.Usb));
            Assert.Null(Controller.SwitchToBootMode(new List<AttachedDevice>() { Device }));
            Assert.True(Device.OpenConnection());
            // A fresh connection and ident query show the mode has changed to BOOT.
            Assert.Contains("MODE: BOOT", Device.ExecuteTerminalCommand("ident?").TerminalResponse);
            Device.CloseConnection();
            Locator.Close();
        }

        [Fact]
        public void TelnetLinkOpensChecksRunsAndCloses()
        {
            TelnetComms Comms = new TelnetComms("127.0.0.1", 6002, 2000);

            Assert.True(Comms.OpenPort());
            Assert.True(Comms.CheckComms());
            // Four lines, the same ident reply as over the serial line.
            Assert.Equal(4, Comms.RunCommand("ident?").TerminalResponse.Count);
            Comms.Close();
            Assert.False(Comms.IsPortOpen);
        }

        [Fact]
        public void SilentPeerTimesOutAndFailsCheck()
        {
            // The reply function returns "", so the peer never sends a prompt; the 500 ms timeout
            // keeps the test short.
            TelnetComms Comms = new TelnetComms("127.0.0.1", StandIns.StartPeer(Line => ""), 500);
            Assert.True(Comms.OpenPort());

            SynchronousResponseReader Reply = Comms.RunCommand("ident?");
            Assert.Equal("TIMEOUT", Reply.Error);
            Assert.False(Reply.Success);
            Assert.False(Comms.CheckComms());
            Comms.Close();
        }

        /// <summary>
        /// Same cases over TCP and serial: text before the prompt, as in "OK&gt;", becomes the one
        /// reply line, and a bare prompt gives no lines.
        /// </summary>
        [Theory]
        [InlineData("127.0.0.1", "OK>", "OK")]
        [InlineData("/dev/ttyUSB91", "OK>", "OK")]
        [InlineData("127.0.0.1", ">", null)]
        [InlineData("/dev/ttyUSB91", ">", null)]
        public void TextRightBeforeThePromptIsTheLastReplyLine(string Link, string Reply, string Expected)
        {
            int Port = StandIns.StartPeer(Line => Reply);
            // The serial line is added to the fixture's StandIns, so Dispose also stops it.
            if (Link.StartsWith("/dev/"))
                mStandIns.StartSerialLine(Link, Port);
            ITerminalComms Comms = Link.StartsWith("/dev/") ? (ITerminalComms)new UsartComms(Link, false, 2000) : new TelnetComms(Link, Port, 2000);
            Assert.True(Comms.OpenPort());

            AsyncResponseReader Reader = Comms.BeginTerminalCommand("conf user?", ReaderType.TerminalAscii, ReaderParseMode.Default);
            Assert.Equal(Expected == null ? new string[0] : new[] { Expected }, ReadAll(Reader));
            Assert.Null(Reader.Error);
            Comms.Close();
        }

        [Fact]
        public void TelnetOpensAnIpv6AddressAndFailsWhenTheConnectNeverCompletes()
        {
            // Peer listening on the IPv6 loopback; its reply is "OK" followed by a prompt.
            TelnetComms Comms = new TelnetComms("::1", StandIns.StartPeer(Line => "OK\r\n>", IPAddress.IPv6Loopback), 2000);
            Assert.True(Comms.OpenPort());
            Assert.Equal(new[] { "OK" }, Comms.RunCommand("hello?").TerminalResponse);
            Comms.Close();

            // A listener whose one-place queue is taken never completes another connect
            TcpListener Full = new TcpListener(IPAddress.Loopback, 0);
            Full.Start(0);
            int Port = ((IPEndPoint)Full.LocalEndpoint).Port;
            // This client holds the only queue place while OpenPort runs; the 2000 ms timeout
            // limits how long OpenPort waits.
            using (new TcpClient("127.0.0.1", Port))
            {
                Comms = new TelnetComms("127.0.0.1", Port, 2000);
                Assert.False(Comms.OpenPort());
                Assert.Equal(new[] { "ERROR: Timed out while opening socket" }, Comms.LastErrors);
                Assert.False(Comms.IsPortOpen);
            }
            Full.Stop();
        }

        [Fact]
        public void StripTerminalAddressEndsPortSession()
        {
            TelnetComms Comms = new TelnetComms("127.0.0.1", 6003, 2000);
            Assert.True(Comms.OpenPort());
            // Routes the following commands to the sub-module at 2.1.
            Assert.Equal("OK", Comms.RunCommand("conf term port 2.1").TerminalResponse[0]);
            Assert.Equal("Hello from Sub Module", Comms.RunCommand("hello?").TerminalResponse[0]);

            // In this mode the reader yields DISCONNECTED, and commands afterwards go to the
            // controller itself.
            AsyncResponseReader Reader = Comms.BeginTerminalCommand("conf term user", ReaderType.TerminalAscii, ReaderParseMode.StripTerminalAddress);
            Assert.Equal(new[] { "DISCONNECTED" }, ReadAll(Reader));
            Assert.Null(Reader.Error);
            Assert.Equal("Hello from Array Controller", Comms.RunCommand("hello?").TerminalResponse[0]);
            Comms.Close();
        }

        [Fact]
        public void StripTerminalAddressReportsPortNotResponding()
        {
            // Every reply is only a prompt prefixed by "2.1 BUSY", so the reader gets no lines and
            // times out, recording "Port not responding".
            TelnetComms Comms = new TelnetComms("127.0.0.1", StandIns.StartPeer(Line => "2.1 BUSY >"), 2000);
            Assert.True(Comms.OpenPort());

            AsyncResponseReader Reader = Comms.BeginTerminalCommand("conf term user", ReaderType.TerminalAscii, ReaderParseMode.StripTerminalAddress);
            Assert.Empty(ReadAll(Reader));
            Assert.Equal("TIMEOUT", Reader.Error);
            Assert.Equal(new[] { "Port not responding" }, Comms.LastErrors);
            Comms.Close();
        }
    }
}
