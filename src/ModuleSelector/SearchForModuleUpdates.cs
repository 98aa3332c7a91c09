/*
 * Checks attached devices for firmware and CPLD updates by fetching one web page per product
 * number on background threads, then reports per-device results to the selection screen. Static
 * state is shared by all instances: the identities awaiting each product number, the screen from
 * the first instance, and the product numbers with a fetch running. SearchForUpdate registers
 * devices, reuses or skips products already scanned today, and starts StartUpdateScan threads.
 * Those threads store parsed results in ModuleUpdatesHandler.DeviceUpdates and queue the product
 * number. A 100 ms timer drains the queue, classifies each waiting device, and sends the gathered
 * messages once none are pending.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.Concurrent;
using Renmeza.Torridon.Devices;
using System.Net;
using System.IO;
using System.Threading;

namespace Renmeza.Torridon.ModuleSelector
{
    public class SearchForModuleUpdates : IDisposable
    {
        /// <summary>
        /// Maps a product number to the device identities awaiting its result. It is static so that
        /// searches from several instances merge their devices under one key.
        /// </summary>
        private static ConcurrentDictionary<string, List<DeviceIdentity>> mDevicesBeingLookedfor;

        /// <summary>
        /// Only the first Selector passed to any instance is kept; later ones are ignored.
        /// </summary>
        private static ModuleSelectorScreen mSelectionScreen;

        /// <summary>
        /// Product numbers whose fetch is running. It is guarded by mScansInProgressLock inside
        /// StartUpdateScan.
        /// </summary>
        private static List<string> mScansInProgress = null;
        private static Object mScansInProgressLock = null;

        private ModuleUpdatesHandler mDeviceUpdateChecker;
        private Dictionary<string, string> mUpdateMessages;
        private Dictionary<string, string> mErrorMessages;
        /// <summary>
        /// Filled by the fetch threads and drained by the timer, so it crosses threads.
        /// </summary>
        private ConcurrentQueue<string> mCompletedScans;
        private List<string> mNoInfoMessages;
        /// <summary>
        /// Serial numbers still owed a result. The full results go to the screen whenever this list
        /// empties.
        /// </summary>
        private List<string> mWaitingForDevicesCheckResult;


        private System.Timers.Timer mDeviceUpdateScanTimer;
        /// <summary>
        /// True when the user asked for the scan and expects feedback. In that case the Never
        /// setting is ignored and no-update outcomes are tallied.
        /// </summary>
        private bool mWaitingForResults;
        /// <summary>
        /// Number of devices checked with no update found, sent along with the results.
        /// </summary>
        private int mUpToDateDevices;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on pool threads, and ticks can overlap, so this lock
        /// keeps two ticks from draining the queue at once.
        /// </summary>
        private object mProcessingDeviceLock;

        public SearchForModuleUpdates(ModuleSelectorScreen Selector, bool Waiting)
        {
            if (mDevicesBeingLookedfor == null)
            {
                mDevicesBeingLookedfor = new ConcurrentDictionary<string, List<DeviceIdentity>>();
            }
            if (mSelectionScreen == null)
            {
                mSelectionScreen = Selector;
            }
            if (mScansInProgress == null)
            {
                mScansInProgress = new List<string>();
            }
            if (mScansInProgressLock == null)
            {
                mScansInProgressLock = new object();
            }

            mDeviceUpdateChecker = new ModuleUpdatesHandler();
            mUpdateMessages = new Dictionary<string, string>();
            mErrorMessages = new Dictionary<string, string>();
            mCompletedScans = new ConcurrentQueue<string>();
            mNoInfoMessages = new List<string>();
            mWaitingForDevicesCheckResult = new List<string>();
            mWaitingForResults = Waiting;
            mUpToDateDevices = 0;

            mProcessingDeviceLock = new object();

            mDeviceUpdateScanTimer = new System.Timers.Timer();
            mDeviceUpdateScanTimer.Elapsed += new System.Timers.ElapsedEventHandler(DeviceUpdateScanTimer_Tick);
            // The timer is not enabled here; SearchForUpdate enables it.
            mDeviceUpdateScanTimer.Interval = 100;
        }

        public void SearchForUpdate(List<AttachedDevice> Devices)
        {
            int NoInfoDeviceCount = 0;

            // Scans are skipped when the setting is Never, unless the user asked for one.
            if (SettingsScreen.ScanForDeviceUpdates == UpdateCheckerFrequency.Never && mWaitingForResults == false)
            {
                return;
            }
            
            mDeviceUpdateScanTimer.Enabled = true;
            // The first pass registers every device before any fetch starts, so the timer finds
            // all identities for a product number. AddOrUpdate starts a list for an unseen product
            // number or appends to the existing one; for example, two devices sharing a product
            // number end up in one list of two.
            foreach(AttachedDevice Device in Devices)
            {
                mWaitingForDevicesCheckResult.Add(Device.IdentityInfo.PrimarySerialNumber);
                List<DeviceIdentity> ids = new List<DeviceIdentity>();
                ids.Add(Device.IdentityInfo);
                mDevicesBeingLookedfor.AddOrUpdate(Device.IdentityInfo.ProductNumber,
                                                    ids,
                                                    delegate(String Number, List<DeviceIdentity> Identities)
                                                    {
                                                        Identities.Add(Device.IdentityInfo);
                                                        return Identities;
                                                    });
            }

            foreach (AttachedDevice Device in Devices)
            {
                ModuleUpdateInfo update = ModuleUpdatesHandler.UpdateForDevice(Device.IdentityInfo);
                // A cached result from a scan made today is reused by queueing the product number
                // at once, with no fetch.
                if(update != null && SettingsScreen.GetLastScanForProduct(Device.IdentityInfo.ProductNumber) >= DateTime.Today)
                {
                    mCompletedScans.Enqueue(Device.IdentityInfo.ProductNumber);
                    continue;
                }
                else if(mWaitingForResults == false && SettingsScreen.ScanForDeviceUpdates == UpdateCheckerFrequency.Daily && SettingsScreen.GetLastScanForProduct(Device.IdentityInfo.ProductNumber) >= DateTime.Today)
                {
                    mWaitingForDevicesCheckResult.Remove(Device.IdentityInfo.PrimarySerialNumber);
                    List<DeviceIdentity> identities;
                    mDevicesBeingLookedfor.TryRemove(Device.IdentityInfo.ProductNumber, out identities);
                    identities.Remove(Device.IdentityInfo);
                    if(identities.Count > 0)
                    {
                        mDevicesBeingLookedfor.TryAdd(Device.IdentityInfo.ProductNumber, identities);
                    }
                    // Counts dropped devices; if every device is dropped, the screen is told the
                    // scan failed.
                    NoInfoDeviceCount++;
                    continue;
                }
                else
                {
                    // The scan date is stamped before the fetch, so a later call today takes one
                    // of the branches above.
                    SettingsScreen.SetLastScanForProduct(Device.IdentityInfo.ProductNumber);
                }

                if(mScansInProgress.Contains(Device.IdentityInfo.ProductNumber))
                { 
                    bool Continue = false;
                    new Thread((Object p) => 
                    { 
                        while (mScansInProgress.Contains(Device.IdentityInfo.ProductNumber))
                        {
                            Thread.Sleep(10);
                        }
                        update = ModuleUpdatesHandler.UpdateForDevice(Device.IdentityInfo);
                        if(update != null)
                        {
                            mCompletedScans.Enqueue(Device.IdentityInfo.ProductNumber);
                            Continue = true;
                        }
                    });
                    if(Continue)
                    {
                        continue;
                    }
                }

                // Each device gets its own low-priority background fetch thread, passed the
                // product number. Two devices with the same product number therefore start two
                // fetches.
                Thread thread = new Thread(StartUpdateScan);
                thread.IsBackground = true;
                thread.Priority = ThreadPriority.Lowest;
                Thread.CurrentThread.Priority = ThreadPriority.Highest;
                thread.Name = "UpdateTestMonkey";
                thread.Start(Device.IdentityInfo.ProductNumber);
            }

            // If every device was dropped by the daily rule, for example 3 of 3, no scan runs and
            // the failure is reported at once.
            if(NoInfoDeviceCount == Devices.Count)
            {
                mSelectionScreen.DeviceUpdateScanFailed("No devices were valid for update scan", mWaitingForResults, this);
            }
        }

        /// <summary>
        /// Fetch thread. It marks the product number as in progress, downloads the product search
        /// page while bypassing caches, and stores parsed update info, or an error entry, keyed by
        /// part number under the product number.
        /// </summary>
        private void StartUpdateScan(object Parameters)
        {
            string updateURL = "http://renmeza.example/product-check/firmware-search?field_part_number_value=";
            String ppn = (string)Parameters;
            lock(mScansInProgressLock)
            {
                if(mScansInProgress.Contains(ppn) == false)
                {
                    mScansInProgress.Add(ppn);
                }
            }
            // Ensures a per-product dictionary exists. TryAdd tolerates another thread having
            // added it first.
            if(ModuleUpdatesHandler.DeviceUpdates.ContainsKey(ppn) == false)
            {
                ModuleUpdatesHandler.DeviceUpdates.TryAdd(ppn, new Dictionary<String, ModuleUpdateInfo>());
            }
            Dictionary<string, ModuleUpdateInfo> updateInfo = ModuleUpdatesHandler.DeviceUpdates[ppn];
            try
            {
                HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(updateURL + ppn);
                // BypassCache makes every scan hit the server rather than any local or proxy
                // cache.
                System.Net.Cache.HttpRequestCachePolicy noCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.BypassCache);
                httpRequest.CachePolicy = noCachePolicy;

                if (httpRequest.Headers == null)
                    httpRequest.Headers = new WebHeaderCollection();

                // A date no page predates, so the server never answers "not modified" without the page.
                httpRequest.IfModifiedSince = DateTime.MinValue;
                httpRequest.Method = "GET";
                WebResponse response = httpRequest.GetResponse();
                string responseStr = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                response.Close();
                // The update text runs from the first "VER:", matched case-insensitively, up to
                // the next "</SECTION>". A page with "VER:" but no closing tag makes Substring
                // throw, and the catch turns that into an error entry.
                int versionTag = responseStr.ToUpper().IndexOf("VER:");

                if (versionTag != -1) //Update information found
                {
                    responseStr = responseStr.Substring(versionTag);
                    versionTag = responseStr.ToUpper().IndexOf("</SECTION>");
                    responseStr = responseStr.Substring(0, versionTag);
                    responseStr = responseStr.Trim('\n');
                    updateInfo = ModuleUpdatesHandler.CreateAndAddUpdate(responseStr, updateInfo);
                }
                else //no update information found
                {
                    // A page without version data gives every awaited part number one shared "Not
                    // Found" entry, unless it already has an entry. UpdateNotFound later lists
                    // these devices as having no information.
                    ModuleUpdateInfo Update = new ModuleUpdateInfo();
                    Update.Error = "Not Found: No update information found";
                    foreach(DeviceIdentity ids in mDevicesBeingLookedfor[ppn])
                    {
                        if(updateInfo.ContainsKey(ids.PartNumber) == false)
                        {
                            updateInfo.Add(ids.PartNumber, Update);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, from the network or from parsing, stores an entry starting with
                // "Error: ". The text after the first colon becomes the per-device message.
                ModuleUpdateInfo Update = new ModuleUpdateInfo();
                Update.Error = "Error: " + e.Message;
                // The inner try absorbs a missing key, which happens if the product number's list
                // has already been removed.
                try
                {
                    foreach (DeviceIdentity ids in mDevicesBeingLookedfor[ppn])
                    {
                        if (updateInfo.ContainsKey(ids.PartNumber) == false)
                        {
                            updateInfo.Add(ids.PartNumber, Update);
                        }
                    }
                }
                catch{}
            }
            // Clears the in-progress mark under the same lock used to set it.
            lock (mScansInProgressLock)
            {
                if (mScansInProgress.Contains(ppn) == true)
                {
                    mScansInProgress.Remove(ppn);
                }
            }
            // Stores the result first, then queues the product number so the timer picks it up.
            ModuleUpdatesHandler.DeviceUpdates[ppn] = updateInfo;
            mCompletedScans.Enqueue(ppn);
        }

        /// <summary>
        /// Dispose nulls the fields this method reads, so the null checks and the
        /// NullReferenceException catch let a tick that overlaps disposal end quietly.
        /// </summary>
        private void DeviceUpdateScanTimer_Tick(object sender, EventArgs e)
        {
            if(mCompletedScans == null)
            {
                return;
            }
            lock(mProcessingDeviceLock)
            {
                try
                {
                    String ppn;
                    // Keeps draining while the timer is enabled, so disabling it in Dispose stops
                    // the loop between product numbers.
                    while(mDeviceUpdateScanTimer != null && mDeviceUpdateScanTimer.Enabled && mCompletedScans.TryDequeue(out ppn) == true)
                    {
                        Dictionary<string, ModuleUpdateInfo> updateInfo = ModuleUpdatesHandler.DeviceUpdates[ppn];
                        // A product number that is no longer awaited ends the whole tick. Anything
                        // left in the queue waits for the next tick.
                        if(mDevicesBeingLookedfor.ContainsKey(ppn) == false)
                        { 
                            return; 
                        }
                        // Copied to an array because SearchForUpdate's AddOrUpdate delegate can
                        // append to the live list during this loop.
                        DeviceIdentity[] DevicesBeingLookedfor = mDevicesBeingLookedfor[ppn].ToArray();

                        bool Remove = true;
                        foreach(DeviceIdentity dev in DevicesBeingLookedfor)
                        {
                            // The default when the page had nothing for this part number. Its "No
                            // Update Found" contains neither "Error" nor "Not Found", so
                            // UpdateNotFound counts the device as up to date.
                            ModuleUpdateInfo Update = new ModuleUpdateInfo();
                            Update.Error = "No Update Found";
                            if (updateInfo.ContainsKey(dev.PartNumber))
                            {
                                Update = updateInfo[dev.PartNumber];
                            }
                            if(Update.Error != null)
                            {
                                UpdateNotFound(dev.PrimarySerialNumber, Update);
                            }
                            else if (ModuleUpdatesHandler.IsFirmwareUpdate(Update, dev.FirmwareNumber, dev.FirmwareVer) || ModuleUpdatesHandler.IsFpgaUpdate(Update, dev.FpgaNumbers))
                            {
                                // An entry without an error is an update if either the firmware or
                                // the FPGA data is newer for this device. Both flags are passed so
                                // the message can name both.
                                UpdateWasFound(dev.PrimarySerialNumber, Update, ModuleUpdatesHandler.IsFirmwareUpdate(Update, dev.FirmwareNumber, dev.FirmwareVer), ModuleUpdatesHandler.IsFpgaUpdate(Update, dev.FpgaNumbers));
                            }
                            else
                            {
                                UpdateNotFound(dev.PrimarySerialNumber, Update);
                            }
                        }
                        if(Remove)
                        {
                            List<DeviceIdentity> identities;
                            // The product number's list is removed after all its devices are
                            // handled, so a later queue entry for it ends the tick at the check
                            // above.
                            mDevicesBeingLookedfor.TryRemove(ppn, out identities);
                        }
                    }
                }
                catch(NullReferenceException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Takes the device off the pending list, records a message under its serial number, and
        /// tells the screen about that device. When it was the last pending device, the full
        /// results are sent. Dictionary.Add means each serial can be recorded only once per
        /// instance.
        /// </summary>
        private void UpdateWasFound(String DeviceIdentityNumber, ModuleUpdateInfo Update, bool FwUpdate, bool FpgaUpdate)
        {
            if(mWaitingForDevicesCheckResult.Contains(DeviceIdentityNumber))
            {
                mWaitingForDevicesCheckResult.Remove(DeviceIdentityNumber);
            }
            if (FwUpdate && FpgaUpdate)
            {
                // For example, when both firmware and FPGA are newer, the message reads "FW
                // Update: " plus FwVer, then ", CPLD Update: " plus FpgaVer.
                mUpdateMessages.Add(DeviceIdentityNumber, "FW Update: " + Update.FwVer + ", CPLD Update: " + Update.FpgaVer);
            }
            else if(FwUpdate)
            {
                mUpdateMessages.Add(DeviceIdentityNumber, "FW Update: " + Update.FwVer);
            }
            else if (FpgaUpdate)
            {
                mUpdateMessages.Add(DeviceIdentityNumber, "CPLD Update: " + Update.FpgaVer);
            }
            mSelectionScreen.DeviceUpdateWasFound(DeviceIdentityNumber);

            if(mWaitingForDevicesCheckResult.Count == 0)
            {
                mSelectionScreen.DeviceUpdateResults(mUpdateMessages, mErrorMessages, mNoInfoMessages, mUpToDateDevices, mWaitingForResults, this);
            }
        }

        /// <summary>
        /// Outcomes are tallied only when the user is waiting. An error containing "Error" stores
        /// the text after the first colon, so "Error: timed out" gives " timed out". One containing
        /// "Not Found" goes to the no-info list, and anything else counts as up to date.
        /// </summary>
        private void UpdateNotFound(String DeviceIdentityNumber, ModuleUpdateInfo Update)
        {
            if(mWaitingForResults == true)
            {
                if(Update.Error != null)
                {
                    if(Update.Error.Contains("Error"))
                    {
                        mErrorMessages.Add(DeviceIdentityNumber, (Update.Error.Substring(Update.Error.IndexOf(':') + 1)));
                    }
                    else if(Update.Error.Contains("Not Found"))
                    {
                        mNoInfoMessages.Add(DeviceIdentityNumber);
                    }
                    else
                    {
                        mUpToDateDevices++;
                    }
                }
                else
                {
                    mUpToDateDevices++;
                }
            }
            //Remove from pending results, but don't count as okay
            mWaitingForDevicesCheckResult.Remove(DeviceIdentityNumber);
            // Results are sent whenever the pending list is empty after this removal, even if this
            // serial was not in the list.
            if(mWaitingForDevicesCheckResult.Count == 0)
            {
                mSelectionScreen.DeviceUpdateResults(mUpdateMessages, mErrorMessages, mNoInfoMessages, mUpToDateDevices, mWaitingForResults, this);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops and drops the timer and clears this instance's collections. Static state shared
        /// with other instances is left untouched.
        /// </summary>
        public void Dispose(Boolean Disposing)
        {
            if (Disposing)
            {
                mDeviceUpdateScanTimer.Enabled = false;
                mDeviceUpdateScanTimer.Dispose();
                mDeviceUpdateScanTimer = null;
                mDeviceUpdateChecker = null;
                mUpdateMessages = null;
                mErrorMessages = null;
                mCompletedScans = null;
                mNoInfoMessages = null;
                mWaitingForDevicesCheckResult = null;
                mProcessingDeviceLock = null;
            }
        }
    }
}
