// Stand-in for SPORTident's SDK (SPORTident.Instruction), which no package registry serves.
// Only the members that RENSAVIA.UsbDevice calls: one instruction of the reader protocol.
using System.Collections.Generic;
using SPORTident.Common;

namespace SPORTident
{
    public class Instruction
    {
        private const byte C_STX = 0x02;
        private const byte C_ETX = 0x03;
        private const byte C_FF = 0xff;

        private readonly byte[] _crc;

        public byte CommandByte { get; }

        public byte[] Data { get; }

        public ushort CodeNumber { get; set; }

        public Instruction(byte commandByte) : this(commandByte, null)
        {
        }

        public Instruction(byte commandByte, byte[] data)
        {
            CommandByte = commandByte;
            Data = data ?? new byte[0];
        }

        public Instruction(byte commandByte, byte dataLength, byte[] data, byte[] crc) : this(commandByte, data)
        {
            _crc = crc;
        }

        /// <summary>
        /// The instruction as it stands on the line: STX CMD LEN DATA CRC_HI CRC_LO ETX, with a leading FF when asked.
        /// </summary>
        public byte[] GetCompleteInstruction(bool withLeadingFf)
        {
            var frame = new List<byte>();
            if (withLeadingFf)
            {
                frame.Add(C_FF);
            }

            var crcInput = new List<byte> { CommandByte, (byte)Data.Length };
            crcInput.AddRange(Data);

            frame.Add(C_STX);
            frame.AddRange(crcInput);
            frame.AddRange(_crc ?? Helper.CRC_GetAsByteArray(Helper.Crc(crcInput.ToArray())));
            frame.Add(C_ETX);
            return frame.ToArray();
        }
    }
}
