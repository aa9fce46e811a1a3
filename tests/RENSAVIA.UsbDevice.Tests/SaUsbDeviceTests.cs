/*
 * Opens a SaUsbDevice on an SaReader found by its serial, then drives the reader side to check
 * what the device reports. The reader side writes raw bytes, presents cards, withholds answers and
 * collects downloaded firmware. Each test keeps its reader and device in the _reader and _device
 * fields, and Dispose releases them. A blocking device call is started on a background task and
 * given WAIT_STARTED_MS to begin before the reader acts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RENSAVIA.UsbDevice.Exceptions;
using RENSAVIA.UsbDevice.Models;
using SaReaderStandIn;
using SPORTident;
using SPORTident.Communication.UsbDevice;
using Xunit;

namespace RENSAVIA.UsbDevice.Tests
{
    // Each test starts from a stand-in reader that ConnectedSaDevices finds, as the firmware-update program does.
    public class SaUsbDeviceTests : IDisposable
    {
        /// <summary>
        /// Command code the reader sends with a card ID; CardOfAnotherSizeIsAnError sends it
        /// directly with a 5-byte body instead of 8.
        /// </summary>
        private const byte DRIVER_CARD_DETECTED = 0xA8;
        /// <summary>
        /// Index into _reader.Memory where SetCardFamily's byte is expected to land.
        /// </summary>
        private const int CARD_FAMILY_ADDRESS = 441;
        /// <summary>
        /// Gives a background device call time to start waiting, so the reader's later writes
        /// arrive while it is blocked.
        /// </summary>
        private const int WAIT_STARTED_MS = 300;

        /// <summary>
        /// The only ID in these tests that ends WaitUntilDriverCardIsDetected.
        /// </summary>
        private static readonly byte[] ValidCardId = { 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF0 };

        private SaReader _reader;
        private SaUsbDevice _device;

        /// <summary>
        /// The device is closed before the reader it talks to; the null checks cover tests that
        /// fail before opening.
        /// </summary>
        public void Dispose()
        {
            _device?.Dispose();
            _reader?.Dispose();
        }

        private DeviceInfo StartReader(bool hid)
        {
            // Eight hex characters of a fresh GUID make the serial unique per test, so Single
            // finds exactly this reader; Single throws if none or several match.
            string serial = Guid.NewGuid().ToString("N").Substring(0, 8);
            // "217" is the firmware version that GetFirmwareVersion is expected to return.
            _reader = new SaReader(serial, "217", hid);
            return ConnectedSaDevices.GetConnectedUsbDevices().Single(device => device.DeviceSerial == serial);
        }

        private SaUsbDevice OpenReader(bool hid = false)
        {
            // Stored before Open so Dispose still closes the device if Open throws.
            _device = new SaUsbDevice(StartReader(hid));
            _device.Open();
            return _device;
        }

        /// <summary>
        /// Returns the inner task without awaiting it, so callers can check it is still pending or
        /// await it with a timeout.
        /// </summary>
        private static async Task<Task> WaitForCard(SaUsbDevice device)
        {
            var waiting = Task.Run(() => device.WaitUntilDriverCardIsDetected(CardFamily.LfHts));
            await Task.Delay(WAIT_STARTED_MS);
            return waiting;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReadsTheFirmwareVersion(bool hid)
        {
            Assert.Equal("217", OpenReader(hid).GetFirmwareVersion());
        }

        [Fact]
        public async Task ReadsAReplySplitAcrossTwoReads()
        {
            var device = OpenReader();
            // Stops the reader's automatic reply so the test can write the reply itself.
            _reader.Answering = false;
            var reading = Task.Run(() => device.GetFirmwareVersion());
            await Task.Delay(WAIT_STARTED_MS);

            // Frames an SDATA_READ reply whose data is two zero bytes plus the first 64 memory
            // bytes, then sends it as 64 bytes and the rest, so the device must join two reads.
            byte[] reply = new Instruction(SystemMemoryReader.SDATA_READ, new byte[2].Concat(_reader.Memory.Take(64)).ToArray()).GetCompleteInstruction(false);
            _reader.Write(reply.Take(64).ToArray());
            await Task.Delay(100);
            _reader.Write(reply.Skip(64).ToArray());

            Assert.Equal("217", await reading);
        }

        [Fact]
        public void HidReadFillsTheBufferFromTheOffset()
        {
            using (var hidDevice = new HidUsbDevice(StartReader(true)))
            {
                hidDevice.Open();
                _reader.Write(new byte[] { 1, 2, 3 });
                // Waits up to 2 s for all three bytes to be buffered, so Read does not race their
                // arrival.
                Assert.True(SpinWait.SpinUntil(() => hidDevice.BytesToRead == 3, 2000));

                var buffer = new byte[] { 9, 9, 0, 0, 0 };
                // Offset 2 and count 3 fill indices 2 to 4 and leave the two leading 9s untouched.
                Assert.Equal(3, hidDevice.Read(buffer, 2, 3));
                Assert.Equal(new byte[] { 9, 9, 1, 2, 3 }, buffer);
            }
        }

        [Fact]
        public async Task NoAnswerOrANakIsAnError()
        {
            var device = OpenReader();
            _reader.Answering = false;

            // With no reply, the call must fail by itself rather than block.
            Assert.Throws<SaUsbDeviceException>(() => device.GetFirmwareVersion());

            var reading = Task.Run(() => device.GetFirmwareVersion());
            await Task.Delay(WAIT_STARTED_MS);
            // 0x15 is the ASCII NAK byte; the resulting message must name the refused command.
            _reader.Write(new byte[] { 0x15 });
            var exception = await Assert.ThrowsAsync<SaUsbDeviceException>(() => reading);
            Assert.Contains("SDATA_READ", exception.Message);
        }

        [Fact]
        public void RefusesCommandZeroAndTooMuchData()
        {
            var device = OpenReader();

            // Both misuses raise the low-level exception type, not SaUsbDeviceException.
            Assert.Throws<LowLevelUsbDeviceException>(() => device.SendInstruction(0, new byte[1]));
            Assert.Throws<LowLevelUsbDeviceException>(() => device.SendInstruction(0xB1, new byte[256]));
        }

        [Fact]
        public async Task WaitsForAValidCardOfTheFamily()
        {
            var device = OpenReader();
            device.SetCardFamily(CardFamily.LfHts);
            Assert.Equal((byte)CardFamily.LfHts, _reader.Memory[CARD_FAMILY_ADDRESS]);

            var waiting = await WaitForCard(device);
            // An all-zero ID, an all-0x26 ID and ValidCardId with 7 as second argument must all
            // leave the wait pending.
            _reader.PresentCard(new byte[8]);
            _reader.PresentCard(Enumerable.Repeat((byte)0x26, 8).ToArray());
            _reader.PresentCard(ValidCardId, 7);
            await Task.Delay(500);
            Assert.False(waiting.IsCompleted);

            _reader.PresentCard(ValidCardId);
            // If the valid card does not end the wait within 2 s, WaitAsync throws a
            // TimeoutException.
            await waiting.WaitAsync(TimeSpan.FromSeconds(2));
        }

        [Fact]
        public async Task CardOfAnotherSizeIsAnError()
        {
            var waiting = await WaitForCard(OpenReader());

            _reader.Send(DRIVER_CARD_DETECTED, new byte[5]);

            await Assert.ThrowsAsync<SaUsbDeviceException>(() => waiting.WaitAsync(TimeSpan.FromSeconds(2)));
        }

        [Fact]
        public void DownloadsTheFirmware()
        {
            var device = OpenReader();
            var firmware = new byte[300];
            // Seed 7 makes the 300 firmware bytes the same on every run.
            new Random(7).NextBytes(firmware);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, firmware);
            var states = new List<(DownloadState State, int Percentage)>();
            device.FirmwareDownloaderStateChanged += (sender, state) => states.Add((state.State, state.Percentage));

            device.DownloadFirmware(path);
            File.Delete(path);

            Assert.Equal(firmware, _reader.Firmware);
            // Success at 100 must be the final event, and every earlier event must be InProgress.
            Assert.Equal((DownloadState.Success, 100), states.Last());
            var progress = states.Take(states.Count - 1).ToList();
            Assert.All(progress, state => Assert.Equal(DownloadState.InProgress, state.State));
            // Progress percentages must already be in ascending order, with more than two steps
            // that actually rise.
            Assert.Equal(progress.Select(state => state.Percentage).OrderBy(percentage => percentage), progress.Select(state => state.Percentage));
            Assert.True(progress.Count > 2 && progress.First().Percentage < progress.Last().Percentage);
        }

        [Fact]
        public void MissingFirmwareFileIsAnError()
        {
            var device = OpenReader();
            // Idle as the start value means a passing assertion proves an Error event fired.
            DownloadState lastState = DownloadState.Idle;
            device.FirmwareDownloaderStateChanged += (sender, state) => lastState = state.State;

            Assert.Throws<SaUsbDeviceException>(() => device.DownloadFirmware(Path.Combine(Path.GetTempPath(), "no-such-firmware.bin")));
            Assert.Equal(DownloadState.Error, lastState);
        }
    }
}
