using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Renmeza.Torridon.Devices;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// Holds the module updates found on the web site, by product number and then by part number.
    /// </summary>
    class ModuleUpdatesHandler
    {
        private static ConcurrentDictionary<string, Dictionary<string, ModuleUpdateInfo>> mDeviceUpdates = new ConcurrentDictionary<string, Dictionary<string, ModuleUpdateInfo>>();

        internal static ConcurrentDictionary<string, Dictionary<string, ModuleUpdateInfo>> DeviceUpdates
        {
            get { return mDeviceUpdates; }
        }

        /// <summary>
        /// Reads the update text of a product page. Each "VER: &lt;release&gt;" line starts an update, followed by
        /// "KEY: value" lines: PARTS (the part numbers it covers, comma separated), FW and FPGA ("&lt;number&gt; &lt;version&gt;",
        /// or just the version) and PACK (the link to the update pack). The update is added for each part number it covers.
        /// </summary>
        internal static Dictionary<string, ModuleUpdateInfo> CreateAndAddUpdate(string UpdateText, Dictionary<string, ModuleUpdateInfo> Updates)
        {
            ModuleUpdateInfo update = null;
            foreach (string line in UpdateText.Split('\n'))
            {
                int colon = line.IndexOf(':');
                string key = colon < 0 ? null : line.Substring(0, colon).Trim().ToUpper();
                if (key == null || (update == null && key != "VER"))
                {
                    continue;
                }
                string value = line.Substring(colon + 1).Trim();
                string[] numberAndVersion = value.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string number = numberAndVersion.Length > 1 ? numberAndVersion[0] : null;
                try
                {
                    switch (key)
                    {
                        case "VER":
                            update = new ModuleUpdateInfo();
                            break;
                        case "PARTS":
                            foreach (string part in value.Split(','))
                            {
                                Updates[part.Trim()] = update;
                            }
                            break;
                        case "FW":
                            update.FwNumber = number;
                            update.FwVer = new Version(numberAndVersion[numberAndVersion.Length - 1]);
                            break;
                        case "FPGA":
                            update.FpgaNumber = number;
                            update.FpgaVer = new Version(numberAndVersion[numberAndVersion.Length - 1]);
                            break;
                        case "PACK":
                            update.PackageLink = value;
                            break;
                    }
                }
                catch (Exception)
                {
                    update.Error = "Error: Invalid update information";
                }
            }
            return Updates;
        }

        /// <summary>
        /// The update found for the device's product and part number, or null when there is no usable update information.
        /// </summary>
        internal static ModuleUpdateInfo UpdateForDevice(DeviceIdentity Identity)
        {
            Dictionary<string, ModuleUpdateInfo> productUpdates;
            ModuleUpdateInfo update;
            if (mDeviceUpdates.TryGetValue(Identity.ProductNumber, out productUpdates) && productUpdates.TryGetValue(Identity.PartNumber, out update) && update.Error == null)
            {
                return update;
            }
            return null;
        }

        internal static bool IsFirmwareUpdate(ModuleUpdateInfo Update, string FirmwareNumber, Version FirmwareVer)
        {
            return Update.FwVer != null && IsSameNumber(Update.FwNumber, FirmwareNumber) && IsNewer(Update.FwVer, FirmwareVer);
        }

        internal static bool IsFpgaUpdate(ModuleUpdateInfo Update, List<FpgaInfo> FpgaNumbers)
        {
            if (Update.FpgaVer == null || FpgaNumbers == null)
            {
                return false;
            }
            foreach (FpgaInfo fpga in FpgaNumbers)
            {
                if (IsSameNumber(Update.FpgaNumber, fpga.FpgaNumber) && IsNewer(Update.FpgaVer, fpga.FpgaVersion))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsSameNumber(string UpdateNumber, string DeviceNumber)
        {
            return UpdateNumber == null || String.Equals(UpdateNumber, (DeviceNumber ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares as Version with missing parts taken as 0, so 2.5 and 2.5.0 are the same version. No device version counts as older.
        /// </summary>
        private static bool IsNewer(Version UpdateVer, Version DeviceVer)
        {
            return DeviceVer == null || Complete(UpdateVer) > Complete(DeviceVer);
        }

        private static Version Complete(Version Ver)
        {
            return new Version(Ver.Major, Ver.Minor, Math.Max(Ver.Build, 0), Math.Max(Ver.Revision, 0));
        }
    }
}
