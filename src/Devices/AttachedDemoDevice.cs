/*
 * Reads a plain-text list of demo module types from a file beside the assembly and imitates each
 * type's terminal replies, so that no hardware is needed. LoadDemoDevices builds one object for
 * each valid line. RunCommand answers "hello?" and "ident?" with lines in the same KEY: value form
 * that DeviceIdentity.FromIdentReply reads, so a demo module's reply can be read the same way as a
 * real one.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Renmeza.Torridon.Devices
{
    /// <summary>
    /// A module type to try without hardware, listed in DemoDevices.txt beside this assembly
    /// (one module a line: name; part number; product number; revisions separated by commas)
    /// </summary>
    public class AttachedDemoDevice
    {
        public string Name { get; private set; }

        public string PartNumber { get; private set; }

        public string ProductNumber { get; private set; }

        public List<string> Revisions { get; private set; }

        public static List<AttachedDemoDevice> LoadDemoDevices()
        {
            List<AttachedDemoDevice> Devices = new List<AttachedDemoDevice>();
            // The file is found through the assembly's CodeBase URI turned into a local path, so
            // it is looked for beside the DLL rather than in the working directory. If the file is
            // missing, ReadAllLines throws, and this method does not catch it.
            string DataFile = Path.Combine(Path.GetDirectoryName(new Uri(typeof(AttachedDemoDevice).Assembly.CodeBase).LocalPath), "DemoDevices.txt");

            foreach (string Line in File.ReadAllLines(DataFile))
            {
                string[] Fields = Line.Split(';');
                // A comment line starts with "#" after any leading spaces. Any line that does not
                // split into exactly four fields is skipped without a message, for example a blank
                // line (one field) or a name that contains ";".
                if (Line.TrimStart().StartsWith("#") || Fields.Length != 4)
                {
                    continue;
                }
                AttachedDemoDevice Device = new AttachedDemoDevice();
                Device.Name = Fields[0].Trim();
                Device.PartNumber = Fields[1].Trim();
                Device.ProductNumber = Fields[2].Trim();
                Device.Revisions = new List<string>();
                // Example: " A1, ,B2" gives the revisions "A1" and "B2". Empty entries are
                // dropped, so an empty fourth field gives an empty list.
                foreach (string Revision in Fields[3].Split(','))
                {
                    if (Revision.Trim().Length > 0)
                    {
                        Device.Revisions.Add(Revision.Trim());
                    }
                }
                Devices.Add(Device);
            }
            return Devices;
        }

        /// <summary>
        /// The reply lines the module would give to Command at firmware Revision
        /// </summary>
        public List<string> RunCommand(string Command, string Revision)
        {
            // Matching ignores case and surrounding spaces. A null command is read as empty, so it
            // gets the error reply.
            switch ((Command ?? "").Trim().ToLowerInvariant())
            {
                case "hello?":
                    return new List<string>() { "Hello from " + Name };
                case "ident?":
                    // The serial is built from the product number, so demo types with the same
                    // product number report the same serial and compare equal as devices.
                    return new List<string>()
                    {
                        "SERIAL: DEMO-" + ProductNumber,
                        "NAME: " + Name,
                        "PART: " + PartNumber,
                        "PRODUCT: " + ProductNumber,
                        "FW: " + ProductNumber + "-FW " + Revision,
                        "ALIAS: NOT SET",
                        "MODE: RUN"
                    };
                default:
                    return new List<string>() { "ERROR: DEMO DEVICE" };
            }
        }
    }
}
