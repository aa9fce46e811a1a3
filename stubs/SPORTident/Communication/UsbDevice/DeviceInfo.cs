// Stand-in for SPORTident's SDK (SPORTident.Communication.UsbDevice), which no package registry serves.
// Only the members that RENSAVIA.UsbDevice calls: how a connected device is described.
using System.Globalization;
using System.Text.RegularExpressions;

namespace SPORTident.Communication.UsbDevice
{
    public enum DeviceType
    {
        UsbHid,
        Com
    }

    public class DeviceInfo
    {
        public DeviceType DeviceType { get; }

        public string DeviceName { get; set; }

        public string DeviceSerial { get; set; }

        public DeviceInstancePath DeviceInstancePath { get; set; }

        public DeviceInfo(DeviceType deviceType)
        {
            DeviceType = deviceType;
        }
    }

    public class DeviceInstancePath
    {
        private static readonly Regex PidPattern = new Regex("PID_([0-9a-fA-F]{4})");

        public string InstancePath { get; set; }

        /// <summary>
        /// The USB product id from the PID_xxxx part of the instance path, 0 when it has none.
        /// </summary>
        public ushort Pid
        {
            get
            {
                Match match = PidPattern.Match(InstancePath ?? string.Empty);
                return match.Success ? ushort.Parse(match.Groups[1].Value, NumberStyles.HexNumber) : (ushort)0;
            }
        }
    }
}
