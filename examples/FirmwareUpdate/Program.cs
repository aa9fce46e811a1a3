// The library's example, as the firmware-update program uses it:
//   FirmwareUpdate <firmware file>   finds the readers, takes the first, prints its firmware version, waits for a
//                                    driver card and downloads the firmware
//   FirmwareUpdate --uninstall       uninstalls the SA3 COM ports and lists the readers again
using System;
using System.IO;
using RENSAVIA.UsbDevice;
using RENSAVIA.UsbDevice.Models;
using Serilog;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
try
{
    if (args.Length != 1)
    {
        Console.Error.WriteLine("Usage: FirmwareUpdate <firmware file> | --uninstall");
        return 2;
    }

    PrintReaders();
    if (args[0] == "--uninstall")
    {
        ConnectedSaDevices.UninstallConnectedSaUsbDeviceComPort();
        PrintReaders();
        return 0;
    }

    using var device = new SaUsbDevice(ConnectedSaDevices.GetFirstConnectedSaUsbDevice());
    device.Open();
    Console.WriteLine($"Firmware version: {device.GetFirmwareVersion()}");

    device.SetCardFamily(CardFamily.LfHts);
    Console.WriteLine("Waiting for a driver card...");
    device.WaitUntilDriverCardIsDetected(CardFamily.LfHts);
    Console.WriteLine("Driver card detected.");

    DownloadState lastState = DownloadState.Idle;
    device.FirmwareDownloaderStateChanged += (sender, state) =>
    {
        lastState = state.State;
        Console.WriteLine($"Firmware download: {state.State} {state.Percentage}%");
    };
    device.DownloadFirmware(Path.GetFullPath(args[0]));
    return lastState == DownloadState.Success ? 0 : 1;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
finally
{
    Log.CloseAndFlush();
}

static void PrintReaders()
{
    var readers = ConnectedSaDevices.GetConnectedUsbDevices();
    Console.WriteLine($"{readers.Count} reader(s) found:");
    foreach (var reader in readers)
    {
        Console.WriteLine($"  {reader.DeviceType} {reader.DeviceInstancePath.InstancePath} {reader.DeviceName}");
    }
}
