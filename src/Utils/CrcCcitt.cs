/*
 * Computes a CRC-16 over a whole byte array a bit at a time, most significant bit first, and
 * splits a result into two bytes, high byte first.
 */
namespace RENSAVIA.UsbDevice.Utils
{
    /// <summary>
    /// CRC-16/CCITT (polynomial 0x1021, start value 0xFFFF) with which the reader checks a downloaded firmware.
    /// </summary>
    internal static class CrcCcitt
    {
        private const ushort POLYNOMIAL = 0x1021;
        private const ushort START_VALUE = 0xFFFF;

        public static ushort GetCrc(byte[] data)
        {
            // An empty array leaves the start value, so it gives 0xFFFF.
            ushort crc = START_VALUE;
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
            // Example: 0x1234 gives { 0x12, 0x34 }.
            return new[] { (byte)(crc >> 8), (byte)crc };
        }
    }
}
