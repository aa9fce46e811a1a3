/*
 * Checks reader discovery against a fixed device list: each test starts from five entries (two SA3
 * serial ports, one without a bus description, an unrelated serial adapter, an SA2 HID device and
 * a HID mouse) and the list file is deleted afterward. The class is also a Serilog sink that keeps
 * warning-level events, so a test can check that a skipped device was logged. Parallel runs are
 * turned off for the assembly because every test shares one file and the static logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SaReaderStandIn;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using SPORTident.Communication.UsbDevice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENSAVIA.UsbDevice.Tests
{
    // Every test here writes the device list that the SetupAPI and HID stand-ins read.
    public class ConnectedSaDevicesTests : IDisposable, ILogEventSink
    {
        private static readonly string DeviceListPath = SaReader.DeviceListPath;

        private readonly List<LogEvent> _warnings = new List<LogEvent>();

        public ConnectedSaDevicesTests()
        {
            // The logger is global, so Dispose puts Logger.None back to stop later tests writing
            // into this instance.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Warning().WriteTo.Sink(this).CreateLogger();
            File.WriteAllLines(DeviceListPath, new[]
            {
                @"USB\VID_0483&PID_5740\SA3BUS|/dev/ttyACM0|USB Serial Device|SmartAccess Virtual ComPort",
                @"USB\VID_0483&PID_5740\SA3NOBUS|/dev/ttyACM1|USB Serial Device|",
                @"USB\VID_10C4&PID_EA60\OTHER|/dev/ttyUSB0|Silicon Labs CP210x|CP2102 USB to UART",
                @"HID\VID_10C4&PID_EA80\SA2|/dev/pts/90|USB Input Device|",
                @"HID\VID_046D&PID_C077\MOUSE|/dev/pts/91|USB Input Device|"
            });
        }

        public void Dispose()
        {
            File.Delete(DeviceListPath);
            Log.Logger = Serilog.Core.Logger.None;
        }

        void ILogEventSink.Emit(LogEvent logEvent) => _warnings.Add(logEvent);

        [Fact]
        public void FindsExactlyTheReaders()
        {
            var devices = ConnectedSaDevices.GetConnectedUsbDevices();

            // The CP210x adapter is left out although it shares the HID reader's vendor id, and so
            // is the mouse; the HID reader comes first, then the ports in file order.
            Assert.Equal(new[] { "SA2", "SA3BUS", "SA3NOBUS" }, devices.Select(device => device.DeviceSerial));
            Assert.Equal(new[] { DeviceType.UsbHid, DeviceType.Com, DeviceType.Com }, devices.Select(device => device.DeviceType));
            // Skip(1) passes over the HID entry; each COM entry's DeviceName is the port field of
            // its line.
            Assert.Equal(new[] { "/dev/ttyACM0", "/dev/ttyACM1" }, devices.Skip(1).Select(device => device.DeviceName));
            Assert.Equal("SA2", ConnectedSaDevices.GetFirstConnectedSaUsbDevice().DeviceSerial);
        }

        [Fact]
        public void NoReaderGivesNone()
        {
            // An empty file must give an empty list and a null first device rather than an
            // exception.
            File.WriteAllText(DeviceListPath, "");

            Assert.Empty(ConnectedSaDevices.GetConnectedUsbDevices());
            Assert.Null(ConnectedSaDevices.GetFirstConnectedSaUsbDevice());
        }

        [Fact]
        public void UninstallRemovesOnlyTheSa3Ports()
        {
            ConnectedSaDevices.UninstallConnectedSaUsbDeviceComPort();

            // The third backslash-separated part of each instance id is the serial: both PID_5740
            // lines go, with or without a bus description, and the rest keep their order.
            Assert.Equal(new[] { "OTHER", "SA2", "MOUSE" }, File.ReadAllLines(DeviceListPath).Select(line => line.Split('|')[0].Split('\\')[2]));
        }

        [Fact]
        public void PortWithoutNameIsLeftOutWithAWarning()
        {
            // A reader port whose port-name field is empty.
            File.AppendAllText(DeviceListPath, @"USB\VID_0483&PID_5740\NOPORT||USB Serial Device|SmartAccess Virtual ComPort" + "\n");

            Assert.Equal(new[] { "SA2", "SA3BUS", "SA3NOBUS" }, ConnectedSaDevices.GetConnectedUsbDevices().Select(device => device.DeviceSerial));
            // The bad entry is dropped without losing the others, and a warning starting with this
            // text is logged.
            Assert.Contains(_warnings, warning => warning.MessageTemplate.Text.StartsWith("Failed to get the device info for a COM device."));
        }
    }
}
