/*
 * Adds request-and-reply operations for the adapter on top of the framed transport. Each operation
 * clears the instruction queue, sends one instruction and waits up to 1500 ms for the reply that
 * the receive handler enqueues. Firmware download walks a FirmwareImage package by package and
 * checks that every reply echoes the block just sent. It then reads the device's CRC verdict from
 * the reply to the final package and reports progress through one shared FirmwareDownloadState
 * object. Card detection instead waits without limit for a matching detection message.
 */
using System;
using System.Collections.Generic;
using RENSAVIA.UsbDevice.Exceptions;
using RENSAVIA.UsbDevice.Models;
using Serilog;
using SPORTident;
using SPORTident.Common;
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.UsbDevice.UsbHid;

namespace RENSAVIA.UsbDevice
{
    /// <summary>
    /// USB functionality for SIAC-Adapter(SiA-C).
    /// </summary>
    public sealed class SaUsbDevice : LowLevelUsbDevice
    {
        /// <summary>
        /// 52 data bytes plus the 4-byte index and count header keeps each firmware instruction
        /// well under the 255-byte data limit of SendInstruction.
        /// </summary>
        internal const byte FIRMWARE_UPDATE_PACKAGE_SIZE = 52;
        internal const byte C_CRC_OK = 0x02;
        /// <summary>
        /// 180, 178 and 168 are all at least 0x80 and not 0xC4, so the parser treats replies with
        /// these command bytes as length-framed with a CRC.
        /// </summary>
        internal const byte FIRMWARE_WRITE = 180;
        internal const byte SDATA_WRITE = 178;
        internal const byte DRIVER_CARD_DETECTED = 168;
        private const int DEVICE_REPLY_TIMEOUT_MS = 1500;
        private const ushort SYSMEM_CURRENT_CARD_FAMILY = 441;

        public event EventHandler<FirmwareDownloadState> FirmwareDownloaderStateChanged;

        private readonly FirmwareDownloadState _firmwareDownloaderState = new FirmwareDownloadState
        {
            State = DownloadState.Idle,
            Percentage = 0,
        };

        public SaUsbDevice(DeviceInfo deviceInfo) : base(deviceInfo)
        {
        }

        public string GetFirmwareVersion()
        {
            // Clearing first means the next instruction taken is treated as the reply, whatever
            // its command byte.
            _instructionQueue.Clear();
            List<byte> data = new List<byte>();
            // The payload is the address from SystemMemoryReader in BitConverter byte order,
            // followed by the byte 64, sent as an SDATA_READ.
            data.AddRange(BitConverter.GetBytes(SystemMemoryReader.SYSMEM_SETTINGS));
            data.Add(64);
            SendInstruction(SystemMemoryReader.SDATA_READ, data.ToArray(), "Read system memory.");
            if (_instructionQueue.TryTake(out Instruction instruction, DEVICE_REPLY_TIMEOUT_MS))
            {
                SystemMemory systemMemory = SystemMemoryReader.GetSystemMemory(instruction);
                return systemMemory.SiSwVersion;
            }
            else
            {
                throw new SaUsbDeviceException($"Failed to get the firmware version. Did not receive any instruction from the reader for {DEVICE_REPLY_TIMEOUT_MS} ms.");
            }
        }

        public void DownloadFirmware(string fileAbsolutePath)
        {
            // Only an InProgress state blocks a new download; after Success or Error another one
            // may start.
            if (_firmwareDownloaderState.State == DownloadState.InProgress)
            {
                Log.Information("There is already an ongoing firmware download process.");
                return;
            }

            try
            {
                OnDownloaderStateChanged(DownloadState.InProgress, 0);
                _instructionQueue.Clear();

                ushort blockNumber = 0;
                FirmwareImage firmwareImage = new FirmwareImage(fileAbsolutePath, FIRMWARE_UPDATE_PACKAGE_SIZE);
                byte crcOk = 0x00;
                // Runs NumberOfPackages + 1 times: indices 0 to N-1 carry data and index N carries
                // the file CRC.
                while (blockNumber <= firmwareImage.NumberOfPackages)
                {
                    List<byte> pkg = firmwareImage.GetNextFirmwarePackage(blockNumber);
                    blockNumber++;

                    // give state update to gui.
                    OnDownloaderStateChanged(DownloadState.InProgress, (blockNumber * 100) / firmwareImage.NumberOfPackages);
                   
                    SendInstruction(FIRMWARE_WRITE, pkg.ToArray(), $"Write firmware: Sent package {blockNumber}/{firmwareImage.NumberOfPackages}");
                    // A missing reply within 1500 ms aborts the whole download; no package is
                    // retried.
                    if (!_instructionQueue.TryTake(out Instruction instruction, DEVICE_REPLY_TIMEOUT_MS))
                    {
                        throw new SaUsbDeviceException($"Did not receive any instruction from the reader for {DEVICE_REPLY_TIMEOUT_MS} ms. Aborting firmware download.");
                    }

                    if (instruction.CommandByte != FIRMWARE_WRITE)
                    {
                        throw new SaUsbDeviceException($"Unexpected instruction received: {instruction.CommandByte}");
                    }

                    // The reply echoes the block index little-endian in its first two data bytes,
                    // and it must equal the index just sent.
                    ushort blockNumberReceived = (ushort)((instruction.Data[1] << 8) + instruction.Data[0]);
                    if (blockNumberReceived != blockNumber - 1)
                    {
                        Log.Error(
                            "Got instruction FIRMWARE_WRITE, expected confirmation for block {ExpectedBlock},but received confirmation for block {ReceivedBlock}. Aborting!",
                            $"0x{blockNumber - 1:X4}", $"0x{blockNumberReceived:X4}");
                        throw new SaUsbDeviceException($"Got instruction FIRMWARE_WRITE, expected confirmation for block 0x{blockNumber - 1:X4}," +
                            $"but received confirmation for block 0x{blockNumberReceived:X4}. Aborting!");
                    }

                    // crcOk is set only from the reply to the CRC package, at data byte 4, and is
                    // compared with C_CRC_OK after the loop.
                    if (blockNumber > firmwareImage.NumberOfPackages)
                    {
                        crcOk = instruction.Data[4];
                    }
                }

                // A CRC mismatch is reported through the Error state but does not throw, unlike
                // the failures inside the loop.
                if (crcOk != C_CRC_OK)
                {
                    Log.Error("Got instruction FIRMWARE_WRITE, Last block send, reader replied CRC fail." +
                        "Seems like the firmware was NOT loaded successfully.");

                    OnDownloaderStateChanged(DownloadState.Error, 100);
                }
                else
                {
                    Log.Information("Got instruction FIRMWARE_WRITE, Last block send, reader replied CRC ok." +
                        "Seems like the firmware was loaded successfully.");

                    OnDownloaderStateChanged(DownloadState.Success, 100);
                }
            }
            catch (Exception ex)
            {
                // The percentage keeps the last progress value, so handlers can tell how far the
                // download got.
                OnDownloaderStateChanged(DownloadState.Error);
                throw ex;
            }
        }

        /// <summary>
        /// Both overloads change the same state object and pass that instance to handlers, so a
        /// handler that keeps the reference will see later updates.
        /// </summary>
        private void OnDownloaderStateChanged(DownloadState state, int percentage)
        {
            _firmwareDownloaderState.State = state;
            _firmwareDownloaderState.Percentage = percentage;
            FirmwareDownloaderStateChanged?.Invoke(this, _firmwareDownloaderState);
        }

        private void OnDownloaderStateChanged(DownloadState state)
        {
            _firmwareDownloaderState.State = state;
            FirmwareDownloaderStateChanged?.Invoke(this, _firmwareDownloaderState);
        }

        public void SetCardFamily(CardFamily cardFamily)
        {
            _instructionQueue.Clear();
            List<byte> data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(SYSMEM_CURRENT_CARD_FAMILY));
            // The payload is the two-byte address from BitConverter followed by the family value
            // as one byte.
            data.Add((byte)cardFamily);
            SendInstruction(SDATA_WRITE, data.ToArray(), $"Write card family {cardFamily}");
            // A reply with another command byte leads to the same exception as no reply at all.
            if (_instructionQueue.TryTake(out Instruction instruction, DEVICE_REPLY_TIMEOUT_MS) && instruction.CommandByte == SDATA_WRITE)
            {
                // receive memory address from card family response
                ushort addressReceived = (ushort)((instruction.Data[1] << 8) + instruction.Data[0]);
                // The address is read little-endian from data bytes 0 and 1: for example, 441
                // arrives as B9 01.
                if (addressReceived != SYSMEM_CURRENT_CARD_FAMILY)
                {
                    throw new SaUsbDeviceException($"USB :: Failed to set the card family {cardFamily}. Got instruction SDATA_WRITE," +
                        $" expected memory from block 0x{SYSMEM_CURRENT_CARD_FAMILY:X2}," +
                        $" but received memory from block 0x{addressReceived:X2}.");
                }

                Log.Debug("USB :: Device card family set successfully: {CardFamily}", cardFamily);
            }
            else
            {
                throw new SaUsbDeviceException($"Failed to set the card family {cardFamily}. Did not receive any instruction from the reader for {DEVICE_REPLY_TIMEOUT_MS} ms.");
            }
        }

        /// <summary>
        /// Blocks until a matching card is seen, with no overall timeout. Queue timeouts, other
        /// instructions, invalid ids and other families all loop again. Only a payload whose length
        /// is neither 8 nor 13 ends the wait, with an exception.
        /// </summary>
        public void WaitUntilDriverCardIsDetected(CardFamily cardFamily)
        {
#pragma warning disable S2190 // Loops and recursions should not be infinite
            _instructionQueue.Clear();
            while (true)
            {
                if (_instructionQueue.TryTake(out Instruction instruction, DEVICE_REPLY_TIMEOUT_MS))
                {
                    if (instruction.CommandByte != DRIVER_CARD_DETECTED)
                    {
                        continue;
                    }

                    if (instruction.Data.Length != 8 && instruction.Data.Length != 13)
                    {
                        throw new SaUsbDeviceException($"Failed to detect the card family {cardFamily}. Got instruction CARD_DETECTED, expected 8 or 13 bytes payload," +
                            $"but received {instruction.Data.Length} bytes.");
                    }

                    byte[] cardIdBytes = new byte[8];
                    // With an 8-byte payload the family byte stays 0, so only a family whose value
                    // is 0 can match.
                    byte cardFamilyByte = 0;
                    Array.ConstrainedCopy(instruction.Data, 0, cardIdBytes, 0, 8);

                    if (instruction.Data.Length == 13)
                    {
                        cardFamilyByte = instruction.Data[12];
                    }

                    if (!IsValidCardId(cardFamily, cardIdBytes))
                    {
                        continue; // try again
                    }
                    else if ((byte)cardFamily != cardFamilyByte)
                    {
                        Log.Debug("Invalid card family detected. Detected card family byte is {DetectedCardFamilyByte} however," +
                            "expected card family byte is {ExpectedCardFamilyByte}. Ignoring.",
                            cardFamilyByte, (byte)cardFamily);
                        continue; // try again
                    }
                    else
                    {
                        break;
                    }
                }
            }
#pragma warning restore S2190 // Loops and recursions should not be infinite
        }

        /// <summary>
        /// Rejects ids equal to one of the listed patterns, the third only for LfHts; any other id
        /// passes.
        /// </summary>
        private static bool IsValidCardId(CardFamily cardFamily, byte[] cardIdBytes)
        {
            if (Helper.ArraysEqual(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 }, cardIdBytes))
            {
                Log.Debug("Empty card id received 00-00-00-00-00-00-00-00, ignoring");
                return false;
            }
            else if (Helper.ArraysEqual(new byte[] { 0x26, 0x26, 0x26, 0x26, 0x26, 0x26, 0x26, 0x26 }, cardIdBytes))
            {
                Log.Debug("Invalid card id 26-26-26-26-26-26-26-26 received, ignoring");
                return false;
            }
            else if (cardFamily == CardFamily.LfHts &&
                Helper.ArraysEqual(new byte[] { 0xff, 0xff, 0xff, 0xff, 0x00, 0x00, 0x00, 0x00 }, cardIdBytes))
            {
                Log.Debug("Invalid card id FF-FF-FF-FF-00-00-00-00 received, ignoring");
                return false;
            }

            return true;
        }
    }
}
