/*
 * Adapts the library's HID device to the UsbDevice base type. The constructor configures the
 * underlying device, addressed by the device serial, and subscribes to its data and disconnect
 * events, which are forwarded unchanged through the base class's OnDataReceived and
 * OnDisconnected. Open, Close, Write and the properties pass straight through. Dispose detaches
 * both handlers before closing a device that is still open.
 */
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.UsbDevice.UsbHid;
using System;
using System.Text;

namespace RENSAVIA.UsbDevice
{
    internal sealed class HidUsbDevice : UsbDevice
    {
        private readonly DeviceInfo _deviceInfo;
        private readonly UsbHidDevice _usbHidDevice;

        public override DeviceInfo DeviceInfo => _deviceInfo;

        public override bool IsOpen => _usbHidDevice.IsOpen;

        public override int BytesToRead => (int)_usbHidDevice.BytesToRead;

        public HidUsbDevice(DeviceInfo deviceInfo)
        {
            _deviceInfo = deviceInfo;
            _usbHidDevice = new UsbHidDevice
            {
                DeviceName = "HID#" + _deviceInfo.DeviceSerial,
                Encoding = Encoding.Default,
                ReceivedBytesThreshold = 1,                   // only one char needed to call data received event
                WriteBufferSize = 4096,
                ReadBufferSize = 8192,
                WriteTimeout = uint.MaxValue,                  // writing is only time critical elsewise the coding has a fault
                BaudRate = 38400,
                Parity = UsbHidParity.None,
                DataBits = 8,
                StopBits = UsbHidStopBits.One,
                Handshake = UsbHidHandshake.None
            };
            _usbHidDevice.DataReceived += HandleUsbHidDeviceDataReceived;
            _usbHidDevice.Disconnected += HandleUsbHidDeviceDisconnected;
        }

        public override void Dispose()
        {
            // Detaching before Close means that events raised while closing or afterwards are not
            // forwarded.
            _usbHidDevice.DataReceived -= HandleUsbHidDeviceDataReceived;
            _usbHidDevice.Disconnected -= HandleUsbHidDeviceDisconnected;
            if (_usbHidDevice.IsOpen)
            {
                _usbHidDevice.Close();
            }
        }

        public override void Open() => _usbHidDevice.Open();

        public override void Close() => _usbHidDevice.Close();

        public override void Write(byte[] buffer, int offset, int count) => _usbHidDevice.Write(buffer, (uint)offset, (uint)count);

        /// <summary>
        /// Reads into a fresh array of count bytes, then copies only the bytes actually received
        /// into buffer at offset, leaving the rest of buffer as it was. The return value is that
        /// received count.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            byte[] received = new byte[count];
            int receivedCount = (int)_usbHidDevice.Read(ref received, (uint)count);
            Array.Copy(received, 0, buffer, offset, receivedCount);
            return receivedCount;
        }

        private void HandleUsbHidDeviceDataReceived(object sender, UsbHidData e)
        {
            OnDataReceived(e);
        }

        private void HandleUsbHidDeviceDisconnected(object sender, EventArgs e)
        {
            OnDisconnected(e);
        }
    }
}
