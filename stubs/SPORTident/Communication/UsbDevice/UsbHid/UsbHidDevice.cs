// Stand-in for SPORTident's HID driver (SPORTident.Communication.UsbDevice.UsbHid.UsbHidDevice), which no package
// registry serves and which needs a real HID reader. Its devices are the "HID\" lines of the device list file
// (sa-standin-devices in the temp folder, a line a device: InstanceId|PortName|DeviceDescription|BusReportedDescription),
// and its bytes go over the serial line that the line names, where the stand-in reader (stubs/SaReaderStandIn) answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace SPORTident.Communication.UsbDevice.UsbHid
{
    public class UsbHidDevice
    {
        private const string HID_PREFIX = "HID\\";

        private static readonly string DeviceListPath = Path.Combine(Path.GetTempPath(), "sa-standin-devices");

        private SerialPort _serialPort;

        public event EventHandler<UsbHidData> DataReceived;

        // No unplugging can be seen here, so it is never raised.
        public event EventHandler Disconnected
        {
            add { }
            remove { }
        }

        public string DeviceName { get; set; }

        public Encoding Encoding { get; set; }

        public int ReceivedBytesThreshold { get; set; }

        public int WriteBufferSize { get; set; }

        public int ReadBufferSize { get; set; }

        public uint WriteTimeout { get; set; }

        public int BaudRate { get; set; }

        public UsbHidParity Parity { get; set; }

        public int DataBits { get; set; }

        public UsbHidStopBits StopBits { get; set; }

        public UsbHidHandshake Handshake { get; set; }

        public bool IsOpen => _serialPort != null && _serialPort.IsOpen;

        public uint BytesToRead => (uint)_serialPort.BytesToRead;

        public static List<DeviceInfo> GetDevices()
        {
            return ReadHidLines()
                .Select(fields => new DeviceInfo(DeviceType.UsbHid)
                {
                    DeviceSerial = GetSerial(fields[0]),
                    DeviceInstancePath = new DeviceInstancePath { InstancePath = fields[0] }
                })
                .ToList();
        }

        public void Open()
        {
            string[] device = ReadHidLines().FirstOrDefault(fields => "HID#" + GetSerial(fields[0]) == DeviceName);
            if (device == null)
            {
                throw new IOException($"The HID device {DeviceName} is not connected.");
            }

            _serialPort = new SerialPort(device[1])
            {
                Encoding = Encoding,
                ReceivedBytesThreshold = ReceivedBytesThreshold,
                WriteBufferSize = WriteBufferSize,
                ReadBufferSize = ReadBufferSize,
                BaudRate = BaudRate,
                Parity = (Parity)Parity,
                DataBits = DataBits,
                StopBits = (StopBits)StopBits,
                Handshake = (Handshake)Handshake
            };
            _serialPort.DataReceived += (sender, e) => DataReceived?.Invoke(this, new UsbHidData());
            _serialPort.Open();
        }

        public void Close()
        {
            _serialPort?.Close();
        }

        public void Write(byte[] buffer, uint offset, uint count)
        {
            _serialPort.Write(buffer, (int)offset, (int)count);
        }

        public uint Read(ref byte[] buffer, uint count)
        {
            return (uint)_serialPort.Read(buffer, 0, (int)count);
        }

        private static string GetSerial(string instanceId)
        {
            return instanceId.Substring(instanceId.LastIndexOf('\\') + 1);
        }

        private static IEnumerable<string[]> ReadHidLines()
        {
            if (!File.Exists(DeviceListPath))
            {
                return Enumerable.Empty<string[]>();
            }

            return File.ReadAllLines(DeviceListPath)
                .Where(line => line.StartsWith(HID_PREFIX, StringComparison.Ordinal))
                .Select(line => line.Split('|'))
                .ToList();
        }
    }
}
