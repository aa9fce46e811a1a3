/*
 * Reads identification data for present devices in the "Ports" setup class through SetupAPI and
 * registry calls, and can remove the ones that look like SA3 USB ports. Both public methods follow
 * the same path. GetClassGUIDs resolves the class name, SetupDiGetClassDevs builds one device
 * information set per GUID, and devices are enumerated by index until SetupDiEnumDeviceInfo fails.
 * Each set is destroyed in a finally block. Some readers throw, which skips that device, while the
 * bus description and friendly name readers log a warning and return null.
 */
using RENSAVIA.UsbDevice.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RENSAVIA.UsbDevice
{
    // Enumerates Com devices
    internal static class ComDeviceEnumerator
    {
        #region PInvoke Structs/Enums

        /// <summary>
        /// Mirrors the native SP_DEVINFO_DATA layout. CbSize must hold the struct's size before it
        /// is passed to SetupDiEnumDeviceInfo, and the pointer-sized Reserved field keeps that size
        /// right in both 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SpDevInfoData
        {
            public uint CbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public UIntPtr Reserved;
        }

        /// <summary>
        /// Property key made of a GUID plus a property id, passed by reference to
        /// SetupDiGetDevicePropertyW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DevPropKey
        {
            public Guid FmtId;
            public uint Pid;
        }

        #endregion

        #region PInvoke Constants

        private const uint DICS_FLAG_GLOBAL = 0x00000001;
        /// <summary>
        /// Used with SetupDiOpenDevRegKey to open the device's global hardware key with query-only
        /// access.
        /// </summary>
        private const uint DIREG_DEV = 0x00000001;
        private const uint KEY_QUERY_VALUE = 0x0001;
        /// <summary>
        /// Capacity of every property buffer: bytes for the byte arrays and characters for the
        /// instance ID StringBuilder.
        /// </summary>
        private const int BUFFER_SIZE = 1024;
        /// <summary>
        /// Returned sizes include the terminating UTF-16 null character, which is dropped by
        /// subtracting these two bytes before decoding.
        /// </summary>
        private const int UTF16_TERMINATOR_SIZE_BYTES = 2;

        #endregion

        /// <summary>
        /// Not readonly because it is passed by ref, which C# allows for a readonly static field
        /// only inside the static constructor.
        /// </summary>
        private static DevPropKey _devPKeyDeviceBusReportedDeviceDescription;


        #region PInvoke Enums

        [Flags]
        private enum DiGetClassFlags : uint
        {
            DIGCF_DEFAULT = 0x00000001,
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
            DIGCF_DEVICEINTERFACE = 0x00000010
        }

        private enum SPDRP : uint
        {
            SPDRP_DEVICEDESC = 0x00000000,
            SPDRP_FRIENDLYNAME = 0x0000000C
        }

        #endregion

        #region PInvoke Methods

        [DllImport("setupapi.dll")]
        private static extern int SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SpDevInfoData deviceInterfaceData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid gClass, UInt32 iEnumerator, UInt32 hParent, DiGetClassFlags nFlags);

        [DllImport("Setupapi", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr SetupDiOpenDevRegKey(IntPtr hDeviceInfoSet, ref SpDevInfoData deviceInfoData, uint scope, uint hwProfile, uint parameterRegistryValueKind, uint samDesired);

        /// <summary>
        /// CharSet.Unicode binds the wide variant, so the port name comes back as UTF-16 and is
        /// decoded with Encoding.Unicode.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, out uint lpType, [Out] byte[] lpData, ref uint lpcbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCloseKey(IntPtr hKey);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiClassGuidsFromName(string className, ref Guid classGuidArray1stItem, uint classGuidArraySize, out uint requiredSize);

        /// <summary>
        /// On Windows, CharSet.Auto resolves to the wide variant, so string properties arrive
        /// UTF-16 encoded.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SpDevInfoData deviceInfoData,
            SPDRP property, out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDevicePropertyW(
            IntPtr deviceInfoSet,
            [In] ref SpDevInfoData deviceInfoData,
            [In] ref DevPropKey propertyKey,
            [Out] out uint propertyType,
            byte[] propertyBuffer,
            uint propertyBufferSize,
            out uint requiredSize,
            uint flags);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr deviceInfoSet, ref SpDevInfoData deviceInfoData, StringBuilder deviceInstanceId,
            uint propertyBufferSize, out uint requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiRemoveDevice(
            IntPtr deviceInfoSet,
            in SpDevInfoData deviceInfoData);

        #endregion

        /// <summary>
        /// Builds the key once, before any method of the class runs; GetDeviceBusDescription
        /// depends on it.
        /// </summary>
        static ComDeviceEnumerator()
        {
            _devPKeyDeviceBusReportedDeviceDescription = new DevPropKey
            {
                FmtId = new Guid(0x540b947e, 0x8b40, 0x45bc, 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2),
                Pid = 4
            };
        }

        #region Methods

        /// <summary>
        /// Returns all COM port devices connected to the system.
        /// </summary>
        public static List<ComDeviceInfo> GetAllCOMPorts()
        {
            var allComPorts = new List<ComDeviceInfo>();

            // The Ports class name may map to more than one GUID. Each GUID is enumerated in turn,
            // and results are appended in that order.
            var ports = GetClassGUIDs("Ports");

            for (int i = 0; i < ports.Length; i++)
            {
                // DIGCF_PRESENT limits the set to devices currently attached. A zero handle aborts
                // the whole call, and sets from earlier GUIDs have already been destroyed by then.
                IntPtr deviceInfoSet = SetupDiGetClassDevs(ref ports[i], 0, 0, DiGetClassFlags.DIGCF_PRESENT);

                if (deviceInfoSet == IntPtr.Zero)
                {
                    throw new Exception("Failed to get device information set for the COM ports");
                }

                try
                {
                    // Indices run upward from 0; the first failed SetupDiEnumDeviceInfo call ends
                    // enumeration for this set, whatever its error.
                    uint deviceIndex = 0;
                    while (true)
                    {
                        // A fresh struct with CbSize set is built for each call, because the API
                        // checks that size.
                        SpDevInfoData deviceInfoData = new SpDevInfoData
                        {
                            CbSize = (uint)Marshal.SizeOf(typeof(SpDevInfoData))
                        };

                        bool success = SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, ref deviceInfoData);

                        if (!success)
                        {
                            break;
                        }

                        // If the name, description or instance ID reader throws, only this device
                        // is dropped; the index still advances, so the next device is tried.
                        try
                        {
                            var comPortInfo = new ComDeviceInfo
                            {
                                Name = GetDeviceName(deviceInfoSet, deviceInfoData),
                                Description = GetDeviceDescription(deviceInfoSet, deviceInfoData),
                                BusReportedDeviceDescription = GetDeviceBusDescription(deviceInfoSet, deviceInfoData),
                                FriendlyName = GetDeviceFriendlyName(deviceInfoSet, deviceInfoData),
                                InstanceId = GetDeviceInstanceId(deviceInfoSet, deviceInfoData)
                            };
                            allComPorts.Add(comPortInfo);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning("Failed to get the device info for a COM device. We will ignore this device. Details: {Exception}", ex);
                        }

                        deviceIndex++;
                    }
                }
                finally
                {
                    // Runs after a normal end or a thrown exception, releasing the set's native
                    // memory.
                    SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }
            }

            return allComPorts;
        }


        /// <summary>
        /// Removes each present Ports device that passes the same SA3 test as
        /// GetConnectedSa3UsbDevices; failures are logged per device, and the loop goes on.
        /// </summary>
        public static void UninstallConnectedSa3UsbDeviceComPorts()
        {
            var ports = GetClassGUIDs("Ports");

            for (int i = 0; i < ports.Length; i++)
            {
                IntPtr deviceInfoSet = SetupDiGetClassDevs(ref ports[i], 0, 0, DiGetClassFlags.DIGCF_PRESENT);

                if (deviceInfoSet == IntPtr.Zero)
                {
                    throw new Exception("Failed to get device information set for the COM ports");
                }

                try
                {
                    uint deviceIndex = 0;
                    while (true)
                    {
                        SpDevInfoData deviceInfoData = new SpDevInfoData
                        {
                            CbSize = (uint)Marshal.SizeOf(typeof(SpDevInfoData))
                        };

                        bool success = SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, ref deviceInfoData);

                        if (!success)
                        {
                            break;
                        }

                        try
                        {
                            // Example: an instance ID of USB\VID_0483&PID_5740\ABC1 matches. The
                            // pattern is case-sensitive, and its capture group is not used here.
                            var deviceIdPattern = new Regex($@"USB\\VID_{ConnectedSaDevices.SA3_USB_VID}&PID_{ConnectedSaDevices.SA3_USB_PID}\\(.+)$");

                            var comDeviceBusDescription = GetDeviceBusDescription(deviceInfoSet, deviceInfoData);
                            var comDeviceInstanceId = GetDeviceInstanceId(deviceInfoSet, deviceInfoData);

                            // Because && binds tighter than ||, the instance ID is checked only
                            // when the bus description could not be read; a device reporting a
                            // different description is left alone.
                            if (comDeviceBusDescription == ConnectedSaDevices.USB_DEVICE_DESCRIPTION_FOR_SA3
                                || comDeviceBusDescription == null && deviceIdPattern.Match(comDeviceInstanceId).Success)
                            {
                                UninstallComPort(deviceInfoSet, deviceInfoData);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning("Failed to uninstall COM for the device of class {ClassGuid}. Details: {Exception}", deviceInfoData.ClassGuid, ex);
                        }

                        deviceIndex++;
                    }
                }
                finally
                {
                    SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }
            }
        }

        /// <summary>
        /// Failure is reported with the error code the marshaller saved because of SetLastError =
        /// true.
        /// </summary>
        private static void UninstallComPort(IntPtr deviceInfoSet, SpDevInfoData devInfoData)
        {
            bool success = SetupDiRemoveDevice(deviceInfoSet, devInfoData);

            if (!success)
            {
                throw new Exception($"Could not uninstall COM port, the last system error code is {Marshal.GetLastWin32Error()}");
            }
        }

        /// <summary>
        /// Reads the PortName value from the device's hardware registry key. A missing key or value
        /// throws, which skips the device during enumeration.
        /// </summary>
        private static string GetDeviceName(IntPtr pDevInfoSet, SpDevInfoData deviceInfoData)
        {
            IntPtr hDeviceRegistryKey = SetupDiOpenDevRegKey(pDevInfoSet, ref deviceInfoData, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_QUERY_VALUE);

            if (hDeviceRegistryKey == IntPtr.Zero)
            {
                throw new Exception("Failed to open a registry key for device-specific configuration information");
            }

            var deviceNameBuffer = new byte[BUFFER_SIZE];
            // On input this is the buffer size in bytes; on output it is the number of bytes
            // written, terminator included. Example: "COM3" returns 10, so 8 bytes are decoded.
            var deviceNameSize = (uint)deviceNameBuffer.Length;

            try
            {
                var result = RegQueryValueEx(hDeviceRegistryKey, "PortName", 0, out var lpRegKeyDataType, deviceNameBuffer, ref deviceNameSize);

                if (result != 0)
                {
                    throw new Exception($"Cannot read device name for device of class {deviceInfoData.ClassGuid}");
                }
            }
            finally
            {
                // The key is closed whether or not the query succeeded.
                RegCloseKey(hDeviceRegistryKey);
            }

            return Encoding.Unicode.GetString(deviceNameBuffer, 0, (int)(deviceNameSize - UTF16_TERMINATOR_SIZE_BYTES));
        }

        /// <summary>
        /// Failure throws here, unlike the bus description and friendly name readers, which return
        /// null.
        /// </summary>
        private static string GetDeviceDescription(IntPtr hDeviceInfoSet, SpDevInfoData deviceInfoData)
        {
            var buffer = new byte[BUFFER_SIZE];
            var success = SetupDiGetDeviceRegistryProperty(hDeviceInfoSet, ref deviceInfoData, SPDRP.SPDRP_DEVICEDESC,
                out _ /*propertyRegDataType*/, buffer, BUFFER_SIZE, out var size);

            if (!success)
            {
                throw new Exception($"Cannot read device description for device of class {deviceInfoData.ClassGuid}");
            }

            return Encoding.Unicode.GetString(buffer, 0, (int)(size - UTF16_TERMINATOR_SIZE_BYTES));
        }

        private static string GetDeviceBusDescription(IntPtr hDeviceInfoSet, SpDevInfoData deviceInfoData)
        {
            var buffer = new byte[BUFFER_SIZE];
            var success = SetupDiGetDevicePropertyW(hDeviceInfoSet, ref deviceInfoData, ref _devPKeyDeviceBusReportedDeviceDescription,
                out _ /*propertyRegDataType*/, buffer, BUFFER_SIZE, out var size, 0);

            if (!success)
            {
                Log.Warning("Cannot read bus provided device description for device of class {ClassGuid}", deviceInfoData.ClassGuid);
                return null;
            }

            // Example: a 28-character description returns a size of 58, and decoding 56 bytes
            // yields the 28 characters.
            return Encoding.Unicode.GetString(buffer, 0, (int)(size - UTF16_TERMINATOR_SIZE_BYTES));
        }

        /// <summary>
        /// The returned size is not needed, because the StringBuilder content ends at the native
        /// terminator.
        /// </summary>
        private static string GetDeviceInstanceId(IntPtr hDeviceInfoSet, SpDevInfoData deviceInfoData)
        {
            var deviceInstanceId = new StringBuilder(BUFFER_SIZE);
            var success = SetupDiGetDeviceInstanceId(hDeviceInfoSet, ref deviceInfoData, deviceInstanceId, BUFFER_SIZE, out var size);

            if (!success)
            {
                throw new Exception($"Cannot read InstanceId for device of class {deviceInfoData.ClassGuid}");
            }

            return deviceInstanceId.ToString();
        }

        /// <summary>
        /// A missing friendly name logs a warning and yields null instead of failing the device.
        /// </summary>
        private static string GetDeviceFriendlyName(IntPtr hDeviceInfoSet, SpDevInfoData deviceInfoData)
        {
            var buffer = new byte[BUFFER_SIZE];
            var success = SetupDiGetDeviceRegistryProperty(hDeviceInfoSet, ref deviceInfoData, SPDRP.SPDRP_FRIENDLYNAME,
                out _ /*propertyRegDataType*/, buffer, BUFFER_SIZE, out var size);

            if (!success)
            {
                Log.Warning("Cannot read provided device friendly name for device of class {ClassGuid}", deviceInfoData.ClassGuid);
                return null;
            }

            return Encoding.Unicode.GetString(buffer, 0, (int)(size - UTF16_TERMINATOR_SIZE_BYTES));
        }

        /// <summary>
        /// Asks for one GUID first; requiredSize reports how many exist. Only when that count
        /// exceeds one is the call repeated with a large enough array, and the result of that
        /// second call is not checked.
        /// </summary>
        private static Guid[] GetClassGUIDs(string className)
        {
            var classGuids = new Guid[1];
            var success = SetupDiClassGuidsFromName(className, ref classGuids[0], 1, out var classCount);

            if (!success)
            {
                // Win32Exception carries the saved last error code and its system message.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            if (1 < classCount)
            {
                classGuids = new Guid[classCount];
                SetupDiClassGuidsFromName(className, ref classGuids[0], classCount, out _);
            }

            return classGuids;
        }

        #endregion
    }
}
