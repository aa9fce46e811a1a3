/*
 * Finds connected SA USB devices of two kinds and returns them as DeviceInfo. HID devices come
 * from UsbHidDevice.GetDevices, filtered by product ID. They are followed by COM ports from
 * ComDeviceEnumerator whose bus description or instance ID matches the SA3 constants.
 * GetFirstConnectedSaUsbDevice picks from this combined list, so a HID device is chosen before any
 * COM device. Uninstalling COM ports is passed on to ComDeviceEnumerator.
 */
using RENSAVIA.UsbDevice.Models;
using Serilog;
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.UsbDevice.UsbHid;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RENSAVIA.UsbDevice
{
    public static class ConnectedSaDevices
    {
        /// <summary>
        /// A HID device passes with either product ID; only the PID is compared.
        /// </summary>
        private const ushort PRODUCT_ID_RENSAVIA_HID = 0x88C9;
        private const ushort PRODUCT_ID_SILABS = 0xEA80;

        internal const string SA3_USB_VID = "0483"; //STMicroelectronics
        internal const string SA3_USB_PID = "5740"; //STMicroelectronics STM32 Virtual COM Port

        internal const string USB_DEVICE_DESCRIPTION_FOR_SA3 = "SmartAccess Virtual ComPort";

        /// <summary>
        /// Returns null when nothing is connected. When several devices are connected, it logs a
        /// warning and returns the first.
        /// </summary>
        public static DeviceInfo GetFirstConnectedSaUsbDevice()
        {
            var connectedDevices = GetConnectedUsbDevices();

            if (connectedDevices.Count > 1)
            {
                Log.Warning("We will connect to the first device only.");
            }

            return connectedDevices.Count > 0 ? connectedDevices[0] : null;
        }


        public static List<DeviceInfo> GetConnectedUsbDevices()
        {
            Log.Debug("Searching for available SmartAccess USB devices.");

            var sa2UsbDevices = GetSa2UsbDevices();
            var sa3UsbDevices = GetConnectedSa3UsbDevices();

            var connectedSaDevices = sa2UsbDevices.Concat(sa3UsbDevices).ToList();
            Log.Debug("Found {DeviceCount} SmartAccess USB devices connected to the computer.", connectedSaDevices.Count);

            return connectedSaDevices;
        }

        public static void UninstallConnectedSaUsbDeviceComPort()
        {
            ComDeviceEnumerator.UninstallConnectedSa3UsbDeviceComPorts();
        }


        private static List<DeviceInfo> GetSa2UsbDevices()
        {
            return UsbHidDevice.GetDevices()
                .Where(deviceInfo => deviceInfo.DeviceInstancePath.Pid == PRODUCT_ID_RENSAVIA_HID
                                     || deviceInfo.DeviceInstancePath.Pid == PRODUCT_ID_SILABS)
                .ToList();
        }

        private static List<DeviceInfo> GetConnectedSa3UsbDevices()
        {
            // A COM port qualifies by its bus-reported description; only when that description is
            // null must the instance ID match this VID/PID pattern.
            var deviceIdRegex = new Regex($@"USB\\VID_{SA3_USB_VID}&PID_{SA3_USB_PID}\\(.+)$");

            var saDevicesInAttachOrder = ComDeviceEnumerator.GetAllCOMPorts()
                .Where(comPort => comPort.BusReportedDeviceDescription == USB_DEVICE_DESCRIPTION_FOR_SA3
                                  || comPort.BusReportedDeviceDescription == null && deviceIdRegex.Match(comPort.InstanceId).Success)
                .Select(comPort => GetSa3UsbDeviceInfo(comPort))
                .ToList();

            return saDevicesInAttachOrder;
        }

        private static string GetUsbSerialNumberFromDeviceId(string deviceId)
        {
            // Accepts any four-digit hex vendor and product ID. Example:
            // USB\VID_0483&PID_5740\6D8F3 yields 6D8F3, and an ID without that prefix yields null.
            var deviceIdRegex = new Regex(@"USB\\VID_[0-9a-fA-F]{4}&PID_[0-9a-fA-F]{4}\\(.+)$");

            Match regMatch = deviceIdRegex.Match(deviceId);

            if (regMatch.Success)
            {
                return regMatch.Groups[1].Value;
            }
            else
            {
                return null;
            }
        }

        private static DeviceInfo GetSa3UsbDeviceInfo(ComDeviceInfo comDeviceInfo)
        {
            // DeviceName carries the port name read from the registry, such as COM3.
            return new DeviceInfo(DeviceType.Com)
            {
                DeviceName = comDeviceInfo.Name,
                DeviceSerial = GetUsbSerialNumberFromDeviceId(comDeviceInfo.InstanceId),
                DeviceInstancePath = new DeviceInstancePath
                {
                    InstancePath = comDeviceInfo.InstanceId
                }
            };
        }
    }
}
