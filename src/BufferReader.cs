/*
 * Turns raw bytes received from a device into Instruction objects, keeping one parser state per
 * device index in static fields so that a frame split over several reads completes on a later
 * call. ReadBufferBytewise appends the new bytes to that device's queue and then takes them one at
 * a time. Framing bytes (STX, ETX, DLE, NAK) set flags, and every other byte is stored as frame
 * data, where its position picks its role: command, length, code number, payload or checksum. Once
 * STX and ETX have both been seen, the stored bytes become an Instruction and local helpers reset
 * the frame state.
 */
namespace RENSAVIA.UsbDevice
{
    using SPORTident;
    using System.Collections.Generic;

    internal static class BufferReader
    {
        /// <summary>
        /// STX opens a frame, ETX may close it, DLE makes the next byte literal and NAK is reported
        /// as an instruction of its own; 0xFF is always taken as data.
        /// </summary>
        private const byte C_FF = 0xff;
        private const byte C_STX = 0x02;
        private const byte C_ETX = 0x03;
        private const byte C_DLE = 0x10;
        private const byte C_NAK = 0x15;

        // The parser's state for each device index, kept between calls so that a frame split across them is still parsed.
        private static readonly List<List<byte>> _inBytes = new List<List<byte>>()//received bytes waiting to be parsed.
        {
            new List<byte>(),
            new List<byte>()
        };
        /// <summary>
        /// Data bytes of the frame being built, in arrival order, without the STX, the closing ETX
        /// or escaping DLE bytes; index 0 is the command byte and index 1 the second data byte.
        /// </summary>
        private static readonly List<byte>[] _usbInBytes = new List<byte>[2]
        {
            new List<byte>(),
            new List<byte>()
        };

        /// <summary>
        /// Number of data bytes stored for the current frame. Its value when a byte arrives picks
        /// that byte's role: 0 is the command, 1 is the length, and 2 and 3 are the code number in
        /// WP frames.
        /// </summary>
        private static readonly int[] _usbRealInByteCount = { 0, 0 };

        private static readonly byte[] _usbCommandByte = { 0, 0 };
        /// <summary>
        /// Raw length byte of a WP frame, passed on to the Instruction constructor.
        /// </summary>
        private static readonly byte[] _usbBytes = { 0, 0 };
        /// <summary>
        /// Per-frame flags: a DLE is pending, the frame's STX has been seen, its closing ETX has
        /// been seen, and the current byte is to be stored as data.
        /// </summary>
        private static readonly bool[] _usbIsDlEread = { false, false };
        private static readonly bool[] _usbIsStXread = { false, false };
        private static readonly bool[] _usbIsEtXread = { false, false };
        private static readonly bool[] _usbIsData = { false, false };
        /// <summary>
        /// Set from the command byte: true for STX or any byte from 0x80 up except 0xC4. Such
        /// frames carry a length byte and two trailing checksum bytes, and DLE, NAK and early ETX
        /// bytes inside an open frame count as data.
        /// </summary>
        private static readonly bool[] _usbIsWPread = { false, false };
        private static readonly int[] _usbNakReadCount = { 0, 0 };
        /// <summary>
        /// Code number given to the finished Instruction: the second data byte for other frames,
        /// rebuilt from the third and fourth bytes for WP frames once those arrive.
        /// </summary>
        private static readonly ushort[] _usbCodeNumber = { 0, 0 };
        /// <summary>
        /// Expected data byte count of a WP frame (length byte plus 4); zero means no length is
        /// known, so an ETX may end the frame.
        /// </summary>
        private static readonly byte[] _usbInstructionLen = { 0, 0 };

        /// <summary>
        /// deviceIndex must be 0 or 1, because every state list and array holds two entries; any
        /// other value throws. Returns the instructions completed by these bytes, in the order
        /// their frames ended, which may be none.
        /// </summary>
        internal static List<Instruction> ReadBufferBytewise(byte deviceIndex, byte[] data)
        {
            Instruction myInstruction;
            var commands = new List<Instruction>(); //list of commands got from buffer.
            // These locals refer to the same static lists and arrays, so every write below updates
            // the state kept for the next call.
            var InBytes = _inBytes;
            var usbInBytes = _usbInBytes;

            int[] usbRealInByteCount = _usbRealInByteCount;

            byte[] usbCommandByte = _usbCommandByte;
            byte[] usbBytes = _usbBytes;
            bool[] usbIsDlEread = _usbIsDlEread;
            bool[] usbIsStXread = _usbIsStXread;
            bool[] usbIsEtXread = _usbIsEtXread;
            bool[] usbIsData = _usbIsData;
            bool[] usbIsWPread = _usbIsWPread;
            int[] usbNakReadCount = _usbNakReadCount;
            ushort[] usbCodeNumber = _usbCodeNumber;
            byte[] usbInstructionLen = _usbInstructionLen;

            InBytes[deviceIndex].AddRange(data); //sum new recieved data with partial data one after another.
            while (InBytes != null && InBytes[deviceIndex].Count != 0)
            {
                // Each byte is removed before it is handled, so it is never seen twice, even when
                // the loop continues early.
                byte readingByte = InBytes[deviceIndex][0];
                InBytes[deviceIndex].RemoveAt(0);

                if (usbIsDlEread[deviceIndex]) //if last byte was DLE, accept this byte by all means
                {
                    usbIsDlEread[deviceIndex] = false;
                    usbIsData[deviceIndex] = true;
                }
                else
                {
                    // Without a pending DLE, the byte counts as control until a case below marks
                    // it as data.
                    usbIsData[deviceIndex] = false;

                    switch (readingByte) //test what current byte contains
                    {
                        case C_FF: //treated as data
                            usbIsData[deviceIndex] = true;
                            break;
                        case C_STX:
                            // A second STX inside an open frame is data. The first STX discards
                            // everything stored so far, including bytes that arrived before any
                            // STX.
                            if (usbIsStXread[deviceIndex])
                            {
                                usbIsData[deviceIndex] = true;
                            }
                            else
                            {
                                ClearInstructionData();

                                usbIsStXread[deviceIndex] = true;

                                usbNakReadCount[deviceIndex] = 0;

                                // WP mode is cleared here and decided again from the next data
                                // byte, which is the command byte.
                                usbIsWPread[deviceIndex] = false;
                            }
                            break;

                        case C_ETX:
                            // In WP frames, an ETX is also taken as data until at least two bytes
                            // are stored, which keeps the checksum read below in range. Example: a
                            // length byte of 0x02 means the frame needs 6 data bytes, so a 0x03
                            // payload byte arriving as the fifth byte is stored instead of ending
                            // the frame.
                            if ((usbInstructionLen[deviceIndex] == 0 || usbRealInByteCount[deviceIndex] >= usbInstructionLen[deviceIndex])
                            //The instruction length is the data length byte plus command byte, length byte and 2 checksum bytes.
                            //ETX ends the instruction only when the received byte count has reached that length.
                            && (!usbIsWPread[deviceIndex] || usbRealInByteCount[deviceIndex] > 1))
                            {
                                usbIsEtXread[deviceIndex] = true;
                            }
                            else
                            {
                                usbIsData[deviceIndex] = true;
                            }
                            break;

                        case C_DLE: //special situation, after DLE always needs to follow special byte, ignore value of this byte
                            // Inside a WP frame, DLE is plain data; anywhere else it only arms the
                            // escape and is not stored.
                            if (usbIsWPread[deviceIndex])
                            {
                                usbIsData[deviceIndex] = true;
                            }
                            else
                            {
                                usbIsDlEread[deviceIndex] = true;
                            }
                            break;
                        case C_NAK:
                            // Inside an open WP frame, NAK is data. Anywhere else it is emitted at
                            // once as a NAK instruction, and the partly built frame is dropped.
                            if (usbIsWPread[deviceIndex] && usbIsStXread[deviceIndex])
                            {
                                usbIsData[deviceIndex] = true;
                            }
                            else
                            {
                                myInstruction = new Instruction(C_NAK);
                                commands.Add(myInstruction);
                                ClearInstructionData();
                            }
                            break;

                        default: //every other character, if we need to test one, include it here
                            usbIsData[deviceIndex] = true;
                            break;
                    }
                }


                if (usbIsData[deviceIndex])
                {
                    switch (usbRealInByteCount[deviceIndex])
                    {
                        case 0: //first byte is command code
                            usbCommandByte[deviceIndex] = readingByte;

                            // Example: command 0x83 starts a WP frame, while 0x41 and 0xC4 do not.
                            usbIsWPread[deviceIndex] = ((readingByte == C_STX || readingByte >= 0x80) && readingByte != 0xC4);
                            break;

                        case 1: //second byte is data length, is always present
                            // The second byte is taken as the code number first; WP frames replace
                            // it when the third byte arrives.
                            usbCodeNumber[deviceIndex] = readingByte;
                            usbBytes[deviceIndex] = readingByte;

                            if (usbIsWPread[deviceIndex])
                            {
                                // Length bytes from 0xFC up leave the expected length unchanged.
                                // Below that, the sum still fits in a byte (0xFB + 4 = 0xFF).
                                // Example: 0x10 expects 0x14, or 20, data bytes.
                                if (usbBytes[deviceIndex] < 0xFC)
                                {
                                    usbInstructionLen[deviceIndex] = (byte)(usbBytes[deviceIndex] + 4);
                                }
                            }
                            break;

                        default:

                            if (usbIsWPread[deviceIndex])
                            {
                                if (usbRealInByteCount[deviceIndex] < 4)
                                {
                                    switch (usbRealInByteCount[deviceIndex])
                                    {
                                        case 2:
                                            // The third byte becomes the high byte of the code
                                            // number, capped at 3. Example: bytes 0x07 then 0x20
                                            // give 0x0320, and bytes 0x01 then 0x20 give 0x0120.
                                            if (readingByte > 3)
                                            {
                                                usbCodeNumber[deviceIndex] = 0x0300;
                                            }
                                            else
                                            {
                                                usbCodeNumber[deviceIndex] = (ushort)(readingByte << 8);
                                            }
                                            break;

                                        case 3:
                                            usbCodeNumber[deviceIndex] += readingByte;
                                            break;
                                    }

                                }
                            }
                            break;
                    }

                    usbInBytes[deviceIndex].Add(readingByte);

                    usbRealInByteCount[deviceIndex]++;
                }


                // A frame is finished only when both the STX and ETX flags are set; otherwise
                // reading goes on with the next byte.
                if (!usbIsStXread[deviceIndex] || !usbIsEtXread[deviceIndex])
                {
                    continue;
                }


                byte[] cmdChecksum = null;
                int inBytesCount;
                // In a WP frame, the last two stored bytes are the checksum.
                if (usbIsWPread[deviceIndex])
                {
                    inBytesCount = usbInBytes[deviceIndex].Count;
                    cmdChecksum = new byte[2];
                    cmdChecksum[0] = usbInBytes[deviceIndex][inBytesCount - 2];
                    cmdChecksum[1] = usbInBytes[deviceIndex][inBytesCount - 1];
                }

                byte[] cmdData = null; //read command data
                myInstruction = new Instruction(usbCommandByte[deviceIndex]);

                if (usbIsWPread[deviceIndex])
                {
                    if (usbInBytes[deviceIndex] != null)
                    {
                        inBytesCount = usbInBytes[deviceIndex].Count;
                        // The payload is everything between the length byte and the checksum.
                        // Example: stored bytes 83 02 00 05 C1 C2 give data 00 05, checksum C1 C2
                        // and code number 0x0005.
                        cmdData = (inBytesCount > 4) ? new byte[inBytesCount - 4] : new byte[0];
                        System.Array.ConstrainedCopy(usbInBytes[deviceIndex].ToArray(), 2, cmdData, 0, cmdData.Length);
                        myInstruction = new Instruction(usbCommandByte[deviceIndex], usbBytes[deviceIndex], cmdData, cmdChecksum);
                    }
                }
                else if (usbInBytes[deviceIndex] != null)
                {
                    inBytesCount = usbInBytes[deviceIndex].Count;
                    // Other frames keep everything after the command byte as data; a frame holding
                    // only the command byte gets null data.
                    if (inBytesCount >= 2)
                    {
                        cmdData = new byte[inBytesCount - 1];
                        System.Array.ConstrainedCopy(usbInBytes[deviceIndex].ToArray(), 1, cmdData, 0, cmdData.Length);
                    }
                    myInstruction = new Instruction(usbCommandByte[deviceIndex], cmdData);
                }

                myInstruction.CodeNumber = usbCodeNumber[deviceIndex];

                // ClearNakData also resets the expected length, which ClearInstructionData leaves
                // alone, so the next frame starts with no length limit.
                ClearNakData();
                ClearInstructionData();
                commands.Add(myInstruction);
            }

            return commands;

            // Resets the per-frame state of this device only; WP mode, the length byte and the
            // expected length are not touched.
            void ClearInstructionData()
            {
                usbRealInByteCount[deviceIndex] = 0;
                usbInBytes[deviceIndex].Clear();
                usbIsEtXread[deviceIndex] = false;
                usbIsStXread[deviceIndex] = false;
                usbIsDlEread[deviceIndex] = false;
                usbIsData[deviceIndex] = false;

                usbCodeNumber[deviceIndex] = 0;

                usbCommandByte[deviceIndex] = 0;
            }

            void ClearNakData()
            {
                usbNakReadCount[deviceIndex] = 0;
                usbInstructionLen[deviceIndex] = 0;
            }
        }
    }
}
