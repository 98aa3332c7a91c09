using System;
using System.ComponentModel;
using System.Reflection;

namespace Renmeza.Torridon.Devices
{
    /// <summary>
    /// One way to reach a module: a serial or USB port, a LAN address, or a port of an array controller
    /// </summary>
    public class EnumeratedDeviceTarget
    {
        public enum CommsType
        {
            [Description("USB")]
            Usb,
            [Description("Serial")]
            Serial,
            [Description("Telnet")]
            Telnet,
            [Description("REST")]
            Rest,
            [Description("TCP")]
            Tcp,
            [Description("Array Controller")]
            ArrayController
        }

        public EnumeratedDeviceTarget(CommsType DeviceComms, string Address, string SerialPort, int Port)
        {
            this.DeviceComms = DeviceComms;
            this.Address = Address;
            this.SerialPort = SerialPort;
            this.Port = Port;
        }

        public CommsType DeviceComms { get; set; }

        /// <summary>
        /// The LAN host, or "&lt;port&gt;.&lt;slot&gt;" on an array controller
        /// </summary>
        public string Address { get; set; }

        public string SerialPort { get; set; }

        /// <summary>
        /// The TCP port of a LAN target
        /// </summary>
        public int Port { get; set; }

        public override string ToString()
        {
            return DeviceComms.GetDescriptionFromEnum() + " " + (SerialPort ?? (Address + (Port > 0 ? ":" + Port : "")));
        }
    }

    public static class EnumHandler
    {
        public static string GetDescriptionFromEnum(this Enum value)
        {
            FieldInfo Field = value.GetType().GetField(value.ToString());
            DescriptionAttribute Attribute = Field == null ? null : (DescriptionAttribute)System.Attribute.GetCustomAttribute(Field, typeof(DescriptionAttribute));

            return Attribute == null ? value.ToString() : Attribute.Description;
        }

        public static T GetEnumFormDescription<T>(string description)
        {
            foreach (T Value in Enum.GetValues(typeof(T)))
            {
                if (((Enum)(object)Value).GetDescriptionFromEnum() == description)
                {
                    return Value;
                }
            }

            return (T)Enum.Parse(typeof(T), description, true);
        }
    }
}
