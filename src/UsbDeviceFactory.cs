using SPORTident.Communication.UsbDevice;

namespace RENSAVIA.UsbDevice
{
    internal static class UsbDeviceFactory
    {
        /// <summary>
        /// The transport for the device: HID for SA2 readers, COM for SA3 readers; null when there is no device.
        /// </summary>
        public static UsbDevice Create(DeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                return null;
            }

            // Any DeviceType other than Com gets the HID transport.
            return deviceInfo.DeviceType == DeviceType.Com ? (UsbDevice)new ComUsbDevice(deviceInfo) : new HidUsbDevice(deviceInfo);
        }
    }
}
