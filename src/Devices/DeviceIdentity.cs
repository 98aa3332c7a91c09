/*
 * Holds what a module reports about itself, and turns the KEY: value lines of its "ident?" reply
 * into that record. FromIdentReply is the only parser. AttachedDevice.Identify calls it and keeps
 * both the identity and the list of entries that could not be read.
 */
using System;
using System.Collections.Generic;

namespace Renmeza.Torridon.Devices
{
    public enum DeviceModes
    {
        Run,
        BootLoad
    }

    /// <summary>
    /// One FPGA number and version, taken from an FPGA line of the reply. A module can report
    /// several of them.
    /// </summary>
    public class FpgaInfo
    {
        public string FpgaNumber { get; set; }

        public Version FpgaVersion { get; set; }
    }

    /// <summary>
    /// What a module says about itself in its "ident?" reply
    /// </summary>
    public class DeviceIdentity
    {
        public DeviceIdentity()
        {
            FpgaNumbers = new List<FpgaInfo>();
        }

        /// <summary>
        /// The serial is what identifies a module. Device equality, merging of repeated finds and
        /// lookup by identity all match on it.
        /// </summary>
        public string PrimarySerialNumber { get; set; }

        public string Name { get; set; }

        public string PartNumber { get; set; }

        public string ProductNumber { get; set; }

        public string FirmwareNumber { get; set; }

        public Version FirmwareVer { get; set; }

        public List<FpgaInfo> FpgaNumbers { get; set; }

        public string Alias { get; set; }

        public string NetBios { get; set; }

        public bool PartOfMultiDeviceEnclosure { get; set; }

        /// <summary>
        /// Taken from the ENCLOSURE line. The locator finds or creates the shared enclosure device
        /// by this serial.
        /// </summary>
        internal string EnclosureSerialNumber { get; set; }

        public string EnclosurePosition { get; set; }

        internal DeviceModes Mode { get; set; }

        internal bool IsController { get; set; }

        /// <summary>
        /// Set only when a reply containing a serial number was parsed.
        /// </summary>
        public bool HasBeenIdentified { get; set; }

        /// <summary>
        /// Reads an "ident?" reply; null when it names no serial number. Entries that cannot be
        /// read are added to Errors
        /// </summary>
        internal static DeviceIdentity FromIdentReply(List<string> Lines, List<string> Errors)
        {
            DeviceIdentity Identity = new DeviceIdentity();

            // A null line list is read as empty, which then returns null because there is no
            // serial.
            foreach (string Line in Lines ?? new List<string>())
            {
                int Colon = Line.IndexOf(':');
                // Lines without a colon, or that start with one (an empty key), are skipped. The
                // value is everything after the first colon, so a value may itself contain colons.
                if (Colon < 1)
                {
                    continue;
                }
                string Value = Line.Substring(Colon + 1).Trim();
                string[] Words = Value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Version Ver;

                // Keys match ignoring case and surrounding spaces, and unknown keys are ignored. A
                // repeated key overwrites the earlier value, except FPGA, which appends.
                switch (Line.Substring(0, Colon).Trim().ToUpperInvariant())
                {
                    case "SERIAL": Identity.PrimarySerialNumber = Value; break;
                    case "NAME": Identity.Name = Value; break;
                    case "PART": Identity.PartNumber = Value; break;
                    case "PRODUCT": Identity.ProductNumber = Value; break;
                    case "ALIAS": Identity.Alias = Value; break;
                    case "NETBIOS": Identity.NetBios = Value; break;
                    // Any mode other than BOOT, in any case, is read as Run.
                    case "MODE": Identity.Mode = Value.ToUpperInvariant() == "BOOT" ? DeviceModes.BootLoad : DeviceModes.Run; break;
                    case "CONTROLLER": Identity.IsController = Value.ToUpperInvariant() == "YES"; break;
                    case "FW":
                        // The value must be exactly two words, a number and a version. Example:
                        // "AB12-FW v1.4.2" gives the number "AB12-FW" and version 1.4.2, because a
                        // leading v or V is dropped. Anything else is recorded as an error.
                        if (Words.Length == 2 && Version.TryParse(Words[1].TrimStart('v', 'V'), out Ver))
                        {
                            Identity.FirmwareNumber = Words[0];
                            Identity.FirmwareVer = Ver;
                        }
                        else
                        {
                            Errors.Add("Unreadable firmware entry: " + Value);
                        }
                        break;
                    case "FPGA":
                        if (Words.Length == 2 && Version.TryParse(Words[1].TrimStart('v', 'V'), out Ver))
                        {
                            Identity.FpgaNumbers.Add(new FpgaInfo() { FpgaNumber = Words[0], FpgaVersion = Ver });
                        }
                        else
                        {
                            Errors.Add("Unreadable FPGA entry: " + Value);
                        }
                        break;
                    case "ENCLOSURE":
                        // The value must be two words: the enclosure's serial, then this module's
                        // position in it. Any other word count is recorded as an error and leaves
                        // the module outside any enclosure.
                        if (Words.Length == 2)
                        {
                            Identity.PartOfMultiDeviceEnclosure = true;
                            Identity.EnclosureSerialNumber = Words[0];
                            Identity.EnclosurePosition = Words[1];
                        }
                        else
                        {
                            Errors.Add("Unreadable enclosure entry: " + Value);
                        }
                        break;
                }
            }

            // Without a serial, the whole reply is rejected, even if other fields were read and
            // errors were recorded.
            if (string.IsNullOrEmpty(Identity.PrimarySerialNumber))
            {
                return null;
            }
            Identity.HasBeenIdentified = true;
            return Identity;
        }
    }
}
