/*
 * Provides the abstract main-form controller that links device discovery to the module selection
 * screen, plus a static poller that checks the registered device against an access control server.
 * The constructor wires the locator's discovery, change, removal and array-scan events to handlers
 * that tell derived windows about the change and refresh the selection screen while it is visible;
 * derived classes supply the abstract screen and device actions. Helpers turn LAN PICs on and off,
 * download update packs, rescan after USB changes or lost connections, and open a device named on
 * the command line or in a URL argument. ExternalAccessControl reads registry settings, polls on
 * its own background thread and reports denials or failures through a shared handler delegate,
 * with its device fields and delegate guarded by one lock.
 */
using Renmeza.Torridon.Devices;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Renmeza.Torridon.LookAndFeel;
using Renmeza.Torridon.Terminal;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using Timer = System.Threading.Timer;

namespace Renmeza.Torridon.ModuleSelector
{
    [TypeDescriptionProvider(typeof(Renmeza.Torridon.ModuleSelector.DescriptionProvider<Renmeza.Torridon.ModuleSelector.ControllerAbstract, Form>))]
    public abstract partial class ControllerAbstract : Form
    {
        /// <summary>
        /// Holds the device requested on the command line or in a URL argument;
        /// parseCommandLineArgs or parseURLArgs builds it and commandLineStart reads it.
        /// </summary>
        public class CommandLineDevice
        {
            public string iPAddress;
            public string controller;
            /// <summary>
            /// -1 when no port was given or parsed; commandLineStart then opens no sub-device and
            /// returns false.
            /// </summary>
            public int portNo;
            /// <summary>
            /// Starts null; ClearCmdLineDevice closes it if a form was assigned here.
            /// </summary>
            public Form splashScreen;

            public CommandLineDevice(string iPAddress, string controller, int potrNo)
            {
                this.iPAddress = iPAddress;
                this.controller = controller;
                this.portNo = potrNo;

                this.splashScreen = null;
            }
        }

        /// <summary>
        /// Carries the outcome of a failed access check to the handler set on
        /// ExternalAccessControl.AccessControllerEvent; the raise methods fill message from the
        /// exception fields before invoking it.
        /// </summary>
        public class AccessControllerEventArgs : EventArgs
        {
            /// <summary>
            /// The string fields start empty rather than null, so ExtractExceptionInfo can test
            /// message.Length directly.
            /// </summary>
            public string serverURL = "";
            public string message = "";
            public string userName = "";
            public string info = "";
            /// <summary>
            /// Every constructor call in this class passes true, and
            /// RaiseControlServerBadConfigurationEvent sets it true again.
            /// </summary>
            public bool terminate = false;
            /// <summary>
            /// ProcessQuery's catch sets either this or generalException, never both;
            /// ExtractExceptionInfo reads only this one.
            /// </summary>
            public WebException webException = null;
            public Exception generalException = null;
            /// <summary>
            /// Set only when the server answered with an HTTP error status, naming the device that
            /// was then cleared from the selection.
            /// </summary>
            public string SelectedDeviceSNo = null;

            Uri accessControlServerURI = null;

            public AccessControllerEventArgs()
            {
            }
            /// <summary>
            /// Calls ToString on the URI, so it needs a non-null value; ProcessQuery only runs
            /// after IsAccessControlServerSpecified has parsed and stored it.
            /// </summary>
            public AccessControllerEventArgs( Uri accessControlServerURI, string userName, bool terminate )
            {
                this.serverURL = accessControlServerURI.ToString();
                this.userName = userName;
                this.terminate = terminate;
            }
            /// <summary>
            /// Used for the bad-configuration case, where the URL could not be parsed and so is
            /// passed as text; the empty message is later overwritten by
            /// RaiseControlServerBadConfigurationEvent.
            /// </summary>
            public AccessControllerEventArgs(string accessControlServerURL, string userName, string msg, string info, bool terminate)
            {
                this.serverURL = accessControlServerURL;
                this.userName = userName;
                this.message = msg;
                this.terminate = terminate;
                this.info = info;
                this.webException = null;
            }
        }

        /// <summary>
        /// Background access check for the registered device: each pass rereads the registry, asks
        /// the server and records or reports the result. Start must be called once at startup;
        /// every other member reads or writes the static fields, and the device part of them is
        /// guarded by thisLock.
        /// </summary>
        protected static class ExternalAccessControl
        {
            #region Events
            /// <summary>
            /// A raise method chosen during a pass and called only after the result has been
            /// posted, with the arguments built alongside it.
            /// </summary>
            delegate void EventFunction( AccessControllerEventArgs ea );

            /// <summary>
            /// Backing store for the handler; the raise methods check it through the locked
            /// property and then invoke this field directly.
            /// </summary>
            private static event EventHandler<AccessControllerEventArgs> _accessControllerEvent;
            /// <summary>
            /// A property rather than an event, so outside code reads and assigns the whole
            /// delegate; assigning replaces any handler already set, and each get and set locks
            /// thisLock.
            /// </summary>
            public static EventHandler<AccessControllerEventArgs> AccessControllerEvent
            {
                get { return getAccessControlEvent(); }
                set { setAccessControlEvent(value); }
            }
            #endregion



            #region Thread-Safe Access to Public Statics
            static private EventHandler<AccessControllerEventArgs> getAccessControlEvent()
            {
                lock( thisLock )
                {
                    return _accessControllerEvent;
                }
            }
            static private void setAccessControlEvent( EventHandler<AccessControllerEventArgs> eh )
            {
                lock( thisLock )
                {
                    _accessControllerEvent = eh;
                }
            }

            /// <summary>
            /// Set true at the end of the first scan pass; before that, a single connection failure
            /// is reported at once instead of waiting for retries.
            /// </summary>
            static bool _initialisationComplete = false;
            public static bool InitialisationComplete
            {
                get { return _initialisationComplete; }
                set { _initialisationComplete = value; }
            }

            /// <summary>
            /// When true, the scan loop's wait ends early and the next pass queries right away; the
            /// loop clears it under thisLock after each wait.
            /// </summary>
            static bool _checkImmediate = false;
            /// <summary>
            /// Set true whenever the server returned any response, including an HTTP error status.
            /// </summary>
            public static bool isServerConnected
            {
                get { return _serverConnected; }
                set { _serverConnected = value; }
            }
            static bool _serverConnected = false;
            /// <summary>
            /// Set when a connection failure is reported; the outer class exposes it as
            /// AccessControlServerConnectFail.
            /// </summary>
            public static bool ServerConnectFail
            {
                get { return _serverConnectFail; }
                set { _serverConnectFail = value; }
            }
            static bool _serverConnectFail = false;

            /// <summary>
            /// Created once when the class is initialised and started by Start; a Thread cannot be
            /// restarted, so Start must run only once.
            /// </summary>
            private static readonly Thread threadExternalAccessControlScan = new Thread( new ParameterizedThreadStart( ExternalAccessControlScan ) );
            /// <summary>
            /// Checked by the scan loop and by its wait, so setting Terminate ends the thread
            /// within one 10 ms wait step, or once a query in progress returns.
            /// </summary>
            static bool _terminate = false;
            public static bool Terminate
            {
                get { return _terminate; }
                // Sets the flag and cancels the token source in one step.
                set { _terminate = value; cancellationTokenSource.Cancel(); }
            }
            public static bool CheckImmediate
            {
                get { return _checkImmediate; }
                set { _checkImmediate = value; }
            }
            #endregion



            #region Fields
            /// <summary>
            /// Read once when the class is first used; it is sent as the username parameter of
            /// CheckPortPermission and placed in the userName of every event.
            /// </summary>
            private static readonly string userName = WindowsIdentity.GetCurrent().Name;
            static int portNo;
            static bool accessControlRequired; // Indicates whether the access control is required
            static string controllerSNo = "";
            static string controllerIP = "";
            static string deviceSNo = "";
            static string accessControlServerURL;
            static bool accessControlCheckServer = false; // Indicates wheather to send /CheckAutherization or /CheckPortPermission
            /// <summary>
            /// Seconds between passes; starts at 1 and is replaced from ServerPollRate, default 30,
            /// when access control is enabled.
            /// </summary>
            static int accessControlServerPollRate = 1;
            /// <summary>
            /// Consecutive failures with no server reply; reset to 0 whenever a response or an HTTP
            /// error status arrives.
            /// </summary>
            static int accessControlServerPollRetryCount = 0;
            /// <summary>
            /// Held in milliseconds, because getConfiguration multiplies the registry seconds by
            /// 1000.
            /// </summary>
            static int accessControlServerTimeout = 0; // timeout for connections to the reservation server
            /// <summary>
            /// Number of silent connection failures allowed before one is reported; ServerRetries
            /// defaults to 3.
            /// </summary>
            static int accessControlServerPollMaxRetries;
            /// <summary>
            /// Filled by IsAccessControlServerSpecified on every enabled pass, and null after a
            /// failed parse.
            /// </summary>
            static Uri accessControlServerURI = null;

            /// <summary>
            /// Each waiter from RegisterDeviceAndWaitAccess adds one bag here; the scan loop takes
            /// at most one per wait and answers it with a single bool on the next pass.
            /// </summary>
            static private ConcurrentBag<ConcurrentBag<bool>> waitCheckImmediateQueue = new ConcurrentBag<ConcurrentBag<bool>>();
            static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            /// <summary>
            /// Subkey under HKEY_LOCAL_MACHINE that getConfiguration reads.
            /// </summary>
            static readonly string RegistryPath = "SOFTWARE\\Renmeza\\TestMonkey2\\AccessControl\\";

            /// <summary>
            /// Guards the registered device fields, the handler delegate and the clearing of
            /// CheckImmediate.
            /// </summary>
            static private object thisLock = new object();
            #endregion

            #region Public Methods
            /// <summary>
            /// Reads the settings once, then starts the scan thread, which rereads them on every
            /// pass.
            /// </summary>
            public static void Start()
            {
                getConfiguration();
                // Aborts the scan thread when the application exits.
                Application.ApplicationExit += ( s, e ) =>
                {
                    threadExternalAccessControlScan.Abort();
                };
                // A background thread does not keep the process alive even if the exit handler
                // never runs.
                threadExternalAccessControlScan.IsBackground = true;
                threadExternalAccessControlScan.Start();
            }

            public static void Stop()
            {
            }

            public static string DeviceSNo { get { return deviceSNo; } }
            public static string AccessControlServerURL { get { return accessControlServerURL; } }
            public static bool AccessControlCheckServer { get { return accessControlCheckServer; } }

            /// <summary>
            /// Returns the first len characters, or the whole string when shorter; for a
            /// 20-character serial and len 18 the last 2 are dropped. str must not be null.
            /// </summary>
            public static string LimitStringLength( string str, int len )
            {
                int strLen = str.Length > len ? len : str.Length;
                return str.Substring( 0, strLen );
            }

            /// <summary>
            /// Caps serials and the IP at 18 characters before they go into request URLs.
            /// </summary>
            public static string SanatizeSNoLength( string SNoStr )
            {
                return LimitStringLength( SNoStr, 18 );
            }
            /// <summary>
            /// Stores the device the scan thread will check; the controller and device serials must
            /// not be null, since only the IP is tested. All fields change together under thisLock,
            /// and QueryAccessServer copies them under the same lock, so a query never sees half an
            /// update.
            /// </summary>
            public static void RegisterDevice( string controllerSNoStr, string controllerIPStr, string deviceSNoStr, int portNoInt, bool forceImmediate )
            {
                lock( thisLock )
                {
                    controllerSNo = SanatizeSNoLength( controllerSNoStr );
                    if( controllerIPStr == null )
                    {
                        controllerIP = "";
                    }
                    else
                    {
                        controllerIP = SanatizeSNoLength( controllerIPStr );
                    }
                    deviceSNo = SanatizeSNoLength( deviceSNoStr );

                    portNo = portNoInt;
                    // With forceImmediate the scan loop ends its current wait and checks the new
                    // device on the next pass, with no waiter to answer.
                    ExternalAccessControl.CheckImmediate = forceImmediate;
                }
            }

            /// <summary>
            /// Uses the part of the port text before the first dot, so "3.1" and "3" both give 3;
            /// null or non-numeric text leaves -1.
            /// </summary>
            public static void RegisterDevice(string controllerSNoStr, string controllerIPStr, string deviceSNoStr, string portNoStr, bool forceImmediate)
            {
                int portNoInt = -1;
                try
                {
                    string[] s = portNoStr.Split(new char[] { '.' });
                    if (s.Length > 0)
                        portNoInt = int.Parse(s[0]);
                }
                catch (Exception) { }
                RegisterDevice(controllerSNoStr, controllerIPStr, deviceSNoStr, portNoInt, forceImmediate);
            }

            /// <summary>
            /// Queues the caller's bag for the scan loop, which answers it after the next query.
            /// </summary>
            private static void PollAccessController(ConcurrentBag<bool> myWaitCheckImmediateResponseQ)
            {
                ExternalAccessControl.waitCheckImmediateQueue.Add(myWaitCheckImmediateResponseQ);
            }

            /// <summary>
            /// Blocks the caller until the scan thread has checked this device and returns whether
            /// access was granted. Start must have been called, or nothing ever fills the bag; when
            /// access control is disabled the answer is true.
            /// </summary>
            public static bool RegisterDeviceAndWaitAccess( string controllerSNoStr, string controllerIPStr, string deviceSNoStr, string portNoStr )
            {
                bool retVal = false;

                ConcurrentBag<bool> response = new ConcurrentBag<bool>();

                // Save the devices for normal operations
                ExternalAccessControl.RegisterDevice( controllerSNoStr, controllerIPStr, deviceSNoStr, portNoStr, false );
                // Put the device on the queue
                PollAccessController( response );


                // Wait for the response
                while( response.IsEmpty == true )
                {
                    // Polls every 10 ms; the wait lasts up to one scan-loop wait step plus the
                    // server query and its timeout.
                    Thread.Sleep( 10 );
                }

                // The scan thread adds exactly one value to this bag, so this take returns it.
                response.TryTake( out retVal );

                return retVal;

            }

            /// <summary>
            /// Blanks the registered device and sets the port to -1; the next request is then
            /// CheckAuthorization or, without the check-server bit, none at all, which counts as
            /// granted.
            /// </summary>
            public static void ClearDeviceSelection()
            {
                lock( thisLock )
                {
                    controllerSNo = "";
                    controllerIP = "";
                    deviceSNo = "";
                    portNo = -1;
                }
            }
            #endregion

            #region Private Methods
            /// <summary>
            /// Body of the scan thread. Each pass rereads the settings, decides access (server
            /// query, bad configuration, or granted when checking is off), answers any waiter,
            /// raises the chosen event, then waits up to the poll interval.
            /// </summary>
            private static void ExternalAccessControlScan( object obj )
            {
                ConcurrentBag<bool> msgResponse = null;
                CancellationToken ct = cancellationTokenSource.Token;

                while( !_terminate )
                {
                    bool accessGranted = false;

                    EventFunction eventFunction = null;
                    AccessControllerEventArgs accessControllerEventArgs = null;

                    // Rereading on each pass lets registry changes take effect without a restart;
                    // a removed key turns checking off from the next pass.
                    getConfiguration();

                    if( isAccessControlEnabled() )
                    {
                        if( IsAccessControlServerSpecified() )
                        {
                            // The flag is true only when a waiter is queued, and it makes a single
                            // connection failure report at once.
                            QueryAccessServer( ref accessGranted, ref eventFunction, ref accessControllerEventArgs, msgResponse != null );
                        }
                        else
                        {
                            // Enabled but no absolute server URL: no request is sent, access stays
                            // false, and the bad-configuration handler sets terminate.
                            accessControllerEventArgs = new AccessControllerEventArgs( accessControlServerURL, userName, "", "", true );
                            eventFunction = new EventFunction( RaiseControlServerBadConfigurationEvent );
                        }
                    }
                    else
                    {
                        // With access control off, no request is sent and access is always
                        // granted.
                        accessGranted = true;
                    }

                    InitialisationComplete = true;

                    if( msgResponse != null )
                    {
                        // The waiter gets its answer before any event handler runs, so
                        // RegisterDeviceAndWaitAccess can return while a handler is still working.
                        msgResponse.Add( accessGranted );
                    }

                    // Handlers run on this background thread, not the UI thread, so any form work
                    // in them must be marshalled to the UI thread.
                    if( eventFunction != null )
                        eventFunction( accessControllerEventArgs );

                    // Cleared so a waiter is answered only once; the wait below may take the next
                    // one.
                    msgResponse = null;
                    DateTime startTime = DateTime.Now;
                    // E.g. a poll rate of 30 ends the wait 30 s after startTime unless a waiter or
                    // CheckImmediate cuts it short.
                    DateTime lastTime = startTime.AddSeconds( accessControlServerPollRate );
                    while( ( System.DateTime.Now < lastTime ) && !_terminate && !CheckImmediate )
                    {
                        // Taking a waiter sets CheckImmediate, which ends this loop so the next
                        // pass queries for it.
                        if( waitCheckImmediateQueue.TryTake( out msgResponse ) )
                        {
                            ExternalAccessControl.CheckImmediate = true;
                        }
                        else
                        {
                            Thread.Sleep( 10 );
                        }
                    }

                    // Reset under the lock so the next wait runs its full length unless
                    // RegisterDevice or a waiter sets it again.
                    lock( thisLock )
                    {
                        if( ExternalAccessControl.CheckImmediate )
                        {
                            ExternalAccessControl.CheckImmediate = false;
                        }
                    }
                }
            }

            /// <summary>
            /// Snapshots the registered device, builds the request and runs it. When no request is
            /// needed access is granted; any exception that reaches this level is only traced,
            /// leaving access false and no event chosen.
            /// </summary>
            static void QueryAccessServer( ref bool accessGranted, ref EventFunction eventFunction, ref AccessControllerEventArgs accessControllerEventArgs, bool CheckImmediate )
            {
                try
                {
                    string _controllerSNo;
                    string _controllerIP;
                    string _deviceSNo;
                    int _portNo;

                    // Copied under thisLock so RegisterDevice or ClearDeviceSelection on another
                    // thread cannot change the values mid-request.
                    lock( thisLock )
                    {
                        _controllerSNo = string.Copy(controllerSNo);
                        _controllerIP = string.Copy(controllerIP);
                        _deviceSNo = string.Copy(deviceSNo);
                        _portNo = portNo;
                    }

                    string request = generateRequestString(_controllerSNo, _controllerIP, _deviceSNo, _portNo);
                    // An empty request means one of the serials is empty and the check-server bit
                    // is off, so there is nothing to ask.
                    if( request != "" )
                    {
                        ProcessQuery(ref accessGranted, ref eventFunction, ref accessControllerEventArgs, _deviceSNo, request, CheckImmediate);
                    }
                    else
                    {
                        accessGranted = true;
                    }
                }
                catch(Exception ex)
                {
                    Trace.TraceInformation("ControllerAbstract.RaiseAccessVerificationFailEvent, Exception: " + ex.Message);
                }
            }

            /// <summary>
            /// Sends the GET and sets the ref results: granted on an OK body, a verification
            /// failure on any other body or an HTTP error status, and a connection failure once
            /// retries run out on other errors.
            /// </summary>
            private static void ProcessQuery( ref bool accessGranted, ref EventFunction eventFunction, ref AccessControllerEventArgs accessControllerEventArgs, string _deviceSNo, string request, bool CheckImmediate )
            {
                string s = "";

                try
                {
                    var webRequest = (HttpWebRequest)WebRequest.Create(request);
                    webRequest.Method = "GET";

                    // Both timeouts are in milliseconds, so a ServerTimeout of 10 gives 10000.
                    webRequest.ReadWriteTimeout = accessControlServerTimeout;
                    webRequest.Timeout=accessControlServerTimeout;

                    // HttpWebRequest throws WebException for error statuses such as 403 as well as
                    // for timeouts and unreachable hosts; both kinds land in the catch below.
                    HttpWebResponse httpResponse = (HttpWebResponse)webRequest.GetResponse();
                    StreamReader reader = null;
                    string status;
                    // An empty device serial means this is a CheckAuthorization request, where any
                    // successful response grants access and the body is not read.
                    if (_deviceSNo.Equals(""))
                    {
                        status = "OK";
                    }
                    else
                    {
                        reader = new StreamReader(httpResponse.GetResponseStream());
                        status = reader.ReadToEnd();
                    }

                    s = httpResponse.StatusDescription;
                    int code = (int)httpResponse.StatusCode;

                    httpResponse.Close();
                    if( reader != null )
                    {
                        reader.Close();
                    }

                    // if we successfully got a reponse, we cannot have a connection failure
                    isServerConnected = true;

                    // Otherwise the body must read OK after trimming whitespace; any other text is
                    // a denial.
                    if (status.Trim().Equals("OK"))
                    {
                        accessGranted = true;
                    }
                    else
                    {
                        // terminate = true ==> applicaiton will quit
                        accessControllerEventArgs = new AccessControllerEventArgs(accessControlServerURI, userName, true);

                        // E.g. a body of DENIED with status OK gives "DENIED HTTP status:OK(200)";
                        // webException stays null, so ExtractExceptionInfo keeps this text.
                        accessControllerEventArgs.message = status + " HTTP status:" + s + "(" + code + ")";

                        eventFunction = new EventFunction( RaiseAccessVerificationFailEvent );

                        // The denied device is dropped, so later passes stop asking about it until
                        // RegisterDevice sets a new one.
                        ClearDeviceSelection();
                    }
                    // Any answer from the server, granted or not, resets the failure count.
                    accessControlServerPollRetryCount = 0;
                }
                catch( Exception ex )
                {
                    bool failHandled = false;
                    // terminate = true ==> applicaiton will quit
                    accessControllerEventArgs = new AccessControllerEventArgs(accessControlServerURI, userName, true);
                    if( ex is WebException )
                    {
                        accessControllerEventArgs.webException = (WebException)ex;
                        // A non-null Response means the server replied with an error status; that
                        // is treated as a denial and reported at once, with no retry counting.
                        if (accessControllerEventArgs.webException.Response != null)
                        {
                            failHandled = true;
                            accessControlServerPollRetryCount = 0;

                            eventFunction = new EventFunction( RaiseAccessVerificationFailEvent );

                            accessControllerEventArgs.SelectedDeviceSNo = _deviceSNo;
                            ClearDeviceSelection();
                        }
                    }
                    else
                    {
                        // Other exceptions, such as a malformed request URL, go through the retry
                        // counting below.
                        accessControllerEventArgs.generalException = ex;
                    }

                    if( !failHandled )
                    {
                        // With ServerRetries 3 and initialisation done, failures one to three are
                        // silent and the fourth raises; the count is not reset here, so each later
                        // failure raises too until a reply arrives. Before initialisation, or for
                        // a waiter, the first failure raises.
                        if( ( ++accessControlServerPollRetryCount > accessControlServerPollMaxRetries )
                            || !InitialisationComplete || CheckImmediate )
                        {
                            ServerConnectFail = true;
                            if( accessControllerEventArgs.webException != null )
                            {
                                // The message names the WebExceptionStatus, such as Timeout,
                                // followed by its numeric value.
                                accessControllerEventArgs.message = "Failed to obtain authorization: " + accessControllerEventArgs.webException.Status.ToString() + " (" + (int)accessControllerEventArgs.webException.Status + ")";
                            }

                            eventFunction = new EventFunction( RaiseControlServerConnectionFailEvent );
                            ClearDeviceSelection();
                        }
                    }
                }
            }

            /// <summary>
            /// Builds the GET URL by appending the endpoint name directly to the configured URI
            /// text, so a base ending in /ac/ gives .../ac/CheckAuthorization.
            /// </summary>
            private static string generateRequestString( string _controllerSNo, string _controllerIP, string _deviceSNo, int _portNo )
            {
                string request;

                // Without both serials there is no port to check: the request is
                // CheckAuthorization when the check-server bit is set, otherwise empty.
                if (( _controllerSNo.Length == 0 ) || ( _deviceSNo.Length == 0 ))
                {
                    if( accessControlCheckServer )
                    {
                        request = accessControlServerURI + "CheckAuthorization";
                    }
                    else
                    {
                        request = "";
                    }
                }
                else
                {
                    // E.g. controller C1, no IP, port 2 and module M9 give
                    // CheckPortPermission?controller_serial=C1&port=2&module_serial=M9&username=
                    // followed by the Windows account name.
                    request = accessControlServerURI + "CheckPortPermission?controller_serial=" + _controllerSNo;

                    if (_controllerIP.Length != 0)
                        request += "&ip=" + _controllerIP;


                    request += "&port=" + _portNo + "&module_serial=" + _deviceSNo + "&username=" + userName;
                }
                return request;
            }
            /// <summary>
            /// Reloads the settings from the registry into the static fields; when bit 0 is clear,
            /// every field except accessControlRequired keeps its last value.
            /// </summary>
            static void getConfiguration()
            {
                try
                {
                    // Reset first, so a missing key, or a failure before the flag is set, leaves
                    // checking off for this pass.
                    accessControlRequired = false;
                    RegistryKey hklm;
                    // Opens the 64-bit view on a 64-bit OS, so a 32-bit process reads the same key
                    // rather than its redirected copy.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    }
                    RegistryKey root = hklm.OpenSubKey(RegistryPath);

                    if( root != null )
                    {
                        // The value must be stored as an integer; a missing value returns the
                        // string default, the cast throws, and the catch runs with checking off.
                        int accessControl = (int)root.GetValue( "AccessControl", "" );

                        // Bit 0 enables checking. E.g. 17 sets bits 0 and 4, meaning checking on
                        // with CheckAuthorization when no device is registered; 1 means checking
                        // on with port requests only.
                        if( ( accessControl & 1 ) != 0 )
                        {
                            accessControlRequired = true;

                            if( ( accessControl & ( 1 << 4 ) ) == 0 )
                                accessControlCheckServer = false;
                            else
                                accessControlCheckServer = true;

                            accessControlServerURL = (string)root.GetValue( "AccessControlServer", "" );
                            // Poll rate in seconds, timeout in seconds and retry count, defaulting
                            // to 30, 10 and 3 when absent.
                            accessControlServerPollRate = int.Parse( root.GetValue( "ServerPollRate", 30 ).ToString() );
                            accessControlServerTimeout = int.Parse( root.GetValue( "ServerTimeout", 10 ).ToString() ) * 1000;
                            accessControlServerPollMaxRetries = int.Parse( root.GetValue( "ServerRetries", 3 ).ToString() );

                        }
                        root.Close();
                    }
                    else
                    {
                        accessControlRequired = false;
                    }
                    hklm.Close();
                }
                catch(Exception ex)
                {
                    // If parsing fails after bit 0 was seen, accessControlRequired stays true but
                    // the URL is cleared, so the scan loop takes the bad-configuration path.
                    Trace.TraceInformation("ControllerAbstract.getConfiguration, Exception: " + ex.Message);
                    accessControlServerURL = "";
                    accessControlServerPollRate = 1;
                    accessControlServerTimeout = 10 * 1000;
                    accessControlServerPollMaxRetries = 3;
                }
            }

            
            /// <summary>
            /// Rewrites ea.message for display: the server's reply body and status for an HTTP
            /// error, otherwise the exception text or a generic line when no message exists yet.
            /// </summary>
            private static void ExtractExceptionInfo( AccessControllerEventArgs ea )
            {
                if( ea.webException != null )
                {
                    HttpWebResponse webResponse = (HttpWebResponse)ea.webException.Response;

                    if( webResponse != null )
                    {
                        // get the first line from the response (if it exists), it should be the server's
                        // explanation for not being able to comply with the request
                        string respString = new StreamReader( ea.webException.Response.GetResponseStream() ).ReadToEnd();
                        // E.g. a body of "no permission" with status 403 gives that text, a line
                        // break, then "HTTP status: Forbidden (403)".
                        ea.message = respString + "\r\nHTTP status: " + webResponse.StatusDescription + " (" + (int)webResponse.StatusCode + ")";
                        webResponse.Close();
                    }
                    else
                    {
                        // Keeps an existing message, such as the authorization-failure text set in
                        // ProcessQuery.
                        if( ea.message.Length == 0 )
                        {
                            ea.message = ea.webException.Message;
                        }
                    }
                }
                else
                {
                    if( ea.message.Length == 0 )
                    {
                        ea.message = "Unknown Exception in Security Check";
                    }
                }
            }


                

            /// <summary>
            /// Marks the connection failure, then fills the message and calls the handler if one is
            /// set.
            /// </summary>
            private static void RaiseControlServerConnectionFailEvent( AccessControllerEventArgs ea )
            {
                Trace.TraceInformation( "ControllerAbstract.RaiseControlServerConnectionFailEvent, Event: " + ea.message );

                ExternalAccessControl.ServerConnectFail = true;

                // ExtractExceptionInfo reads the response stream, so it runs only when a handler
                // will see the result.
                if( ExternalAccessControl.AccessControllerEvent != null )
                {
                    ExtractExceptionInfo( ea );

                    _accessControllerEvent?.Invoke( null, ea );
                }
            }

            /// <summary>
            /// Reports an unusable server URL; the scan thread keeps running and reports this again
            /// on every pass while the URL stays unusable.
            /// </summary>
            private static void RaiseControlServerBadConfigurationEvent( AccessControllerEventArgs ea )
            {
                if( ExternalAccessControl.AccessControllerEvent != null )
                {
                    Trace.TraceInformation( "ControllerAbstract.RaiseControlServerBadConfigurationEvent, Event: " + ea.message );

                    // The handler sees this fixed text, not the text traced above.
                    ea.message = "Invalid Configuration: Access Control Server";
                    ea.terminate = true;
                    ExternalAccessControl.Stop();
                    _accessControllerEvent?.Invoke( null, ea );
                }
            }

            /// <summary>
            /// Reports a denial, either a reply other than OK or an HTTP error status, after
            /// filling the message.
            /// </summary>
            private static void RaiseAccessVerificationFailEvent( AccessControllerEventArgs ea )
            {
                if( ExternalAccessControl.AccessControllerEvent != null )
                {
                    Trace.TraceInformation( "ControllerAbstract.RaiseAccessVerificationFailEvent, Event: " + ea.message );
                    ExtractExceptionInfo( ea );
                    _accessControllerEvent?.Invoke( null, ea );
                }
            }

            #endregion
            #region Status Checking
            /// <summary>
            /// Only an absolute URL is a server. An empty, relative or null URL fails, and access
            /// then falls into the bad-configuration path.
            /// </summary>
            private static bool IsAccessControlServerSpecified()
            {

                // Also stores the parsed URI in accessControlServerURI for generateRequestString
                // and the event arguments.
                return Uri.TryCreate( accessControlServerURL, UriKind.Absolute, out accessControlServerURI );
            }
            // 'Plublic static functions are needed so they can be called accross class instances.
            public static bool isAccessControlEnabled()
            {
                // Reflects the last getConfiguration call, so it can change between passes.
                return accessControlRequired;
            }
            #endregion
        }

        #region "Public Declarations used internally and by the monkey classes"

        protected internal string mHelpNamespace;

        /// <summary>
        /// Created in the constructor, then shown, refreshed and reloaded by the handlers below.
        /// </summary>
        protected ModuleSelectorScreen mSelectionScreen;
        /// <summary>
        /// Performs discovery; the constructor wires its events to the handlers in this class.
        /// </summary>
        protected LocateDevices mDevLocator;
        protected SearchForSoftwareUpdates mSoftwareUpdateChecker;
        protected ModuleDiconnectedMessageBoxHandler mDisconnectionMessages;
        protected SettingsScreen mOpenSettingsScreen;
        /// <summary>
        /// Devices whose LAN PIC SearchForLanPic turned on, so HideVisibleLanPics can turn them off
        /// at close.
        /// </summary>
        private List<AttachedDevice> mDevicesWithVisibleLanPics;

        /// <summary>
        /// Both start at construction time and only move forward through their properties.
        /// </summary>
        private System.DateTime mLastUsbEvent = System.DateTime.Now;
        private System.DateTime mLastUsbScan = System.DateTime.Now;
        private object mLastUsbEventLock = new object();
        /// <summary>
        /// Serializes UsbDeviceChange so two USB events cannot start overlapping scans.
        /// </summary>
        private object mUsbEventLock = new object();
        private object mUsbScanLock = new object();


        protected bool mAdvancedMode;
        /// <summary>
        /// Set by ChildFormChangeModule before it closes a child form.
        /// </summary>
        protected bool mKeepControllerOpen;
        protected bool mSettingsScreenIsActive;
        public static bool mInternal;
        /// <summary>
        /// When true, USB changes trigger a scan even while the selection screen is hidden.
        /// </summary>
        protected bool mRescanOnChange;
        protected object mOpenScreensLock = new object();




        /*Background worker for finding a device again if disconnected*/
        protected BackgroundWorker mTryForReconnect;
        /*KEEP COMMANDLINE DEMAND WHERE THE CONTROLLER CAN SEE IT*/
        public CommandLineDevice commandLineDevice;

        /// <summary>
        /// Set by Stop just before the application exits.
        /// </summary>
        public bool exitRequested;
        #endregion

        #region "Abstract Functions"
        /// <summary>
        /// Device, screen and settings actions supplied by each derived controller;
        /// SetScreenSettings and MergeApplicationAliasSettings are also called from this class's
        /// constructor.
        /// </summary>
        public abstract List<AttachedDemoDevice> LoadDemoDevices();
        public abstract void PhysicalDeviceSelected(AttachedDevice Device, EnumeratedDeviceTarget.CommsType ConnectionType);
        public abstract void DemoDeviceSelected(AttachedDemoDevice DemoDevice, string Revision);
        public abstract string GetDeviceName(String SerialNumber);
        public abstract void ExceptionThrown(Form ClosingForm, Exception Ex);
        protected abstract void TryToReconnect(Form ChildScreen);
        public abstract void ChildForm_Closed(object sender, FormClosedEventArgs e);
        protected internal abstract void Check_DemoListToggle(bool Check);
        protected internal abstract void Check_AdvancedMode(bool Check);

        protected internal abstract void InformWindowsOfConnectionChange(AttachedDevice Device, ConnectionsChangedEventArgs ConnectionChange);
        protected internal abstract void InformWindowsOfLostConnections(AttachedDevice Device, List<EnumeratedDeviceTarget> ConnectionsLost);

        protected internal abstract void EnableAdvancedOption(bool Enabled);
        protected internal abstract string SwitchToBootMode(List<AttachedDevice> DevicesToSwitch);

        public abstract void SoftwareUpdateSearchRequest(bool WaitingFroResponse);
        public abstract void OpenUpdater();

        public abstract void ShowSettingsScreen(Form OriginalScreen);
        protected abstract void SetScreenSettings(object Type = null);/*Decides whether to make the window top most*/
        protected abstract void InitialiseConnectionPreferenceSetting();
        protected abstract void MergeApplicationAliasSettings();/*Adds the aliases from the settings file*/

        protected abstract void InitializeComponent();
        protected abstract void MsToolbar_ItemClicked(object sender, ToolStripItemClickedEventArgs e);
        protected abstract ToolStripItem[] ToolbarItems { get; }

        #endregion

        /// <summary>
        /// Lets SoftwareInstallFail re-invoke itself on the UI thread.
        /// </summary>
        private delegate void softwareInstallFailCallback(String Error);

        /// <summary>
        /// Builds the locator first because the selection screen is constructed with it, then loads
        /// settings and builds the screen.
        /// </summary>
        protected ControllerAbstract()
        {
            LocateParameters lp = new LocateParameters();

            // The locator calls these when a device needs a user ID or no longer does; the needed
            // callback shows the prompt on the UI thread.
            lp.openParameters.userAccesControlClearedCallback = UserAccesControlClearedCallback;
            lp.openParameters.userAccesControlNeededCallback = UserAccesControlNeededCallback;

            this.mDevLocator = new LocateDevices(lp);
            this.mDevLocator.NewDeviceWasDiscovered += NewDeviceWasDiscovered;
            this.mDevLocator.DeviceConnectionsWereChanged += DeviceConnectionsChanged;
            this.mDevLocator.ControllerScanComplete += ArrayControllerScanComplete;
            this.mDevLocator.DeviceWasRemoved += DeviceWasRemoved;

            this.mDisconnectionMessages = new ModuleDiconnectedMessageBoxHandler();


            // Creating the handle here lets InvokeRequired and Invoke work for callbacks from
            // other threads even before the form is shown.
            IntPtr tempHandle = this.Handle;/*Prevents Invokation error before starting fully*/

            InitializeComponent();
            try
            {
                mInternal = false;
            }
            catch { mInternal = false; }

            this.mKeepControllerOpen = false;
            this.mRescanOnChange = false;
            this.mDevicesWithVisibleLanPics = new List<AttachedDevice>();

            // Advanced mode comes from the saved user settings.
            this.mAdvancedMode = Renmeza.Torridon.ModuleSelector.Properties.Settings.Default.AdvancedMode;
            // The settings screen calls back into this controller for default connection
            // preferences.
            SettingsScreen.GetDefaultConnectionPreferences = this.InitialiseConnectionPreferenceSetting;
            mSelectionScreen = new ModuleSelectorScreen(this, mDevLocator, ToolbarItems);

            // These abstract calls run before any derived constructor body, so overrides may rely
            // only on state set up here or in field initializers.
            MergeApplicationAliasSettings();
            SetScreenSettings();
        }

        /// <summary>
        /// Asks for an ID on the UI thread. Prompt.ShowDialog returns 1 only for an accepted
        /// 8-character ID; Cancel (-1) and closing the window (0) both mark the request canceled
        /// and leave uacc.id unchanged.
        /// </summary>
        public void getUserAccessId(UserAccesControlInfo uacc)
        {
            if (Prompt.ShowDialog("Enter 8 Character Id:", uacc.id) > 0)
            {
                uacc.id = Prompt.id;

                uacc.userAccesControlState = UserAccesControlState.UserIdSpecified;
            }
            else
            {
                uacc.userAccesControlState = UserAccesControlState.UserIdCanceled;
            }
        }

        /// <summary>
        /// Invoke blocks until the prompt closes, so uacc already holds the user's answer when it
        /// is handed back to the locator.
        /// </summary>
        protected UserAccesControlInfo UserAccesControlNeededCallback(UserAccesControlInfo uacc)
        {
            this.Invoke(new Action(() => getUserAccessId(uacc)));

            return uacc;
        }

        /// <summary>
        /// Nothing to do when the requirement clears; the info is returned unchanged.
        /// </summary>
        protected UserAccesControlInfo UserAccesControlClearedCallback(UserAccesControlInfo uacc)
        {
            return uacc;
        }

        /// <summary>
        /// DoNotReload stays true while the install runs; SoftwareInstallFail resets it on failure.
        /// </summary>
        protected void UpdateSoftware(SoftwareUpdateHandler Handler)
        {
            this.mSelectionScreen.DoNotReload = true;

            InstallSoftwareUpdate s = new InstallSoftwareUpdate(Handler, this.SoftwareInstallFail);
            s.Run();
        }

        /// <summary>
        /// May be called off the UI thread by the installer; the message box is always shown on the
        /// UI thread.
        /// </summary>
        public void SoftwareInstallFail(String Error)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new softwareInstallFailCallback(SoftwareInstallFail), new object[] { Error });
            }
            else
            {
                MessageBox.Show(Error, "Unable to Install Update", MessageBoxButtons.OK, MessageBoxIcon.Error);

                this.mSelectionScreen.DoNotReload = false;
            }
        }

        private delegate void ChildFormChangeModuleDelegate(Form ClosingScreen);
        /// <summary>
        /// Returns from a device window to the selection screen, marshalled to the UI thread when
        /// needed.
        /// </summary>
        public void ChildFormChangeModule(Form ClosingScreen)
        {
            if(IsHandleCreated && this.InvokeRequired == true)
            {
                this.Invoke(new ChildFormChangeModuleDelegate(ChildFormChangeModule), new object[] { ClosingScreen });
            }
            else
            {
                // Set before the child closes, so the flag is already true while its close events
                // run.
                this.mKeepControllerOpen = true;

                ClosingScreen.Hide();
                this.mSelectionScreen.Show();
                this.mSelectionScreen.Refresh();
                // Lets the selection screen paint before the child closes and the device list
                // reloads.
                Application.DoEvents();
                ClosingScreen.Close();
                // Reloads the physical device list once the child form is gone.
                mSelectionScreen.LoadPhysicalDeviceList();
            }
        }

        /// <summary>
        /// Rescans USB after a device change, at most once per 500 ms.
        /// </summary>
        public void UsbDeviceChange()
        {
            // Ignored while the selection screen is hidden, unless mRescanOnChange is set.
            if(!mSelectionScreen.Visible && !mRescanOnChange)
            {
                return;
            }
            DateTime triggerTime = System.DateTime.Now;
            LastUsbEventTriggered = triggerTime;
            lock (mUsbEventLock)
            {
                List<EnumeratedDeviceTarget.CommsType> LocateTypes = new List<EnumeratedDeviceTarget.CommsType>(){
                    EnumeratedDeviceTarget.CommsType.Usb
                };

                // E.g. events at 0, 200 and 700 ms scan at 0 and 700 only. Because the last scan
                // time starts at construction, events in the first 500 ms after it are skipped.
                if ((triggerTime - LastUsbEventScan).TotalMilliseconds >= 500)
                {
                    Trace.TraceInformation("InternalController.InternalController(), SCAN STARTED on USB change");

                    LastUsbEventScan = triggerTime;
                    List<String> Errors;
                    this.mDevLocator.ScanForDevices(out Errors, LocateTypes);
                }
            }
        }

        /// <summary>
        /// Looks up the update pack for one device, asks for a folder and downloads it, telling the
        /// user the outcome; returns true only after a successful download.
        /// </summary>
        internal static bool DownloadUpdateFile(AttachedDevice Device)
        {
            FolderBrowserDialog Browser = new FolderBrowserDialog();
            Browser.Description = "Select Save Location";
            Browser.RootFolder = Environment.SpecialFolder.Desktop;
            Browser.ShowNewFolderButton = true;


            ModuleUpdateInfo Update = ModuleUpdatesHandler.UpdateForDevice(Device.IdentityInfo);
            
            if(Update == null)
            {
                MessageBox.Show("Failed to load the information for the update", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            else if(Browser.ShowDialog() != DialogResult.Cancel)
            {
                try
                {
                    DownloadModuleUpdates.DownloadUpdate(Update, Browser.SelectedPath);
                    MessageBox.Show("The update pack has been downloaded sucessfully", "Download Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }
                catch (Exception Ex)
                {
                    MessageBox.Show("Failed to download update pack\n" + Ex.Message, "Download Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads packs for several devices; the folder dialog opens again for each device with
        /// update info, and cancelling skips just that device. Returns true if at least one
        /// download succeeded.
        /// </summary>
        internal static bool DownloadUpdateFiles(List<AttachedDevice> Devices)
        {
            bool Success = false;
            List<String> Errors = new List<string>();

            FolderBrowserDialog Browser = new FolderBrowserDialog();
            Browser.Description = "Select Save Location";
            Browser.RootFolder = Environment.SpecialFolder.Desktop;
            Browser.ShowNewFolderButton = true;

            foreach (AttachedDevice Device in Devices)
            {
                ModuleUpdateInfo Update = ModuleUpdatesHandler.UpdateForDevice(Device.IdentityInfo);

                if (Update == null)
                {
                    MessageBox.Show("Failed to load the information for the update", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    continue;
                }
                else if (Browser.ShowDialog() != DialogResult.Cancel)
                {
                    try
                    {
                        DownloadModuleUpdates.DownloadUpdate(Update, Browser.SelectedPath);
                        Success = true;
                    }
                    catch (Exception Ex)
                    {
                        Errors.Add(Device.IdentityInfo.PrimarySerialNumber + ": " + Ex.Message);
                    }
                }
            }

            // Failures are listed together after every device has been tried.
            if (Errors.Count > 0)
            {
                MessageBox.Show("Failed to Download all update Packs\n" + String.Join("\n\t* ", Errors.ToArray()), "Download Errors", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return Success;
        }

        /// <summary>
        /// Relies on ShowSettingsScreen leaving mOpenSettingsScreen set, then opens the alias page
        /// for this serial.
        /// </summary>
        internal void ShowAliasSettings(String SerialNumber)
        {
            this.ShowSettingsScreen(mSelectionScreen);
            mOpenSettingsScreen.OpenAliasSettings(SerialNumber);

        }

        /// <summary>
        /// Turns on the separate LAN PIC of each device that has one and records the device for
        /// later hiding. Returns null when every device succeeded or was already listed, otherwise
        /// a bulleted list of failures.
        /// </summary>
        internal string SearchForLanPic(List<AttachedDevice> DevicesToScan)
        {
            List<String> FailedDevices = new List<string>();
            Object ListLock = new object();
            
            // Devices are handled in parallel; ListLock guards the updates to both lists.
            Parallel.ForEach(DevicesToScan, (Device) =>
            {
                lock (ListLock)
                {
                    // A listed device already has its PIC on, so nothing is sent.
                    if (mDevicesWithVisibleLanPics.Contains(Device))
                    {
                        /*It's on the list, don't bother*/
                        return;
                    }
                }

                if (!Device.OpenConnection())
                {
                    lock (ListLock)
                    {
                        FailedDevices.Add("Failed to open a " + Device.DeviceTarget.DeviceComms.GetDescriptionFromEnum() + " connection to " + Device.IdentityInfo.PrimarySerialNumber);
                    }
                    return;
                }

                // The first response line must be OK; any other reply means the device has no
                // separate LAN PIC.
                if (Device.ExecuteTerminalCommand("conf eth term on").TerminalResponse[0] != "OK")
                {
                    lock (ListLock)
                    {
                        FailedDevices.Add(Device.IdentityInfo.PrimarySerialNumber + " does not have a separate LAN Pic");
                    }
                }
                else
                {
                    /*Reset so it appears*/
                    Device.ExecuteTerminalCommand("*rst");

                    // Recorded only after the reset, so HideVisibleLanPics turns off just the PICs
                    // turned on here.
                    lock (ListLock)
                    {
                        /*Add to the list*/
                        mDevicesWithVisibleLanPics.Add(Device);
                    }
                }

                // Both branches above fall through to here, so the connection closes whether or
                // not the command succeeded.
                Device.CloseConnection();
            });

            if(FailedDevices.Count > 0)
            {
                return "\t* " + String.Join("\n\t* ", FailedDevices);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Turns off and resets every recorded LAN PIC in parallel; devices that cannot be opened
        /// are named in one warning together with the command to issue by hand.
        /// </summary>
        internal void HideVisibleLanPics()
        {
            List<String> Errors = new List<string>();
            Object ListLock = new object();
            
            Parallel.ForEach(mDevicesWithVisibleLanPics, (Device) =>
            {
                if (!Device.OpenConnection())
                {
                    lock (ListLock)
                    {
                        Errors.Add("Failed to open a " + Device.DeviceTarget.DeviceComms.GetDescriptionFromEnum() + " connection to " + Device.IdentityInfo.PrimarySerialNumber);
                    }
                    return;
                }

                /*Disable toggle*/
                Device.ExecuteTerminalCommand("conf eth term off");
                Device.ExecuteTerminalCommand("*rst");

                Device.CloseConnection();
            });

            if (Errors.Count > 0)
            {
                MessageBox.Show("\t* " + String.Join("\n\t* ", Errors) + "\n\nPlease open the Device(s) in Torridon Terminal and issue the command\n\t\"CONF:ETH:TERM:OFF\"", "Failed to hide PICs", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Hooks the new device's timeout and tells the windows; for a top-level device on a
        /// visible screen it also starts an update search and flags the screen's list as changed.
        /// </summary>
        private void NewDeviceWasDiscovered(object sender, ConnectionsChangedEventArgs e)
        {
            e.DeviceAffected.DeviceTimeout += DeviceTimeoutOccurred;
            this.InformWindowsOfConnectionChange(e.DeviceAffected, e);
            if (this.mSelectionScreen != null && this.mSelectionScreen.Visible && !e.DeviceAffected.IsControllerSubDevice)
            {
                AttachedDevice SpecificDevice = sender as AttachedDevice;

                // The update lookup needs the full identity, so a device without complete
                // information gets no search here.
                if(SpecificDevice.HasCompleteInformation)
                {
                    SearchForModuleUpdates handler = new SearchForModuleUpdates(this.mSelectionScreen, false);
                    List<AttachedDevice> devices = new List<AttachedDevice>();
                   
                    devices.Add(SpecificDevice);
                    handler.SearchForUpdate(devices);
                }
                mSelectionScreen.DeviceChangesWereMade = true;
            }
        }

        /// <summary>
        /// Sub-device changes refresh the controller's whole child list; other changes update a
        /// single device's entry.
        /// </summary>
        private void DeviceConnectionsChanged(object sender, ConnectionsChangedEventArgs e)
        {
            this.InformWindowsOfConnectionChange(e.DeviceAffected, e);
            if (this.mSelectionScreen != null && this.mSelectionScreen.Visible)
            {
                if (e.DeviceAffected.IsControllerSubDevice)
                {
                    AttachedDevice[] SubDevices = this.mDevLocator.FindChildren(e.DeviceAffected.ParentDevice);
                    this.mSelectionScreen.ControllerSubDevicesChanged(e.DeviceAffected.ParentDevice, SubDevices);
                }
                else
                {
                    this.mSelectionScreen.DeviceHasChanged(e.DeviceAffected);
                }
            }
        }

        /// <summary>
        /// Hooks the timeout of each sub-device found and refreshes the controller's children on
        /// the screen, whether or not it is visible; scan errors are only traced.
        /// </summary>
        private void ArrayControllerScanComplete(object sender, EventArgs e)
        {
            AttachedDevice Controller = (AttachedDevice)sender;
            AttachedDevice[] SubDevices = this.mDevLocator.FindChildren(Controller);
            foreach(AttachedDevice Dev in SubDevices)
            {
                Dev.DeviceTimeout += DeviceTimeoutOccurred;
            }

            this.mSelectionScreen.ControllerSubDevicesChanged(Controller, SubDevices);
            string err = this.mDevLocator.ErrorForControllerScan(Controller);
            if(err != null)
            {
                Trace.TraceInformation("ControllerAbstract.ArrayControllerScanComplete: Array Scan Error: " + err);
            }

        }

        /// <summary>
        /// Tells the windows first, then refreshes the screen the same way as
        /// DeviceConnectionsChanged.
        /// </summary>
        private void DeviceWasRemoved(object sender, ConnectionsChangedEventArgs e)
        {
            AttachedDevice Device = sender as AttachedDevice;
            this.InformWindowsOfConnectionChange(Device, e);
            if (this.mSelectionScreen != null && this.mSelectionScreen.Visible)
            {
                if (Device.IsControllerSubDevice)
                {
                    AttachedDevice Controller = Device.ParentDevice;
                    AttachedDevice[] Subdevices = this.mDevLocator.FindChildren(Controller);
                    this.mSelectionScreen.ControllerSubDevicesChanged(Controller, Subdevices);
                }
                else
                {
                    this.mSelectionScreen.DeviceHasChanged(Device);
                }
            }
        }

        /// <summary>
        /// Reports the device's current target as its one lost connection.
        /// </summary>
        private void DeviceTimeoutOccurred(object sender, EventArgs e)
        {
            AttachedDevice Device = (AttachedDevice)sender;
            List<EnumeratedDeviceTarget> ConnectionsLost = new List<EnumeratedDeviceTarget>();
            ConnectionsLost.Add(Device.DeviceTarget);
            this.InformWindowsOfLostConnections(Device, ConnectionsLost);
        }

        /// <summary>
        /// On close, reapplies screen settings only if the settings changed, and in that case also
        /// reloads the physical list unless the screen is in demo mode.
        /// </summary>
        protected void Settings_FormClosed(object sender, FormClosedEventArgs e)
        {
            SettingsScreen s = (SettingsScreen)sender;
            s.Hide();
            this.mSelectionScreen.BringToFront();
            if (s.ChangesHaveBeenMade)
            {
                this.SetScreenSettings();
                if(!mSelectionScreen.IsInDemoMode)
                {
                    this.mSelectionScreen.LoadPhysicalDeviceList();
                }
            }
            // Cleared last, after the screen has been updated.
            this.mSettingsScreenIsActive = false;
        }

        /// <summary>
        /// DoWork for the reconnect worker. e.Argument must be a dictionary with Device, Connection
        /// and ParentConnection entries; e.Result holds error text on failure and stays null on
        /// success or cancellation.
        /// </summary>
        protected void TryForReconnection(object sender, DoWorkEventArgs e)
        {
            List<EnumeratedDeviceTarget.CommsType> scanFor = new List<EnumeratedDeviceTarget.CommsType>();
            BackgroundWorker s = (BackgroundWorker)sender;
            Dictionary<string, object> dic = (Dictionary<string, object>)e.Argument;
            AttachedDevice Device = (AttachedDevice)dic["Device"];
            EnumeratedDeviceTarget.CommsType conn = (EnumeratedDeviceTarget.CommsType)dic["Connection"];
            EnumeratedDeviceTarget.CommsType parentConn = (EnumeratedDeviceTarget.CommsType)dic["ParentConnection"];

            /*Startup locator for the connections to look for*/
            mDevLocator.ClearAllFoundDevices();

            /*Stop checking if it's cancelled*/
            if (s.CancellationPending)
                return;

            string name;

            // A sub-device of an array controller comes back through its parent, so the scan uses
            // the parent's connection type.
            if (conn == EnumeratedDeviceTarget.CommsType.ArrayController)
            {
                scanFor.Add(parentConn);
                name = parentConn.GetDescriptionFromEnum();
            }
            else
            {
                scanFor.Add(conn);
                name = conn.GetDescriptionFromEnum();
            }

            List<String> Errors;
            this.mDevLocator.ScanForDevices(out Errors, scanFor);
            // Errors from starting the scan end the attempt with a heading naming the connection
            // type followed by one bullet per error.
            if (Errors.Count > 0)
            {
                String Errs;
                if (Errors.Count > 1)
                {
                    Errs = "The following errors occurred when scanning for " + name + " devices:\n\t* ";
                }
                else
                {
                    Errs = "The following error occurred when scanning for " + name + " devices:\n\t* ";
                }
                Errs += String.Join("\n\t* ", Errors);

                e.Result = Errs;
                this.mDevLocator.StopScans(false);
                return;
            }
            else
            {
                // Wait budget: 1000, plus the locator's LAN timeout for REST, TCP and Telnet,
                // counted down by 100 per 100 ms sleep. E.g. a LanTimeout of 2000 gives 3000, so
                // about 30 more steps run after the scan stops.
                int TotalTimeOut = 1000;
                
                if(conn == EnumeratedDeviceTarget.CommsType.Rest || conn == EnumeratedDeviceTarget.CommsType.Tcp || conn == EnumeratedDeviceTarget.CommsType.Telnet)
                {
                    TotalTimeOut += (int)mDevLocator.LanTimeout; //Account for the timeout on LAN communications
                }

                ScanStautus Status = this.mDevLocator.GetStatusOfScan();
                // Keeps waiting while the scan runs, and afterwards until the budget reaches zero,
                // unless the worker is cancelled.
                while (!s.CancellationPending && ((Status == ScanStautus.Running) || TotalTimeOut > 0))
                {
                    Thread.Sleep(100);
                    if(Status != ScanStautus.Running)//Only count down if we're not running as we're already waiting for timeout stuff
                        TotalTimeOut -= 100;
                    Status = this.mDevLocator.GetStatusOfScan();
                }
                // Stops the scans whether the wait ended by budget or by cancellation.
                this.mDevLocator.StopScans(false);




                /*Stop checking if it's cancelled*/
                if (s.CancellationPending)
                    return;
                else if (conn == EnumeratedDeviceTarget.CommsType.ArrayController)
                {
                    // Finds the rediscovered parent by identity, switches it to the parent
                    // connection, then rescans its sub-devices.
                    AttachedDevice DevFind = this.mDevLocator.DeviceWithIdentity(Device.ParentDevice.IdentityInfo);
                    /*Stop checking if it's cancelled*/
                    if (s.CancellationPending)
                        return;
                    else if (DevFind != null && DevFind.ChangeConnectionType(parentConn)) //Change it to use the parent connection
                    {
                        /*Stop checking if it's cancelled*/
                        if (s.CancellationPending)
                            return;
                        else
                        {
                            /*Remove child devices as necessary*/
                            this.mDevLocator.SearchForControllerSubDevices(DevFind, false, out name);
                            /*Stop checking if it's cancelled*/
                            if (s.CancellationPending)
                                return;
                            else if (name != null)
                            {
                                // name now holds the sub-device search error returned through the
                                // out parameter.
                                name = "The following error occurred when scanning for " + DevFind.IdentityInfo.PrimarySerialNumber + " sub devices:\n\t* " + name;

                                e.Result = name;
                                this.mDevLocator.StopScans(false);
                                return;
                            }
                            else
                            {
                                // Waits for the sub-device scan to finish, checking for
                                // cancellation every 100 ms.
                                while (this.mDevLocator.GetStatusOfScan() == ScanStautus.Running)
                                {
                                    Thread.Sleep(100);

                                    /*Stop checking if it's cancelled*/
                                    if (s.CancellationPending)
                                        return;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns off LAN PICs before the locator is closed.
        /// </summary>
        protected void ControllerAbstract_FormClosing()
        {
            HideVisibleLanPics();/*Hide Any LAN PICs we turned on*/
            this.mDevLocator.Close();
        }

        public ModuleSelectorScreen SelectionScreen
        {
            get
            {
                return this.mSelectionScreen;
            }
        }
        /// <summary>
        /// Only moves forward: a value older than the stored one is ignored.
        /// </summary>
        public DateTime LastUsbEventTriggered
        {
            get
            {
                lock (mLastUsbEventLock)
                {
                    return mLastUsbEvent;
                }
            }
            set
            {
                lock (mLastUsbEventLock)
                {
                    if (value > mLastUsbEvent)
                    {
                        mLastUsbEvent = value;
                    }
                }
            }
        }
        /// <summary>
        /// Same forward-only rule as LastUsbEventTriggered, with its own lock.
        /// </summary>
        public DateTime LastUsbEventScan
        {
            get
            {
                lock (mUsbScanLock)
                {
                    return mLastUsbScan;
                }
            }
            set
            {
                lock (mUsbScanLock)
                {
                    if (value > mLastUsbScan)
                    {
                        mLastUsbScan = value;
                    }
                }
            }
        }

        public bool AccessControlServerConnectFail
        {
            get
            {
                return ExternalAccessControl.ServerConnectFail;
            }
        }

        /// <summary>
        /// Returns the check-server setting, bit 4 of the AccessControl registry value.
        /// </summary>
        public bool ExitOnAccessControlServerConnectFail
        {
            get
            {
                return ExternalAccessControl.AccessControlCheckServer;

            }
        }

        /// <summary>
        /// True only when a server connection failure was reported and the check-server bit is set.
        /// </summary>
        public bool AccessControlRequiresExit
        {
            get
            {
                return this.AccessControlServerConnectFail && this.ExitOnAccessControlServerConnectFail;
            }
        }

        /*Starts up a connection with a command line given device*/
        public bool commandLineStart(CommandLineDevice commandLineDevice)
        {
            // Finds REST targets at the given IP, identifies the first one, and for a controller
            // with a port opens each sub-device on that port. Returns true if any was opened; a
            // device that is not a controller is not opened.
            bool deviceOpen = false;

            if (commandLineDevice.iPAddress.Equals("") != true)
            {
                List<EnumeratedDeviceTarget> targets = this.mDevLocator.LocateRestTargets(commandLineDevice.iPAddress);
                if (targets.Count > 0)
                {
                    /*Set up initial device*/
                    AttachedDevice mainDevice = new AttachedDevice(targets[0]);
                    mainDevice.LanTimeout = 3000;
                    mDevLocator.IdentifyTerminalDevice(mainDevice, false);
                    /*Set up  the sub device now*/
                    if (mainDevice.IsController)
                    {
                        if (commandLineDevice.portNo != -1)
                        {
                            List<EnumeratedDeviceTarget> targetSubs = mDevLocator.LocateArraySubTargets(mainDevice, true);
                            foreach (EnumeratedDeviceTarget subTarget in targetSubs)
                            {
                                // The prefix includes the dot, so port 2 matches 2.0 and 2.1 but
                                // not 12.0 or 20.1.
                                if (subTarget.Address.StartsWith(commandLineDevice.portNo.ToString() + ".") == true)
                                {
                                    AttachedDevice subDevice = this.mDevLocator.createControllerDeviceFromDeviceTarget(subTarget, mainDevice);

                                    mDevLocator.IdentifyTerminalDevice(subDevice, false);

                                    /*Devices the comms type to call the PhysicalDeviceSelected function with*/
                                    EnumeratedDeviceTarget.CommsType CommsType = subTarget.DeviceComms;

                                    // Each match is opened, so several sub-devices on the same
                                    // port all open.
                                    this.PhysicalDeviceSelected(subDevice, CommsType);
                                    deviceOpen = true;
                                }
                            }
                        }
                    }
                }
            }
            return deviceOpen;
        }

        /*Clear out the command line device once it is open*/
        internal void ClearCmdLineDevice()
        {
            // commandLineDevice must be non-null here.
            if(commandLineDevice.splashScreen != null)
                commandLineDevice.splashScreen.Close();
            commandLineDevice = null;
        }

        /// <summary>
        /// Reads -a IP, -c controller and -p port in any letter case; e.g. "-A dev1 -p 3" gives IP
        /// dev1 and port 3. A flag with no value or a non-numeric port throws, and
        /// commandLineDevice is left unassigned.
        /// </summary>
        protected void parseCommandLineArgs(string[] cmdLineArgs)
        {
            string iPAddrStr = "";
            string controllerStr = "";
            int    portNo    = -1;

            try
            {
                for(int i = 0; i < cmdLineArgs.Length; i++)
                {
                    if(cmdLineArgs[i].ToLower().Equals("-a"))
                    {
                        iPAddrStr = cmdLineArgs[++i];
                    }
                    if (cmdLineArgs[i].ToLower().Equals("-c"))
                    {
                        controllerStr = cmdLineArgs[++i];
                    }
                    if (cmdLineArgs[i].ToLower().Equals("-p"))
                    {
                        portNo = int.Parse(cmdLineArgs[++i]);
                    }
                }
                commandLineDevice = new CommandLineDevice(iPAddrStr, controllerStr, portNo);
            }
            catch(Exception) { }
        }

        protected void parseURLArgs(string urlParams)
        {
            string iPAddrStr = "";
            string controllerStr = "";
            int portNo = -1;

            int i = 0;

            // E.g. a//dev1:3%20x splits into a, an empty part and dev1:3%20x, and the third part
            // splits on %20 into dev1:3 and x, giving IP dev1 and port 3.
            string[] parts = Regex.Split(urlParams, "/");
            if (parts.Length > 2)
            {
                string[] args = Regex.Split(parts[2], "%20");
                try
                {
                    for (; i < args.Length; i++)
                    {
                        // A colon at index 0 is skipped, so the first argument with host text
                        // before its colon is used.
                        if (args[i].IndexOf(':') > 0)
                        {
                            string[] ipandport = Regex.Split(args[i], ":");
                            // A non-numeric port throws and leaves commandLineDevice unassigned.
                            portNo = int.Parse(ipandport[1]);
                            iPAddrStr = ipandport[0];
                            break;
                        }
                    }
                    // Without any host:port argument the device still gets an empty IP and port
                    // -1, and commandLineStart then opens nothing.
                    commandLineDevice = new CommandLineDevice(iPAddrStr, controllerStr, portNo);
                }
                catch (Exception) { }
            }
        }


        /// <summary>
        /// Flags the exit, stops the access check thread and exits the application.
        /// </summary>
        public void Stop()
        {
            Trace.TraceInformation("InternalController.Stop, Exit ordered");

            exitRequested = true;

            // Also cancels the access control token source; the scan thread ends after its current
            // step.
            ExternalAccessControl.Terminate = true;
            Application.Exit();
        }
    }
}
