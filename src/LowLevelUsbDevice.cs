/*
 * Frames outgoing instructions for the USB device and parses incoming bytes back into Instruction
 * objects. SendInstruction builds a frame of FF, STX, command, length, data, a two-byte CRC and
 * ETX, and writes it in one call. Incoming data arrives through the device's DataReceived event.
 * The handler reads every available byte and runs it through a byte-by-byte state machine whose
 * state lives in fields, so a frame can span several reads. It then pushes each completed
 * instruction, including bare NAKs, into the shared InstructionQueue that derived classes read
 * replies from.
 */
using System;
using System.Collections.Generic;
using RENSAVIA.UsbDevice.Exceptions;
using Serilog;
using SPORTident;
using SPORTident.Common;
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.UsbDevice.UsbHid;

namespace RENSAVIA.UsbDevice
{
    public class LowLevelUsbDevice : IDisposable
    {
        private const byte C_FF = 0xff;
        private const byte C_STX = 0x02;
        private const byte C_ETX = 0x03;
        private const byte C_DLE = 0x10;
        private const byte C_NAK = 0x15;

        private readonly UsbDevice _usbDevice;
        /// <summary>
        /// Protected so that derived classes can clear it and wait on replies; the receive handler
        /// is its only producer here.
        /// </summary>
        protected readonly InstructionQueue _instructionQueue;

        // The parser's state, kept between reads so that a reply split across them is still parsed.
        private readonly List<byte>[] _usbInBytes = { new List<byte>(), new List<byte>() };
        /// <summary>
        /// All parser state arrays have two slots, but GetInstructionsFromBuffer always uses slot
        /// 0.
        /// </summary>
        private readonly byte[] _usbCommandByte = new byte[2];
        private readonly byte[] _dataLength = new byte[2];
        private readonly bool[] _usbIsDlEread = new bool[2];
        private readonly bool[] _usbIsStXread = new bool[2];
        private readonly bool[] _usbIsEtXread = new bool[2];
        private readonly bool[] _usbIsData = new bool[2];
        private readonly bool[] _usbIsSaCmd = new bool[2];
        private readonly int[] _usbNakReadCount = new int[2];
        private readonly ushort[] _usbCodeNumber = new ushort[2];
        private readonly int[] _usbRealInByteCount = new int[2];
        /// <summary>
        /// Expected frame size for length-framed commands (length byte + 4). While it is non-zero,
        /// it stops a byte with the ETX value from ending the frame early. It is cleared only after
        /// a complete frame, not by ResetInternalUsbData.
        /// </summary>
        private readonly byte[] _usbInstructionLen = new byte[2];

        public bool IsOpen => _usbDevice.IsOpen;

        public LowLevelUsbDevice(DeviceInfo deviceInfo)
        {
            _usbDevice = UsbDeviceFactory.Create(deviceInfo);

            if (_usbDevice == null)
            {
                throw new LowLevelUsbDeviceException("Couldn't detect any USB device.");
            }

            _instructionQueue = new InstructionQueue();
            _usbDevice.DataReceived += HandleUsbDeviceDataReceived;
        }

        public virtual void Dispose()
        {
            _usbDevice.DataReceived -= HandleUsbDeviceDataReceived;
            _usbDevice.Dispose();
        }

        public void Open() => _usbDevice.Open();

        public void Close() => _usbDevice.Close();

        public void SendInstruction(byte commandByte, ICollection<byte> data, string description = "")
        {
            if (!_usbDevice.IsOpen)
            {
                throw new LowLevelUsbDeviceException("Failed to send the instruction with the description: " + description + ". USB device port is not open.");
            }

            List<byte> serialTxList = new List<byte>();

            if (commandByte == 0)
            {
                Log.Error("Failed to send the instruction. Command byte is 0.");
                throw new LowLevelUsbDeviceException("Failed to send the instruction. Command byte is 0.");
            }

            // The length field is one byte, so more than 255 data bytes cannot be framed; null
            // data is sent as length 0.
            if (data != null && data.Count > 255)
            {
                Log.Error("Instruction data count {Count} is bigger than 255.", data.Count);
                throw new LowLevelUsbDeviceException($"Failed to the the instruction. Data count {data.Count} is bigger than 255.");
            }

            byte[] c_ffArray = { C_FF, C_STX };
            byte[] c_etxArray = { C_ETX };

            byte dataLength = data == null ? (byte)0 : (byte)data.Count;

            // The CRC covers the command byte, the length byte and the data, but not the FF, STX
            // or ETX framing bytes.
            List<byte> crc = new List<byte>() { commandByte, dataLength };
            if (data != null && data.Count > 0)
            {
                crc.AddRange(data);
            }

            byte[] checkSum = Helper.CRC_GetAsByteArray(Helper.Crc(crc.ToArray()));

            // Example: command 0xB4 with data 01 02 goes out as FF 02 B4 02 01 02, then the two
            // CRC bytes from Helper, then 03.
            serialTxList.AddRange(c_ffArray);
            serialTxList.Add(commandByte);
            serialTxList.Add(dataLength);
            if (data != null && data.Count > 0)
            {
                serialTxList.AddRange(data);
            }
            serialTxList.AddRange(checkSum);
            serialTxList.AddRange(c_etxArray);

            Log.Debug("Serial data prepared for instruction {Description}.", description);

            SendSerialCmdEx(_usbDevice, serialTxList.ToArray());
        }

        /// <summary>
        /// Write failures are logged with the frame bytes and surfaced as
        /// LowLevelUsbDeviceException.
        /// </summary>
        private static void SendSerialCmdEx(UsbDevice usbDevice, byte[] data)
        {
            Log.Debug("OUT: {Data}", BitConverter.ToString(data));           

            try
            {
                usbDevice.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                Log.Error("Serial data {Data} send failed. {Exception}", BitConverter.ToString(data), ex);
                throw new LowLevelUsbDeviceException($"Serial data {BitConverter.ToString(data)} send failed.");
            }
        }

        /// <summary>
        /// Runs on the thread that raises DataReceived. It reads exactly BytesToRead bytes, parses
        /// them, enqueues each result, and logs and rethrows any failure.
        /// </summary>
        private void HandleUsbDeviceDataReceived(object sender, UsbHidData e)
        {
            try
            {
                int bytesToRead = _usbDevice.BytesToRead;
                byte[] buffer = new byte[bytesToRead];
                _usbDevice.Read(buffer, 0, bytesToRead);
                List<Instruction> instructionsFromBuffer = GetInstructionsFromBuffer(buffer);
                foreach (Instruction instructionFromBuffer in instructionsFromBuffer)
                {
                    Log.Debug("IN: {Data}", BitConverter.ToString(instructionFromBuffer.GetCompleteInstruction(false)));

                    _instructionQueue.TryAdd(instructionFromBuffer);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Processing the data received from the USB device failed. {Exception}", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Consumes data one byte at a time, and the persistent state decides each byte's role. A
        /// byte after DLE is always data, STX opens a frame, ETX closes it once enough bytes are
        /// in, and NAK outside a frame becomes a standalone instruction. Data bytes are appended to
        /// usbInBytes: position 0 is the command byte, position 1 the length, and positions 2 and 3
        /// a code number for length-framed commands. Only the local usbInBuffer is fresh per call;
        /// the locals below alias the fields, so changes persist.
        /// </summary>
        private List<Instruction> GetInstructionsFromBuffer(byte[] data)
        {
            int deviceIndex = 0;
            List<byte>[] usbInBuffer = { new List<byte>(), new List<byte>() };
            List<byte>[] usbInBytes = _usbInBytes;
            byte[] usbCommandByte = _usbCommandByte;
            byte[] dataLength = _dataLength;
            bool[] usbIsDlEread = _usbIsDlEread;
            bool[] usbIsStXread = _usbIsStXread;
            bool[] usbIsEtXread = _usbIsEtXread;
            bool[] usbIsData = _usbIsData;
            bool[] usbIsSaCmd = _usbIsSaCmd;
            int[] usbNakReadCount = _usbNakReadCount;
            ushort[] usbCodeNumber = _usbCodeNumber;
            int[] usbRealInByteCount = _usbRealInByteCount;
            byte[] usbInstructionLen = _usbInstructionLen;

            List<Instruction> retVal = new List<Instruction>();

            usbInBuffer[deviceIndex].AddRange(data);

            #region while
            // The null test never fails here. The loop ends when the byte list is drained, and a
            // frame still open at that point resumes on the next call.
            while (usbInBuffer != null && usbInBuffer[deviceIndex].Count != 0)
            {
                byte dataByte = usbInBuffer[deviceIndex][0];
                usbInBuffer[deviceIndex].RemoveAt(0);

                // The previous byte was DLE, so this one is taken literally as data whatever its
                // value.
                if (usbIsDlEread[deviceIndex])
                {
                    usbIsDlEread[deviceIndex] = false;
                    usbIsData[deviceIndex] = true;
                }
                else
                {
                    usbIsData[deviceIndex] = false;
                    switch (dataByte)
                    {
                        // An FF before STX is stored at position 0, then discarded when the STX
                        // reset clears the collected bytes.
                        case C_FF:
                            usbIsData[deviceIndex] = true;
                            break;
                        case C_STX:
                            // A second STX inside an open frame is data. Otherwise all frame state
                            // is reset and a new frame starts, with the length-framed flag cleared
                            // until the command byte sets it.
                            if (usbIsStXread[deviceIndex])
                            {
                                usbIsData[deviceIndex] = true;
                            }
                            else
                            {
                                ResetInternalUsbData(ref deviceIndex, ref usbInBytes, ref usbIsEtXread, ref usbIsStXread, ref usbIsDlEread,
                                    ref usbIsData,
                                    ref usbCodeNumber, ref usbCommandByte, ref usbRealInByteCount);
                                usbIsStXread[deviceIndex] = true;
                                usbNakReadCount[deviceIndex] = 0;
                                usbIsSaCmd[deviceIndex] = false;
                            }
                            break;
                        case C_ETX:
                            // ETX ends the frame only if the expected length is unknown (0) or has
                            // been reached, and a length-framed command has collected more than
                            // one byte. Example: length 2 gives an expected size of 6, so a 0x03
                            // arriving as the 5th byte (a CRC byte) is kept as data, while a 0x03
                            // after the 6th byte closes the frame.
                            if ((usbInstructionLen[deviceIndex] == 0 || usbRealInByteCount[deviceIndex] >= usbInstructionLen[deviceIndex]) && (!usbIsSaCmd[deviceIndex] || usbRealInByteCount[deviceIndex] > 1))
                            {
                                usbIsEtXread[deviceIndex] = true;
                            }
                            else
                            {
                                usbIsData[deviceIndex] = true;
                            }

                            break;
                        case C_DLE:
                            // For length-framed commands DLE is plain data; only other commands
                            // use it as an escape.
                            if (usbIsSaCmd[deviceIndex])
                            {
                                usbIsData[deviceIndex] = true;
                            }
                            else
                            {
                                usbIsDlEread[deviceIndex] = true;
                            }

                            break;
                        case C_NAK:
                            // Inside an open length-framed frame NAK is data. Elsewhere it yields
                            // a NAK instruction and drops any partial frame.
                            if (usbIsSaCmd[deviceIndex] && usbIsStXread[deviceIndex])
                            {
                                usbIsData[deviceIndex] = true;
                            }
                            else
                            {
                                Instruction nakInstruction = new Instruction(C_NAK);
                                retVal.Add(nakInstruction);
                                ResetInternalUsbData(ref deviceIndex, ref usbInBytes, ref usbIsEtXread, ref usbIsStXread, ref usbIsDlEread,
                                    ref usbIsData,
                                    ref usbCodeNumber, ref usbCommandByte, ref usbRealInByteCount);
                            }
                            break;
                        default:

                            usbIsData[deviceIndex] = true;
                            break;
                    }
                }
                if (usbIsData[deviceIndex])
                {
                    switch (usbRealInByteCount[deviceIndex])
                    {
                        case 0:
                            usbCommandByte[deviceIndex] = dataByte;
                            // Command bytes of 0x80 and above, other than 0xC4, or an STX taken as
                            // data, mark a length-framed command whose frame ends with a two-byte
                            // CRC.
                            usbIsSaCmd[deviceIndex] = dataByte == C_STX || (dataByte >= 0x80 && dataByte != 0xc4);

                            break;
                        case 1:
                            // Commands that are not length-framed keep the length byte as their
                            // code number; length-framed ones overwrite it from positions 2 and 3.
                            usbCodeNumber[deviceIndex] = dataByte;
                            dataLength[deviceIndex] = dataByte;                            

                            // Example: length 10 sets an expected frame size of 14 (command,
                            // length, 10 data bytes, 2 CRC bytes). Lengths of 252 and above are
                            // not recorded, because length + 4 would pass 255.
                            if (usbIsSaCmd[deviceIndex] && dataLength[deviceIndex] < 252)
                            {
                                usbInstructionLen[deviceIndex] = (byte)(dataLength[deviceIndex] + 4);
                            }
                            break;
                        default:
                            {
                                if (usbIsSaCmd[deviceIndex] && usbRealInByteCount[deviceIndex] < 4)
                                {
                                    switch (usbRealInByteCount[deviceIndex])
                                    {
                                        case 2:
                                            // The code number is the big-endian pair at positions
                                            // 2 and 3: for example, 01 B9 gives 0x01B9 (441). A
                                            // high byte above 3 is replaced by 0x300, so 05 10
                                            // gives 0x0310.
                                            if (dataByte > 3)
                                            {
                                                usbCodeNumber[deviceIndex] = 0x300;
                                            }
                                            else
                                            {
                                                usbCodeNumber[deviceIndex] = (ushort)(dataByte << 8);
                                            }
                                            break;
                                        case 3:
                                            usbCodeNumber[deviceIndex] += dataByte;
                                            break;
                                    }
                                }
                                break;
                            }
                    }
                    usbInBytes[deviceIndex].Add(dataByte);
                    usbRealInByteCount[deviceIndex]++;
                }

                if ((!usbIsStXread[deviceIndex])
                    || (!usbIsEtXread[deviceIndex])) //  EXAKT STX wurde mit einem ETX abgeschlossen?
                    continue;

                // For length-framed commands, the last two collected bytes are the CRC.
                byte[] crc = null;
                if (usbIsSaCmd[deviceIndex])
                {
                    int size = usbInBytes[deviceIndex].Count;
                    crc = new byte[2];
                    crc[0] = usbInBytes[deviceIndex][size - 2];
                    crc[1] = usbInBytes[deviceIndex][size - 1];
                }

                byte[] instructionBytes = null;
                Instruction instruction = new Instruction(usbCommandByte[deviceIndex]);
                if (usbIsSaCmd[deviceIndex] && usbInBytes[deviceIndex] != null)
                {
                    int size = usbInBytes[deviceIndex].Count;
                    // The payload is everything between the length byte and the CRC: the collected
                    // size minus the command, length and two CRC bytes. For example, 6 bytes yield
                    // 2, and 4 or fewer yield an empty array.
                    instructionBytes = size <= 4 ? new byte[0] : new byte[size - 4];
                    Array.ConstrainedCopy(usbInBytes[deviceIndex].ToArray(), 2, instructionBytes, 0, instructionBytes.Length);

                    instruction = new Instruction(usbCommandByte[deviceIndex], dataLength[deviceIndex], instructionBytes, crc);
                }
                else if (usbInBytes[deviceIndex] != null)
                {
                    int size = usbInBytes[deviceIndex].Count;
                    // Other commands keep every byte after the command byte as payload, or null
                    // when only the command byte was collected.
                    if (size >= 2)
                    {
                        instructionBytes = new byte[size - 1];
                        Array.ConstrainedCopy(usbInBytes[deviceIndex].ToArray(), 1, instructionBytes, 0, instructionBytes.Length);
                    }
                    instruction = new Instruction(usbCommandByte[deviceIndex], instructionBytes);
                }
                instruction.CodeNumber = usbCodeNumber[deviceIndex];

                // Both resets run before the instruction is added, which leaves the parser ready
                // for the next frame within the same buffer.
                ResetNackCount(ref deviceIndex, ref usbNakReadCount, ref usbInstructionLen);
                ResetInternalUsbData(ref deviceIndex, ref usbInBytes, ref usbIsEtXread, ref usbIsStXread, ref usbIsDlEread,
                    ref usbIsData,
                    ref usbCodeNumber, ref usbCommandByte, ref usbRealInByteCount);
                retVal.Add(instruction);
            }

            #endregion

            return retVal;
        }

        /// <summary>
        /// Clears the per-frame state of one slot; the NAK count and expected frame size are left
        /// for ResetNackCount. The ref parameters only ever receive the field arrays, so the
        /// changes land in the fields.
        /// </summary>
        private static void ResetInternalUsbData(ref int deviceIndex, ref List<byte>[] usbInBytes,
                                                 ref bool[] usbIsEtXread,
                                                 ref bool[] usbIsStXread, ref bool[] usbIsDlEread,
                                                 ref bool[] usbIsData,
                                                 ref ushort[] usbCodeNumber, ref byte[] usbCommandByte,
                                                 ref int[] usbRealInByteCount)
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

        private static void ResetNackCount(ref int deviceIndex, ref int[] usbNakReadCount,
                                           ref byte[] usbInstructionLen)
        {
            usbNakReadCount[deviceIndex] = 0;
            usbInstructionLen[deviceIndex] = 0;
        }
    }
}
