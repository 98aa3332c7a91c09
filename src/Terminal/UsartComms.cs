/*
 * Drives the same echo-and-prompt terminal protocol over a serial port at 19200 baud, 8 data bits,
 * no parity and one stop bit, with optional RTS/CTS flow control. One SerialPort is configured in
 * the constructor and reused by every OpenPort and Close. RunCommand and the background thread
 * from BeginTerminalCommand set the port's read timeout to mTimeout, clear stale input, write the
 * command with CR-LF, consume the echo and read to the '>' prompt, then restore the saved timeout.
 * With IgnoreNulls, '\0' characters are stripped from each text read before it is compared or
 * queued.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace Renmeza.Torridon.Terminal
{
    /// <summary>
    /// Create a UsartComms serial port object to control the remote terminal
    /// </summary>
    /// <param name="ComPort">Comm port to access (String)</param>
    /// <param name="HwHandshake">Set to true to use hardware handshake</param>
    /// <param name="Timeout">Timeout in milliseconds</param>
    public class UsartComms : ITerminalComms
    {
        /// <summary>
        /// Never replaced after construction, so Close followed by OpenPort reopens the same port
        /// with the same settings.
        /// </summary>
        private SerialPort mSerialPort;
        private bool mIgnoreNulls;
        /// <summary>
        /// Set when OpenPort fails with UnauthorizedAccessException; nothing in this class clears
        /// it.
        /// </summary>
        private bool mPortLocked;

        /// <summary>
        /// Creates a serial communication object with flow control - loses storage on nulls
        /// </summary>
        /// <param name="ComPort"></param>
        /// <param name="HwHandshake"></param>
        /// <param name="Timeout"></param>
        public UsartComms(String ComPort, bool HwHandshake, UInt32 Timeout)
        {
            if (ComPort == null)
            {
                throw new Exception("Could not create Serial communication with no Port");
            }

            this.mTimeout = Timeout;
            mPortLocked = false;

            mSerialPort = new System.IO.Ports.SerialPort();
            mSerialPort.PortName = ComPort;
            mSerialPort.BaudRate = 19200;
            mSerialPort.WriteTimeout = 1000;
            mSerialPort.StopBits = System.IO.Ports.StopBits.One;
            mSerialPort.ReadTimeout = 1000;
            mSerialPort.Parity = System.IO.Ports.Parity.None;
            if (HwHandshake)
            {
                mSerialPort.Handshake = System.IO.Ports.Handshake.RequestToSend;
            }
            else
            {
                mSerialPort.Handshake = System.IO.Ports.Handshake.None;
            }
            mSerialPort.DataBits = 8;

            mIgnoreNulls = false;

            this.mLastErrors = new List<String>();
            mAsyncReader = null;
            mSupportsStream = false;
        }

        /// <summary>
        /// Creates a serial communication object with flow control - optionally ignores nulls
        /// </summary>
        /// <param name="ComPort"></param>
        /// <param name="HwHandshake"></param>
        /// <param name="IgnoreNulls"></param>
        /// <param name="Timeout"></param>
        public UsartComms(String ComPort, bool HwHandshake, bool IgnoreNulls, UInt32 Timeout) : this(ComPort, HwHandshake, Timeout)
        {
            mIgnoreNulls = IgnoreNulls;
        }

        /// <summary>
        /// SerialPort.ReadLine waits up to ReadTimeout for LF and keeps the CR, which Trim removes,
        /// so the echo "conf mode boot\r" matches "conf mode boot\r\n". Unlike the TCP version, a
        /// line holding just a CR is not accepted; timeouts and mismatches give false.
        /// </summary>
        private bool DiscardNextLine(string ExpectedLine)
        {
            try
            {
                String ReadLn = mSerialPort.ReadLine();

                if (ExpectedLine == null)
                {
                    return true;
                }

                // Stripping happens before the comparison, so with IgnoreNulls an echo of
                // "he\0llo\r" still matches "hello".
                if (mIgnoreNulls)
                {
                    ReadLn = ReadLn.Replace("\0", "");
                }

                if (ReadLn.Trim() == ExpectedLine.Trim())
                {
                    return true;
                }
                else
                {
                    throw new Exception("Discarded line does not match expected");
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same line-splitting and prompt rules as the TCP thread, but polls
        /// SerialPort.ReadExisting, which returns "" at once when nothing is buffered. The finally
        /// writes the saved ReadTimeout back, so mTimeout lasts only for this command.
        /// </summary>
        private void TerminalCommandThread(object AsyncReaderObj)
        {
            //This thread send the command, then returns responses as soon as they are received
            String UartDump = "";
            // 500 is what the finally writes back if the port's own timeout was never read.
            int OrigTimeout = 500;
            // With mTimeout 2000, 21 empty 100 ms polls (2100 ms) pass before the wait for a first
            // line is abandoned; after a line arrives, 6 polls (600 ms) of silence end the reply.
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
				OrigTimeout = this.mSerialPort.ReadTimeout;
				this.mSerialPort.ReadTimeout = (int)mTimeout;
				// On a closed port this throws InvalidOperationException, which the outer catch
				// turns into Error text.
				mSerialPort.DiscardInBuffer();
				mSerialPort.Write(AsyncReader.Command + "\r\n");
                // Set once Write returns and before the echo is read, so a bad echo still leaves
                // it true.
                AsyncReader.CommandSent = true;

				//Consume the command echo
				if (!this.DiscardNextLine(AsyncReader.Command + "\r\n"))
				{
					mLastErrors.Add("ERROR:BAD ECHO");
				}

				//Time to start the loop reading data - exit if too much is lost
				try
				{
                    do
                    {
                        //Collect up any new characters in the buffer
                        UartDump = UartDump + mSerialPort.ReadExisting();
                        // Nulls are removed from the whole buffer before splitting, since Trim
                        // keeps '\0', so "\0OK\r\n" queues "OK" rather than "\0OK".
                        if (mIgnoreNulls == true)
                        {
                            UartDump = UartDump.Replace("\0", "");
                        }

                        //Nothing in buffer
                        if (UartDump == null || UartDump.Length == 0)
                        {
                            if ((AsyncReader.ResponseStarted == false && CharwaitCount > TimeoutVal) || (AsyncReader.ResponseStarted == true && CharwaitCount > CharWaitTime))
                            {
                                // Lines queued so far remain in TerminalQueue; Error alone marks
                                // the cut.
                                AsyncReader.Error = "TIMEOUT";
                                break;
                            }
                            else
                            {
                                //Wait a sec for some more
                                Thread.Sleep(100);
                                CharwaitCount=CharwaitCount+100;
                            }

                        }
                        else
                        {
                            //Something read, reset the windows
                            CharwaitCount = 0;

                            // A partial line waits for more data. If one read gives "Val" and the
                            // next gives "ue 7\r\n>", the first pass finds neither a CR nor a '>'
                            // and keeps "Val"; the second pass queues "Value 7" and then sees the
                            // prompt.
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


                                    // A null queue ends the thread via return; the finally still
                                    // restores ReadTimeout and sets ResponseComplete.
                                    if (AsyncReader.TerminalQueue != null)
                                        AsyncReader.TerminalQueue.Enqueue(cpyStr);
                                    else
                                        return;

                                    if (ClearFirstLine == true)
                                    {
                                        ClearFirstLine = false;
                                        // The first queued line shortens the silence limit from
                                        // mTimeout to CharWaitTime.
                                        AsyncReader.ResponseStarted = true;
                                    }
                                    //Find next line end
                                    LineEndPos = UartDump.IndexOf('\r');

                                    //Prompt reached
                                    if (UartDump.Trim('\r', '\n').Length > 0 && UartDump.Trim('\r', '\n')[0] == '>')
                                    {
                                        EndOfMessage = true;
                                    }
                                }
                                else
                                {
                                    //Maybe finished?
                                    LineEndPos = UartDump.IndexOf('>');
                                    // A '>' with no CR before it ends the reply, so leftover
                                    // "Done>" gives the last line "Done".
                                    if (LineEndPos != -1)
                                    {
                                        EndOfMessage = true;
                                        String cpyStr;

                                        // Everything before the '>' is the last reply text.
                                        cpyStr = UartDump.Substring(0, LineEndPos);

                                        cpyStr = cpyStr.Trim().Trim ('\r', '\n');
                                        UartDump = "";

                                        if (cpyStr == null)
                                        {
                                            cpyStr = "";
                                        }

                                        // If IsArrayControllerDisconnect returns false, the reply
                                        // becomes a TIMEOUT with "Port not responding" as the only
                                        // error and the text is cleared; otherwise
                                        // StripPortAddress rewrites it.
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
                                                cpyStr = StripPortAddress(cpyStr);
                                            }
                                        }

                                        // Blank final text, such as a buffer holding only ">",
                                        // also returns early and skips the trailing
                                        // DiscardInBuffer.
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

                    } while (EndOfMessage == false);

                    //Clear out any hanging bytes
                    mSerialPort.DiscardInBuffer(); 
				}
				catch (System.TimeoutException)
				{
					// Every handler sets CommandSent and ResponseStarted, so those flags end true
					// whatever failed.
					mSerialPort.DiscardInBuffer ();
					AsyncReader.ResponseStarted = true;
					AsyncReader.CommandSent = true;
					AsyncReader.Error = "TIMEOUT";
				}
				catch (System.NullReferenceException)
				{
					mSerialPort.DiscardInBuffer ();
					AsyncReader.CommandSent = true;
					AsyncReader.ResponseStarted = true;
					// Will also be thrown if the reader is stopped when serial port is closed
					AsyncReader.Error = "READER CLOSED";
				}
				catch
				{
					mSerialPort.DiscardInBuffer ();
					AsyncReader.CommandSent = true;
					AsyncReader.ResponseStarted = true;
					AsyncReader.Error = "NO RESPONSE";
				}				
			}
			catch (System.TimeoutException)
			{
				// The echo read cannot land here, since DiscardNextLine catches its own timeouts;
				// a Write that exceeds the 1000 ms WriteTimeout does.
				AsyncReader.ResponseStarted = true;
				AsyncReader.CommandSent = true;
				AsyncReader.Error = "TIMEOUT";
			}
			catch (Exception e)
			{
                // Other failures before the loop, such as a closed port, pass their message into
                // Error.
                AsyncReader.ResponseStarted = true;
                AsyncReader.CommandSent = true;
				AsyncReader.Error = e.Message;
			}
			finally
			{
              	this.mSerialPort.ReadTimeout = OrigTimeout;
                AsyncReader.ResponseComplete = true;
            }
        }

        /// <summary>
        /// Closes and reopens a port that is already open; failure comes back through the return
        /// value and mLastErrors. UnauthorizedAccessException, which SerialPort.Open throws when
        /// another process holds the port, also sets IsPortLocked. Other errors, such as a port
        /// name that does not exist, get the generic message.
        /// </summary>
        public override bool OpenPort()
        {
            bool returnOK = true;

            using (TerminalCommsLock lk = new TerminalCommsLock(this))
            {
                try
                {
                    mLastErrors.Clear();

                    if (mSerialPort.IsOpen)
                    {
                        mSerialPort.Close();
                    }

                    mSerialPort.Open();
                    returnOK = mSerialPort.IsOpen;
                }
                catch (UnauthorizedAccessException)
                {
                    returnOK = false;
                    mLastErrors.Add("ERROR: COMM PORT IN USE");
                    mPortLocked = true;
                }
                catch
                {
                    returnOK = false;
                    mLastErrors.Add("ERROR: CRASHED ON PORT OPEN");
                }
            }

            return returnOK;
        }

        /// <summary>
        /// Keeps the SerialPort object for a later OpenPort and, unlike the TCP version, does not
        /// pause afterwards.
        /// </summary>
        public override void Close()
        {
            using (TerminalCommsLock lk = new TerminalCommsLock(this))
            {
                this.mSerialPort.Close(); 
            }
        }

        /// <summary>
        /// Writes "hello?" straight to the port, bypassing RunCommand and its busy check, then
        /// reads one line. A line containing "hello?" in any case confirms comms at once and leaves
        /// the rest of the reply unread. Any other line sends "conf term user" through RunCommand,
        /// and success then needs the first reply line to contain "OK" in any case, so "ok" passes.
        /// A read timeout or any exception gives false, with no retry.
        /// </summary>
        public override bool CheckComms()
        {
            bool TimedOut = false;
            bool EnteredHello = false;

            try
            {
                mSerialPort.DiscardInBuffer();
                // RunCommand below saves this value and restores it when it finishes.
                this.mSerialPort.ReadTimeout = (int)mTimeout;
                //Simple system check, its only in hello on PowerModule >>

                //With HyperDrive it may be in this way, but also command mode and we can't be sure
                mSerialPort.Write("hello?\r\n");
                
                
                try
                {
                    String ReadStr = mSerialPort.ReadLine();
                    if (mIgnoreNulls == true)
                    {
                        ReadStr = ReadStr.Replace("\0", "");
                    }

                    if (ReadStr.Trim().ToLower().Contains("hello?"))
                    {
                        EnteredHello = true;
                    }
                    else
                    {
                        EnteredHello = false;
                    }

                    TimedOut = false;

                }
                catch (System.TimeoutException )
                { 
                    EnteredHello = false;
                    TimedOut = true;
                }

                if (TimedOut == false && EnteredHello == true)
                {
                    //Clear out responses
                     Thread.Sleep (100);
                    return true;
                }
                else if (TimedOut == false && EnteredHello == false)  
                {
                    //Get us a prompt - if already in user mode we need to use
                    SynchronousResponseReader SyncReader;
                    SyncReader = this.RunCommand("conf term user");

                    if (SyncReader.TerminalResponse != null && SyncReader.TerminalResponse.Count > 0)
                    {
                        if (SyncReader.TerminalResponse[0].ToUpper().Contains("OK"))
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
                    return false;
                }
            }
            catch(Exception)
            {
                return false;
            }			
        }

        /// <summary>
        /// Follows the same exchange as the TCP RunCommand, with the port's ReadTimeout saved, set
        /// to mTimeout and restored in the finally. SerialPort.ReadTo throws TimeoutException
        /// instead of returning partial text, so a reply with no prompt gives Error "TIMEOUT" and
        /// no TerminalResponse from this call.
        /// </summary>
        public override SynchronousResponseReader RunCommand(String Command)
        {
            if (mSyncReader != null && mSyncReader.Status != ReaderStatus.Complete && mSyncReader.Status != ReaderStatus.Closed)
            {
                throw new Exception("A command is already being sent to the device");
            }

            mSyncReader = new SynchronousResponseReader(Command, ReaderType.TerminalAscii, ReaderParseMode.Default);
            // Written back by the finally if the port's timeout was never read.
            int OrigTimeout = 500;

            try
            {
                mLastErrors.Clear();
           
                OrigTimeout = this.mSerialPort.ReadTimeout;
                this.mSerialPort.ReadTimeout = (int)mTimeout;
                mSerialPort.DiscardInBuffer();

                System.Diagnostics.Trace.TraceInformation("COMMAND: " + Command + "(USART)");
                mSerialPort.Write(Command + "\r\n");
                mSyncReader.CommandSent = true;

                //Consume the command echo
                if (!this.DiscardNextLine(Command + "\r\n"))
                {
                    mSyncReader.Error = "BAD ECHO";
                    mLastErrors.Add("ERROR:BAD ECHO");
                }

                // The '>' is consumed but not returned, and the text is decoded with the port's
                // Encoding.
                string ReadStr = mSerialPort.ReadTo(">");
                mSyncReader.ResponseRecieved = true;

                // Stripping comes before the emptiness test, so a reply made only of '\0'
                // characters counts as Invalid Response.
                if (mIgnoreNulls == true)
                {
                    ReadStr = ReadStr.Replace("\0", "");
                }

                //Clean up the response

                //Split
                if (ReadStr != null && ReadStr.Length > 0)
                {
                    // "\r\nBoot OK\r\n" splits into "", "", "Boot OK", "", "", and only "Boot OK"
                    // is kept.
                    string[] LinesRead = ReadStr.Split (new char[] { '\r', '\n' });

                    List<String> RetList = new List<String> ();

                    foreach (string SubStr in LinesRead)
                    {
                        if (SubStr.Length > 0)
                        {
                            RetList.Add (SubStr);
                        }
                    }

                    mSyncReader.TerminalResponse = RetList;
                }
                else
                {
                    mSyncReader.Error = "Invalid Response";
                    mLastErrors.Add("ERROR:Invalid Response");
                    // The finally still runs on this early return, clearing the buffer and
                    // restoring the timeout.
                    return mSyncReader;
                }
            }
            catch (System.TimeoutException)
            {
                mSyncReader.Error = "TIMEOUT";
                mLastErrors.Add("ERROR:TIMEOUT");
            }
            catch (Exception e)
            {
                mSyncReader.Error = e.Message;
                mLastErrors.Add("ERROR:" + e.Message);
            }
            finally
            {
                // DiscardInBuffer throws InvalidOperationException on a closed port, hence the
                // IsOpen test.
                if (mSerialPort.IsOpen == true)
                {
                    this.mSerialPort.DiscardInBuffer();
                }
                this.mSerialPort.ReadTimeout = OrigTimeout;
            }

            return mSyncReader;
        }

        /// <summary>
        /// Uses the same single-command rule and background thread as the TCP version. RunCommand
        /// checks only mSyncReader, not this reader, and both read mSerialPort.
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
            TerminalThread.IsBackground = true;
            TerminalThread.Name="TerminalReader";
            TerminalThread.Start(mAsyncReader);

            return AsyncReader;
        }

        /// <summary>
        /// Sends "conf mode boot" with the same busy check and echo handling as RunCommand, waits
        /// for the prompt without using its text, and swallows every exception after the busy
        /// check. The result is CommandSent: true once the write returned, even with a bad echo or
        /// no prompt, and false when the port was closed or the write failed.
        /// </summary>
        public override bool SetToBootloaderMode()
        {
            if (mSyncReader != null && mSyncReader.Status != ReaderStatus.Complete && mSyncReader.Status != ReaderStatus.Closed)
            {
                throw new Exception("A command is already being sent to the device");
            }

            string Command = "conf mode boot";

            mSyncReader = new SynchronousResponseReader(Command, ReaderType.TerminalAscii, ReaderParseMode.Default);
      
            mLastErrors.Clear();

            try
            {
                // The raised timeout is never restored, so mTimeout stays as the read timeout after
                // the switch.
                this.mSerialPort.ReadTimeout = (int)mTimeout;

                mSerialPort.DiscardInBuffer();
                mSerialPort.Write(Command + "\r\n");
                mSyncReader.CommandSent = true;

                //Consume the command echo
                if (!this.DiscardNextLine(Command + "\r\n"))
                {
                    mSyncReader.Error = "BAD ECHO";
                    mLastErrors.Add("ERROR:BAD ECHO");
                }

                mSerialPort.ReadTo(">");
                mSyncReader.ResponseRecieved = true;
            }
            catch
            {
                //Don't worry if we don't get an actual response this one..
            }
            finally
            {
                if (mSerialPort.IsOpen == true)
                {
                    this.mSerialPort.DiscardInBuffer();
                }
            }

 
            return mSyncReader.CommandSent;
        }

        /// <summary>
        /// Returns true if a physical serial port is open
        /// </summary>
        public override bool IsPortOpen
        {
            get
            {
                    // Reads SerialPort.IsOpen under the same lock that OpenPort and Close hold.
                    using (TerminalCommsLock lk = new TerminalCommsLock(this))
                    {
                        return mSerialPort.IsOpen;
                    }
            }
        }

        /// <summary>
        /// read a Timeout value
        /// </summary>
        public override UInt32 Timeout
        {
            // Takes effect when the next command starts, not on a read already in progress.
            set { this.mTimeout = value; }
            get { return this.mTimeout; }
        }

        /// <summary>
        /// Set if the port could not be opened because it is locked by another API instance
        /// </summary>
        public bool IsPortLocked
        {
            // Stays true after a later successful OpenPort, since nothing resets mPortLocked.
            get { return mPortLocked; }
        }
    }
}
