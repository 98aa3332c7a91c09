/*
 * Drives a remote command terminal over TCP, using a line-based protocol in which each command is
 * echoed back and its reply ends at a '>' prompt. The constructor resolves the target once, and
 * OpenPort builds the socket and NetworkStream that every later call uses, so it must succeed
 * before any command runs. RunCommand and the background thread started by BeginTerminalCommand
 * both clear stale input, send the command with CR-LF, consume the echo and read to the prompt.
 * RunCommand returns the split reply lines, while the thread queues each line as it arrives.
 * mTimeout and mLastErrors are shared by all of these.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Renmeza.Torridon.Terminal
{
    public class TelnetComms : ITerminalComms
    {
        /// <summary>
        /// Resolved once in the constructor and reused by every OpenPort; null when DNS returned no
        /// address.
        /// </summary>
        IPAddress mIpAddr;
        /// <summary>
        /// mSocket and mTelnetPort are rebuilt by each OpenPort and nulled by Close; IsPortOpen
        /// looks only at mTelnetPort.
        /// </summary>
        Socket mSocket;
        IPEndPoint mEndPoint;
        NetworkStream mTelnetPort;
        int mPort;

        /// <summary>
        /// Create a Telnet communication object to control the remote array
        /// </summary>
        /// <param name="Target">Target hostname or IP address (String)</param>
        /// <param name="Port">Target port to connect to</param>
        /// <param name="Timeout">Timeout in milliseconds</param>
        public TelnetComms(string Target, int Port, uint Timeout)
        {
            this.mTimeout = Timeout;

            if (Target == null)
            {
                throw new Exception("Could not create Telnet communication with no Target");
            }

            // Anything that does not parse as an IP address goes to DNS and the first address
            // returned is used. If nothing resolves, mIpAddr stays null and the failure only shows
            // up when OpenPort opens the socket.
            if (!IPAddress.TryParse(Target, out mIpAddr))
            {
                IPAddress[] IpAddrs = Dns.GetHostAddresses(Target);

                if (IpAddrs != null && IpAddrs.Length > 0)
                {
                    mIpAddr = IpAddrs[0];
                }
            }

            this.mPort = Port;

            // Cleared at the start of each OpenPort and command, then filled with that call's
            // error texts.
            this.mLastErrors = new List<String>();
            mSupportsStream = false;
        }

        /// <summary>
        /// Drops only bytes already received, one ReadByte at a time, so a reply still in transit
        /// survives; throws NullReferenceException when no port is open.
        /// </summary>
        private void DiscardInBuffer()
        {
            while (mTelnetPort.DataAvailable)
            {
                mTelnetPort.ReadByte();
            }
        }

        private void WriteString(string SendStr)
        {
            mTelnetPort.Write(ASCIIEncoding.ASCII.GetBytes(SendStr), 0, SendStr.Length);
            Thread.Sleep(100);
        }

        /// <summary>
        /// Blocks byte by byte, each Read bounded by ReadTimeout, until StopChar arrives or a
        /// 0-byte Read signals a closed connection. The stop byte is consumed but not returned:
        /// pending "OK\r\n&gt;" with '&gt;' as StopChar yields "OK\r\n". Every failure, timeout
        /// included, is rethrown as a bare IOException, and an empty result comes back as null.
        /// </summary>
        private String ReadTo(Char StopChar)
        {
            byte[] readByte = new byte[1];
            List<byte> ReadData = new List<byte> ();
            int result;
            byte[] returnList;

            try
            {

                while (true)
                {
                    result = mTelnetPort.Read(readByte, 0, 1);

                    if (readByte[0] == StopChar || result == 0)
                    {
                        break;
                    }
                    else
                    {
                        ReadData.Add (readByte[0]);
                    }
                }

                if (ReadData.Count > 0)
                {
                    returnList = new byte[ReadData.Count];

                    ReadData.CopyTo (returnList);
                }
                else
                {
                    returnList = null;
                }				
            }
            catch
            {
                throw new System.IO.IOException ();
            }	

            if (returnList != null)
            {
                return ASCIIEncoding.ASCII.GetString(returnList);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Never waits: collects only the bytes DataAvailable reports as buffered and returns null
        /// when there are none, so the polling loop can sleep between calls.
        /// </summary>
        private String ReadAllAvail()
        {
            byte[] readByte = new byte[1];
            List<byte> ReadData = new List<byte>();
            int result;
            byte[] returnList = null;

            try
            {
                while (mTelnetPort.DataAvailable)
                {
                    result = mTelnetPort.Read (readByte, 0, 1);
             
                    if (result == 0)
                    {
                        break;
                    }
                    else
                    {
                       ReadData.Add (readByte[0]);
                    }
                }
 
                if (ReadData.Count > 0)
                {
                    returnList = new byte[ReadData.Count];
                    ReadData.CopyTo(returnList);
                }
                else
                {
                    returnList = null;
                }				
            }
            catch
            {
                throw new System.IO.IOException();
            }	

            if (returnList != null)
            {
                return ASCIIEncoding.ASCII.GetString(returnList);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false rather than throwing on any failure, so callers only log a bad echo. A
        /// line holding just a CR is accepted whatever was expected; otherwise both sides are
        /// trimmed, so the echo "reset\r" matches "reset\r\n". A null read fails Trim inside the
        /// try and also gives false.
        /// </summary>
        private bool DiscardNextLine(string ExpectedLine)
        {
            try
            {
                String ReadLn = ReadLine();

                if (ExpectedLine == null || ReadLn == "\r")
                {
                    return true;
                }
                else if (ReadLn.Trim () == ExpectedLine.Trim ())
                {
                    return true;
                }
                else
                {
                    throw new Exception ("Discarded line does not match expected");
                }
            }
            catch
            {
                return false;
            }
        }

        private String ReadLine()
        {
            String ReadStr = ReadTo('\n');

            if (ReadStr != null)
            {
                ReadStr.TrimEnd('\r');
            }

            return ReadStr;
        }

        /// <summary>
        /// Runs on the thread started by BeginTerminalCommand and reports only through the
        /// AsyncResponseReader it is given; the finally sets ResponseComplete on every exit,
        /// including the early returns inside the loop.
        /// </summary>
        private void TerminalCommandThread(object AsyncReaderObj)
        {
            //This thread send the command, then returns responses as soon as they are received
            String UartDump = "";
            // Silence is counted in 100 ms sleeps: before the first line the limit is mTimeout,
            // after it CharWaitTime. With mTimeout 3000 the loop gives up after 31 empty polls
            // (3100 ms); once a line has arrived, 6 empty polls (600 ms) end it.
            int CharWaitTime = 500;
            int CharwaitCount = 0;
            int TimeoutVal = (int)mTimeout;
            int LineEndPos;
            bool EndOfMessage = false;
            bool ClearFirstLine = true;

            AsyncResponseReader AsyncReader = (AsyncResponseReader)AsyncReaderObj;
            try
            {
                mLastErrors.Clear();
                // This read timeout bounds the blocking echo read; the polling loop uses
                // ReadAllAvail, which does not block.
                this.mTelnetPort.ReadTimeout = (int)mTimeout;
                DiscardInBuffer ();

                this.WriteString(AsyncReader.Command + "\r\n");
                AsyncReader.CommandSent = true;

                //Consume the command echo
                if (!this.DiscardNextLine(AsyncReader.Command + "\r\n"))
                {
                    mLastErrors.Add("ERROR:BAD ECHO");
                }

                //Time to start the loop reading data - exit if too much is lost
                try
                {
                    // A null from ReadAllAvail concatenates as nothing, so a partial line kept
                    // from the previous pass is extended rather than lost.
                    do
                    {
                        //Collect up any new characters in the buffer
                        UartDump = UartDump + ReadAllAvail();

                        //Nothing in buffer
                        if (UartDump == null || UartDump.Length == 0)
                        {
                            if ((AsyncReader.ResponseStarted == false && CharwaitCount > TimeoutVal) || (AsyncReader.ResponseStarted == true && CharwaitCount > CharWaitTime))
                            {
                                // Lines already queued stay in TerminalQueue; Error alone marks
                                // the reply as cut short.
                                AsyncReader.Error = "TIMEOUT";
                                break;
                            }
                            else
                            {
                                //Wait a sec for some more
                                Thread.Sleep(100);
                                CharwaitCount = CharwaitCount + 100;
                            }

                        }
                        else
                        {
                            //Something read, reset the windows
                            CharwaitCount = 0;

                            // CR ends a line, and the LF after it is removed by Trim on the next
                            // piece. For example, "OK\r\nVal 3\r\n>" queues "OK", then "Val 3",
                            // and leaves "\n>", which is taken as the prompt.
                            LineEndPos = UartDump.IndexOf('\r');

                            do
                            {
                                // Full line found
                                if (LineEndPos != -1)
                                {
                                    String cpyStr;

                                    cpyStr = UartDump.Substring(0, LineEndPos);
                                    if (cpyStr == null)
                                    {
                                        cpyStr = "";
                                    }
                                    UartDump = UartDump.Remove(0, LineEndPos + 1);

                                    cpyStr = cpyStr.Trim().Trim('\r', '\n');								

                                    // Blank lines are queued too; a null queue ends the thread via
                                    // return, skipping the trailing DiscardInBuffer but not the
                                    // finally.
                                    if (AsyncReader.TerminalQueue != null)
                                        AsyncReader.TerminalQueue.Enqueue(cpyStr);
                                    else
                                        return;

                                    if (ClearFirstLine == true)
                                    {
                                        ClearFirstLine = false;
                                        AsyncReader.ResponseStarted = true;
                                    }
                                    //Find next line end
                                    LineEndPos = UartDump.IndexOf('\r');

                                    //Prompt reached
                                    if (UartDump.Trim('\r', '\n').Length > 0 && UartDump.Trim('\r', '\n')[0] == '>')
                                    {
                                        // On this path the prompt and anything after it are
                                        // dropped unqueued, and ParseMode is not consulted.
                                        EndOfMessage = true;
                                    }
                                }
                                else
                                {
                                    //Maybe finished?
                                    LineEndPos = UartDump.IndexOf('>');
                                    // With no CR left, a '>' anywhere ends the reply, so leftover
                                    // "Done>" gives the last line "Done". With neither a CR nor a
                                    // '>', the break keeps the partial line for the next read.
                                    if (LineEndPos != -1)
                                    {
                                        EndOfMessage = true;
                                        String cpyStr;

                                        // Everything before the '>' is the last reply text.
                                        cpyStr = UartDump.Substring(0, LineEndPos);
                                        cpyStr = cpyStr.Trim().Trim('\r', '\n');
                                        UartDump = "";

                                        if (cpyStr == null)
                                        {
                                            cpyStr = "";
                                        }

                                        // When IsArrayControllerDisconnect returns false, the
                                        // reply becomes a TIMEOUT with "Port not responding" as
                                        // the only error and nothing is queued; otherwise
                                        // StripPortAddress rewrites the text.
                                        if (AsyncReader.ParseMode == ReaderParseMode.StripTerminalAddress)
                                        {
                                            if (!IsArrayControllerDisconnect(cpyStr))
                                            {
                                                AsyncReader.Error = "TIMEOUT";
                                                mLastErrors.Clear();
                                                mLastErrors.Add("Port not responding");
                                                cpyStr = "";
                                            }
                                            else
                                            {
                                                cpyStr = StripPortAddress (cpyStr);
                                            }
                                        }

                                        // Blank final text, as when the buffer held only ">", also
                                        // returns early.
                                        if (AsyncReader.TerminalQueue != null && !String.IsNullOrWhiteSpace(cpyStr))
                                            AsyncReader.TerminalQueue.Enqueue(cpyStr);
                                        else
                                            return;
    
                                        if (ClearFirstLine == true)
                                        {
                                            ClearFirstLine = false;
                                            AsyncReader.ResponseStarted = true;
                                        }
                                    }
                                    break;
                                }

                            } while (!EndOfMessage);

                        }

                    } while ( !EndOfMessage );

                    //Clear out any hanging bytes
                    this.DiscardInBuffer ();
                }
                catch (System.IO.IOException )
                {
                    // ReadAllAvail turns every stream failure into IOException, so a stream error
                    // mid-loop also reads as TIMEOUT. Every handler sets CommandSent and
                    // ResponseStarted, so those flags end true whatever failed.
                    DiscardInBuffer ();
                    AsyncReader.CommandSent = true;
                    AsyncReader.ResponseStarted = true;
                    AsyncReader.Error = "TIMEOUT";
                }
                catch (System.NullReferenceException)
                {
                    DiscardInBuffer ();
                    AsyncReader.CommandSent = true;
                    AsyncReader.ResponseStarted = true;
                    // Will also be thrown if the reader is stopped when TelnetPort stream is closed
                    AsyncReader.Error = "READER CLOSED";
                }
                catch
                {
                    DiscardInBuffer ();
                    AsyncReader.CommandSent = true;
                    AsyncReader.ResponseStarted = true;
                    AsyncReader.Error = "NO RESPONSE";
                }				
            }
            catch (System.IO.IOException)
            {
                // Reached by an IOException from the write or from DiscardInBuffer before the
                // loop; the echo check cannot throw, since DiscardNextLine catches its own errors.
                DiscardInBuffer ();
                AsyncReader.CommandSent = true;
                AsyncReader.ResponseStarted = true;
                AsyncReader.Error = "TIMEOUT";
            }
            catch (Exception e)
            {
                // Other failures before the loop, such as the NullReferenceException when no port
                // is open, pass their message into Error.
                AsyncReader.ResponseStarted = true;
                AsyncReader.CommandSent = true;
                AsyncReader.Error = e.Message;
            }
            finally
            {
                AsyncReader.ResponseComplete = true;
            }
        }

        /// <summary>
        /// Tears down any previous stream and socket first, so calling it on an open port
        /// reconnects; failure comes back through the return value and mLastErrors. A null mIpAddr
        /// throws when the socket is built and lands in the generic catch.
        /// </summary>
        public override bool OpenPort()
        {
            bool returnOK = true;

            using (TerminalCommsLock lk = new TerminalCommsLock(this))
            {
                try
                {
                    mLastErrors.Clear();

                    if (mTelnetPort != null)
                    {
                        mTelnetPort.Close();
                        mTelnetPort = null;
                    }

                    if (mSocket != null)
                    {
                        mSocket.Close ();
                        mSocket = null;
                    }

                    mSocket = new Socket (mIpAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					mEndPoint = new IPEndPoint(mIpAddr, mPort);
					// The connect attempt waits at most 6 s. If it times out, the method returns
					// false with no stream.
					if (mSocket.BeginConnect (mEndPoint, null, null).AsyncWaitHandle.WaitOne(6000, true))
					{	
						// A refused connection still signals the wait handle; the NetworkStream
						// constructor then throws IOException for the unconnected socket, which is
						// caught below.
						mTelnetPort = new NetworkStream (mSocket);
	
	                    // Later commands reapply ReadTimeout from mTimeout, but WriteTimeout
	                    // changes only on the next OpenPort.
	                    mTelnetPort.ReadTimeout = (int)mTimeout;
						mTelnetPort.WriteTimeout = (int)mTimeout;
						
						Thread.Sleep (1500);
					}
					else
					{
						mSocket.Close(); // Clean up if it hangs
						returnOK = false;
						mLastErrors.Add ("ERROR: Timed out while opening socket");
					}
                }
                catch
                {
                    returnOK = false;
                    mLastErrors.Add("ERROR: Crashed while opening port");
                }
            }

            return returnOK;
        }

        /// <summary>
        /// After this, IsPortOpen is false and commands fail until OpenPort runs again; the 500 ms
        /// sleep happens after the lock is released.
        /// </summary>
        public override void Close()
        {
            using (TerminalCommsLock lk = new TerminalCommsLock(this))
            {
                if (mTelnetPort != null)
                {
                    mTelnetPort.Close ();
                    mTelnetPort = null;
                }

                if (mSocket != null)
                {
                    mSocket.Close ();                 
                    mSocket = null;
                }
            }

            Thread.Sleep(500); //Let it clear

        }


        /// <summary>
        /// Probes with "hello?" via RunCommand. Success needs a first reply line longer than 5
        /// characters, so "hello?" (6) passes and "OK" does not. If the probe fails but some lines
        /// came back, "conf term user" is sent and the probe is repeated once with the same test.
        /// Any exception, including RunCommand refusing while a synchronous command is running,
        /// gives false.
        /// </summary>
        public override bool CheckComms()
        {
            UInt32 OrigTimeout = mTimeout;
            
            try
            {
                //Simple system check, careful with timeouts
                SynchronousResponseReader SyncReader;

                SyncReader = this.RunCommand("hello?");

                if (SyncReader.Success == true)
                {
                    mTimeout = OrigTimeout;

                    if (SyncReader != null && SyncReader.TerminalResponse.Count >= 1 && SyncReader.TerminalResponse[0].Length > 5)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                { 
                    //Entering "hello?" when its already in terminal mode throws a timeout, but gives a response we can compare
                    if (SyncReader.TerminalResponse != null && SyncReader.TerminalResponse.Count > 0)
                    {
                        mTimeout = OrigTimeout;

                        //Get us a prompt - if already in terminal user mode we need to use
                        SyncReader = this.RunCommand("conf term user"); //Cancel serial mode
                        // Only this second probe decides; the reply to "conf term user" is not
                        // checked.
                        SyncReader = this.RunCommand("hello?"); //Check comms again

                        if (SyncReader.Success == true)
                        {
                            if (SyncReader != null && SyncReader.TerminalResponse.Count >= 1 && SyncReader.TerminalResponse[0].Length > 5)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        mTimeout = OrigTimeout;

                        return false;
                    }
                }
            }
            catch
            {
                mTimeout = OrigTimeout;

                return false;
            }
        }

        /// <summary>
        /// Blocks the caller until the '&gt;' prompt or the read timeout. It throws only when the
        /// previous SynchronousResponseReader is neither Complete nor Closed. Other failures go
        /// into the returned reader's Error (for example "TIMEOUT") and into mLastErrors (for
        /// example "ERROR:TIMEOUT").
        /// </summary>
        public override SynchronousResponseReader RunCommand(String Command)
        {
            if (mSyncReader != null && mSyncReader.Status != ReaderStatus.Complete && mSyncReader.Status != ReaderStatus.Closed)
            {
                throw new Exception("A command is already being sent to the device");
            }

            mSyncReader = new SynchronousResponseReader(Command, ReaderType.TerminalAscii, ReaderParseMode.Default);

            try
            {
                mLastErrors.Clear();
           
                mTelnetPort.ReadTimeout = (int)mTimeout;
                DiscardInBuffer ();

                System.Diagnostics.Trace.TraceInformation("COMMAND: " + Command + "(TELNET)");
                this.WriteString(Command + "\r\n");
                mSyncReader.CommandSent = true;

                //Consume the command echo
                if (!this.DiscardNextLine(Command + "\r\n"))
                {
                    // A bad echo is recorded but the reply is still read, so lines can come back
                    // with Error set.
                    mSyncReader.Error = "BAD ECHO";
                    mLastErrors.Add("BAD ECHO");
                }

                string ReadStr = this.ReadTo('>');

                mSyncReader.ResponseRecieved = true;

                //Clean up the response

                //Split
                if (ReadStr != null && ReadStr.Length > 0)
                {
                    // Splitting on CR and LF and dropping empty pieces turns "\nOK\r\nTemp 25\r\n"
                    // into "OK" and "Temp 25"; pieces are not otherwise trimmed.
                    string[] LinesRead = ReadStr.Split(new char[] { '\r', '\n' });

                    List<String> RetList = new List<String>();

                    foreach (string SubStr in LinesRead)
                    {
                        if (SubStr.Length > 0)
                        {
                            RetList.Add(SubStr);
                        }
                    }

                    mSyncReader.TerminalResponse = RetList;
                }
                else
                {
                    mSyncReader.Error = "Invalid Response";
                    mLastErrors.Add("ERROR:Invalid Response");
                    return mSyncReader;
                }

                // Drops whatever arrived after the prompt so it is not read as part of the next
                // reply; the Invalid Response return above skips this step.
                DiscardInBuffer ();
            }
            catch (System.IO.IOException)
            {
                mSyncReader.Error = "TIMEOUT";
                mLastErrors.Add("ERROR:TIMEOUT");
            }
            catch (Exception e)
            {
                mSyncReader.Error = e.Message;
                mLastErrors.Add("ERROR:" + e.Message);
            }

            return mSyncReader;
        }

        /// <summary>
        /// Returns at once; the caller takes lines from the returned reader's TerminalQueue as the
        /// thread adds them. A new command is refused with an exception until the previous reader's
        /// status is ReaderStatus.Closed.
        /// </summary>
        public override AsyncResponseReader BeginTerminalCommand(String Command, ReaderType ReadType, ReaderParseMode ParseMode)
        {
            if (mAsyncReader != null && mAsyncReader.GetAsyncReaderStatus() != ReaderStatus.Closed)
            {
                throw new Exception("A command is already in progress");
            }

            AsyncResponseReader AsyncReader = new AsyncResponseReader(Command, ReadType, ParseMode);

            mAsyncReader = AsyncReader;

            Thread TerminalThread = new Thread(TerminalCommandThread);
            // A background thread does not keep the process alive if it exits mid-command.
            TerminalThread.IsBackground = true;
            TerminalThread.Name = "TerminalReader";
            TerminalThread.Start(mAsyncReader);

            return AsyncReader;
        }

        public override bool SetToBootloaderMode()
        {
            return false;
        }

        public override bool IsPortOpen
        {
            get
            {
                // True whenever a stream object exists; the connection itself is not checked.
                using (TerminalCommsLock lk = new TerminalCommsLock(this))
                {
                    return mTelnetPort != null;
                }
            }
        }

        /// <summary>
        /// A new value applies to reads from the next command on.
        /// </summary>
        public override UInt32 Timeout
        {
            get { return mTimeout; }
            set { mTimeout = value; }
        }

        public IPAddress TargetIp
        {
            get { return mIpAddr; }
        }
    }
}
