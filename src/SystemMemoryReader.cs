/*
 * Turns a reader's reply to a memory read into a SystemMemory, throwing SaUsbDeviceException for
 * any reply whose command byte is not SDATA_READ. The software version is three ASCII bytes taken
 * from the reply data past its two address bytes.
 */
using System.Text;
using RENSAVIA.UsbDevice.Exceptions;
using RENSAVIA.UsbDevice.Models;
using SPORTident;

namespace RENSAVIA.UsbDevice
{
    internal static class SystemMemoryReader
    {
        internal const byte SDATA_READ = 177;
        internal const ushort SYSMEM_SETTINGS = 0;
        private const int ADDRESS_BYTES = 2;
        /// <summary>
        /// Offset inside the memory itself, not inside the reply data, hence the added
        /// ADDRESS_BYTES.
        /// </summary>
        private const int SYSMEM_SW_VERSION = 5;
        private const int SW_VERSION_LENGTH = 3;

        /// <summary>
        /// Reads the system memory from the reader's reply to SDATA_READ: two address bytes, then the memory.
        /// </summary>
        public static SystemMemory GetSystemMemory(Instruction instruction)
        {
            if (instruction.CommandByte != SDATA_READ)
            {
                throw new SaUsbDeviceException($"Failed to read the system memory. Expected instruction SDATA_READ, but received {instruction.CommandByte}.");
            }

            // Example: the version starts at data index 2 + 5 = 7 and spans indexes 7 to 9, so a
            // reply with fewer than 10 data bytes makes GetString throw.
            return new SystemMemory
            {
                SiSwVersion = Encoding.ASCII.GetString(instruction.Data, ADDRESS_BYTES + SYSMEM_SW_VERSION, SW_VERSION_LENGTH)
            };
        }
    }
}
