using RENSAVIA.UsbDevice;
using RENSAVIA.UsbDevice.Exceptions;
using SPORTident.Communication.UsbDevice;
using Xunit;

namespace RENSAVIA.UsbDevice.Tests
{
    public class LowLevelUsbDeviceTests
    {
        [Fact]
        public void NoDeviceIsRefused()
        {
            var exception = Assert.Throws<LowLevelUsbDeviceException>(() => new SaUsbDevice(null));

            Assert.Equal("Couldn't detect any USB device.", exception.Message);
        }

        [Fact]
        public void SendingOnAClosedPortIsRefused()
        {
            using (var device = new SaUsbDevice(new DeviceInfo(DeviceType.Com) { DeviceName = "/dev/sa-reader-not-there" }))
            {
                Assert.Throws<LowLevelUsbDeviceException>(() => device.SendInstruction(0xB1, new byte[] { 0, 0, 64 }));
            }
        }
    }
}
