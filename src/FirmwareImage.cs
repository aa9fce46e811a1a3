/*
 * Splits a firmware file into numbered packages for transfer and adds a final package that carries
 * the CRC of the whole file. The constructor reads the file once, rejects files over 65535 bytes,
 * and works out NumberOfPackages from the file length and the package size. GetNextFirmwarePackage
 * is then called with indices 0 through NumberOfPackages, and the last index yields the CRC
 * package instead of data. Every data package sent is also appended to a running list, so that its
 * CRC can be logged beside the file's CRC when the last package is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RENSAVIA.UsbDevice.Exceptions;
using RENSAVIA.UsbDevice.Utils;
using Serilog;

namespace RENSAVIA.UsbDevice
{
    internal sealed class FirmwareImage
    {
        private byte[] _bytes;
        private readonly byte _packageSize;
        private List<byte> _sentFirmwarePackage;

        public ushort NumberOfPackages { get; private set; }

        public FirmwareImage(string fileAbsolutePath, byte packageSize)
        {
            // Must be set before ReadFirmwareImage runs, because that method divides by it to
            // count the packages.
            _packageSize = packageSize;
            ReadFirmwareImage(fileAbsolutePath);
            _sentFirmwarePackage = new List<byte>();
        }

        /// <summary>
        /// Each package starts with the index and the total count, two bytes each in BitConverter's
        /// platform byte order, so a data package holds at most 4 + _packageSize bytes.
        /// </summary>
        public List<byte> GetNextFirmwarePackage(ushort packageIndex)
        {
            List<byte> fwPackage = new List<byte>();

            fwPackage.AddRange(BitConverter.GetBytes(packageIndex));
            fwPackage.AddRange(BitConverter.GetBytes(NumberOfPackages));

            if (packageIndex == NumberOfPackages) // last package
            {
                Log.Debug("Original binary CRC: {OriginalCRC}, transfered data CRC: {TransferedCRC}",
                    BitConverter.ToString(CrcCcitt.CRC_GetAsByteArray(CrcCcitt.GetCrc(_bytes))),
                    CrcCcitt.CRC_GetAsByteArray(CrcCcitt.GetCrc(_sentFirmwarePackage.ToArray())));
                fwPackage.AddRange(CrcCcitt.CRC_GetAsByteArray(CrcCcitt.GetCrc(_bytes)));
            }
            else // else not last package
            {
                // Tail case: with size 52 and a 120-byte file, index 2 gives 104 + 52 = 156, which
                // is at least 120, so only the remaining 16 bytes are copied. The last block of a
                // file whose length is an exact multiple of the size also lands here.
                if (packageIndex * _packageSize + _packageSize >= _bytes.Length)
                {
                    byte[] tempBytes = new byte[_bytes.Length - (packageIndex * _packageSize)];
                    Array.ConstrainedCopy(_bytes, packageIndex * _packageSize, tempBytes, 0, tempBytes.Length);
                    // Appended on every call, so the list matches the file only if each data index
                    // is requested once and in order.
                    _sentFirmwarePackage.AddRange(tempBytes);
                    fwPackage.AddRange(tempBytes);
                }
                else
                {
                    byte[] tempBytes = new byte[_packageSize];
                    Array.ConstrainedCopy(_bytes, packageIndex * _packageSize, tempBytes, 0, _packageSize);
                    _sentFirmwarePackage.AddRange(tempBytes);
                    fwPackage.AddRange(tempBytes);
                }
            }

            return fwPackage;
        }

        private void ReadFirmwareImage(string fileAbsolutePath)
        {
            if (!File.Exists(fileAbsolutePath))
            {
                Log.Error("The firmware file at {Path} could not be found.", fileAbsolutePath);
                throw new SaUsbDeviceException($"The firmware file at {fileAbsolutePath} could not be found.");
            }

            FileInfo fileInfo = new FileInfo(fileAbsolutePath);

            long fileBytesCount;
            try
            {
                fileBytesCount = fileInfo.Length;
            }
            catch (Exception ex)
            {
                Log.Error("Getting the size of the firmware file at {Path} failed. {Exception}", fileAbsolutePath, ex);
                throw new SaUsbDeviceException($"Getting the size of the firmware file at {fileAbsolutePath} failed.");
            }

            if (fileBytesCount > ushort.MaxValue)
            {
                Log.Error("The firmware file at {Path} is larger than {MaxValue} bytes.", fileAbsolutePath, ushort.MaxValue);
                throw new SaUsbDeviceException($"The firmware file at {fileAbsolutePath} is larger than {ushort.MaxValue} bytes.");
            }

            // Decimal division gives an exact ceiling: for example, 120 bytes / 52 = 2.31, which
            // becomes 3 packages. The 65535-byte cap checked above keeps the result within a
            // ushort.
            NumberOfPackages = (ushort)Math.Ceiling((decimal)fileBytesCount / _packageSize);

            try
            {
                _bytes = File.ReadAllBytes(fileAbsolutePath);
            }
            catch (Exception ex)
            {
                Log.Error("Reading the firmware file at {Path} failed. {Exception}", fileAbsolutePath, ex);
                throw new SaUsbDeviceException($"Reading the firmware file at {fileAbsolutePath} failed.");
            }
        }
    }
}
