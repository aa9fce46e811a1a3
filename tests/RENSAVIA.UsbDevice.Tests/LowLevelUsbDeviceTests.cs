/*
 * Checks the low-level device layer: a null device info is refused with a fixed message, the frame
 * parser keeps a partial frame between calls, and sending before Open on a port path that doesn't
 * exist throws LowLevelUsbDeviceException.
 */
using System.Linq;
using RENSAVIA.UsbDevice;
using RENSAVIA.UsbDevice.Exceptions;
using SPORTident;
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
        public void BufferReaderKeepsAFrameSplitAcrossTwoCalls()
        {
            // Eight bytes without a leading FF: STX, B2, length 2, B9, 01, two CRC bytes and ETX.
            byte[] frame = new Instruction(0xB2, new byte[] { 0xB9, 0x01 }).GetCompleteInstruction(false);

            // The first call gets only STX B2 02 B9, so nothing comes back; those bytes must be
            // kept so that the second call, with the remaining four, yields exactly one
            // instruction.
            Assert.Empty(BufferReader.ReadBufferBytewise(1, frame.Take(4).ToArray()));
            var instruction = Assert.Single(BufferReader.ReadBufferBytewise(1, frame.Skip(4).ToArray()));
            Assert.Equal(0xB2, instruction.CommandByte);
            Assert.Equal(new byte[] { 0xB9, 0x01 }, instruction.Data);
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
