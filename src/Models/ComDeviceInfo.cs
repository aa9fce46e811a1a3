namespace RENSAVIA.UsbDevice.Models
{
    /// <summary>
    /// COM port device identification properties.
    /// </summary>
    internal class ComDeviceInfo
    {
        // Port name.
        public string Name { get; internal set; }

        // Description of the device filled by the driver.
        public string Description { get; internal set; }

        // Name of the device reported by the USB bus.
        public string BusReportedDeviceDescription { get; internal set; }

        // Friendly name of the device.
        public string FriendlyName { get; internal set; }

        // Instance ID.
        public string InstanceId { get; internal set; }
    }
}
