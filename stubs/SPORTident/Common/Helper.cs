// Stand-in for SPORTident's SDK (SPORTident.Common.Helper), which no package registry serves.
// Only the members that RENSAVIA.UsbDevice calls.
using System.Linq;

namespace SPORTident.Common
{
    public static class Helper
    {
        private const ushort POLYNOMIAL = 0x8005;

        /// <summary>
        /// CRC-16 of the reader protocol: polynomial 0x8005, start value 0, most significant bit first.
        /// </summary>
        public static ushort Crc(byte[] data)
        {
            ushort crc = 0;
            foreach (byte value in data)
            {
                crc ^= (ushort)(value << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ POLYNOMIAL) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        public static byte[] CRC_GetAsByteArray(ushort crc)
        {
            return new[] { (byte)(crc >> 8), (byte)crc };
        }

        public static bool ArraysEqual(byte[] first, byte[] second)
        {
            return first.SequenceEqual(second);
        }
    }
}
