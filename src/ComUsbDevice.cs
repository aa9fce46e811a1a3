/*
 * Reaches a reader over a serial port named by the device info's DeviceName, handing open, close,
 * read, write and the byte count straight to SerialPort. Arriving data is announced through the
 * base class's DataReceived event with an empty UsbHidData, so listeners must use BytesToRead and
 * Read to fetch the bytes themselves.
 */
using System.IO.Ports;
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.UsbDevice.UsbHid;

namespace RENSAVIA.UsbDevice
{
    internal sealed class ComUsbDevice : UsbDevice
    {
        private readonly DeviceInfo _deviceInfo;
        private readonly SerialPort _serialPort;

        public override DeviceInfo DeviceInfo => _deviceInfo;

        public override bool IsOpen => _serialPort.IsOpen;

        public override int BytesToRead => _serialPort.BytesToRead;

        public ComUsbDevice(DeviceInfo deviceInfo)
        {
            _deviceInfo = deviceInfo;
            _serialPort = new SerialPort(_deviceInfo.DeviceName);
            // Subscribed before Open, so no arrival is missed; Dispose unsubscribes before it
            // disposes the port.
            _serialPort.DataReceived += HandleSerialPortDataReceived;
        }

        public override void Dispose()
        {
            _serialPort.DataReceived -= HandleSerialPortDataReceived;
            _serialPort.Dispose();
        }

        public override void Open() => _serialPort.Open();

        public override void Close() => _serialPort.Close();

        public override void Write(byte[] buffer, int offset, int count) => _serialPort.Write(buffer, offset, count);

        public override int Read(byte[] buffer, int offset, int count) => _serialPort.Read(buffer, offset, count);

        /// <summary>
        /// SerialPort raises this on a worker thread, so DataReceived handlers run there too.
        /// </summary>
        private void HandleSerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            OnDataReceived(new UsbHidData());
        }
    }
}
