// Stand-in for a SmartAccess reader, which can't be plugged in here. It opens a pseudo-terminal, adds its line to the
// device list (sa-standin-devices in the temp folder) as an SA3 COM port or an SA2 HID device, and answers the
// reader protocol on it from a 512-byte memory: SDATA_READ, SDATA_WRITE and FIRMWARE_WRITE, NAK for a frame whose
// CRC is wrong. It checks a downloaded firmware's CRC itself and presents cards when asked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SPORTident.Common;

namespace SaReaderStandIn
{
    public sealed class SaReader : IDisposable
    {
        public static readonly string DeviceListPath = Path.Combine(Path.GetTempPath(), "sa-standin-devices");

        private const byte C_STX = 0x02;
        private const byte C_ETX = 0x03;
        private const byte C_NAK = 0x15;
        private const byte CARD_DETECTED = 0xA8;
        private const byte SDATA_READ = 0xB1;
        private const byte SDATA_WRITE = 0xB2;
        private const byte FIRMWARE_WRITE = 0xB4;
        private const byte C_CRC_OK = 0x02;
        private const byte C_CRC_FAIL = 0x00;
        private const int MEMORY_SIZE = 512;
        private const int SW_VERSION_ADDRESS = 5;
        private const int CARD_FAMILY_ADDRESS = 441;
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        private readonly int _master;
        private readonly int _slave;
        private readonly Thread _serveThread;
        private readonly object _writeLock = new object();
        private readonly List<byte> _received = new List<byte>();
        private readonly List<byte> _firmware = new List<byte>();
        private volatile bool _stopped;

        public byte[] Memory { get; } = Enumerable.Repeat((byte)0xFF, MEMORY_SIZE).ToArray();

        public string PortName { get; }

        public string DeviceListLine { get; }

        public byte[] Firmware => _firmware.ToArray();

        /// <summary>
        /// False makes the reader read frames and answer none.
        /// </summary>
        public bool Answering { get; set; } = true;

        public SaReader(string serial, string version, bool hid)
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                throw new IOException($"Could not open a pseudo-terminal, error {Marshal.GetLastWin32Error()}.");
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));

            // Held open so that the master side reads even while no one has the port open, and kept raw so that
            // nothing is echoed back.
            _slave = open(PortName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, 0, termios);

            Encoding.ASCII.GetBytes(version, 0, 3, Memory, SW_VERSION_ADDRESS);
            DeviceListLine = hid
                ? $@"HID\VID_10C4&PID_EA80\{serial}|{PortName}|USB Input Device|"
                : $@"USB\VID_0483&PID_5740\{serial}|{PortName}|USB Serial Device|SmartAccess Virtual ComPort";
            File.AppendAllText(DeviceListPath, DeviceListLine + "\n");

            _serveThread = new Thread(Serve) { IsBackground = true };
            _serveThread.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            write(_slave, new byte[] { 0 }, 1);  // wakes the serving thread
            _serveThread.Join();
            close(_slave);
            close(_master);
            if (File.Exists(DeviceListPath))
            {
                File.WriteAllLines(DeviceListPath, File.ReadAllLines(DeviceListPath).Where(line => line != DeviceListLine));
            }
        }

        /// <summary>
        /// Presents a card: 8 id bytes, 4 zero bytes and the family, by default the one in memory.
        /// </summary>
        public void PresentCard(byte[] cardId, byte? cardFamily = null)
        {
            Send(CARD_DETECTED, cardId.Concat(new byte[4]).Concat(new[] { cardFamily ?? Memory[CARD_FAMILY_ADDRESS] }).ToArray());
        }

        /// <summary>
        /// Sends a frame to the host in one write: STX CMD LEN DATA CRC_HI CRC_LO ETX.
        /// </summary>
        public void Send(byte command, byte[] data)
        {
            byte[] crcInput = new[] { command, (byte)data.Length }.Concat(data).ToArray();
            Write(new[] { C_STX }.Concat(crcInput).Concat(Helper.CRC_GetAsByteArray(Helper.Crc(crcInput))).Concat(new[] { C_ETX }).ToArray());
        }

        public void Write(byte[] bytes)
        {
            lock (_writeLock)
            {
                write(_master, bytes, bytes.Length);
            }
        }

        private void Serve()
        {
            var buffer = new byte[4096];
            while (!_stopped)
            {
                int count = (int)read(_master, buffer, buffer.Length);
                if (count <= 0)
                {
                    Thread.Sleep(50);
                    continue;
                }
                _received.AddRange(buffer.Take(count));
                while (TryTakeFrame(out byte command, out byte[] data, out bool crcOk))
                {
                    if (!Answering)
                    {
                        continue;
                    }
                    if (crcOk)
                    {
                        Answer(command, data);
                    }
                    else
                    {
                        Write(new[] { C_NAK });
                    }
                }
            }
        }

        // A frame from the host: [FF] STX CMD LEN DATA CRC_HI CRC_LO ETX; bytes before the STX are skipped.
        private bool TryTakeFrame(out byte command, out byte[] data, out bool crcOk)
        {
            command = 0;
            data = null;
            crcOk = false;
            int start = _received.IndexOf(C_STX);
            _received.RemoveRange(0, start < 0 ? _received.Count : start);
            if (_received.Count < 3 || _received.Count < _received[2] + 6)
            {
                return false;
            }

            int length = _received[2];
            byte[] frame = _received.Take(length + 6).ToArray();
            _received.RemoveRange(0, frame.Length);
            command = frame[1];
            data = frame.Skip(3).Take(length).ToArray();
            byte[] crc = Helper.CRC_GetAsByteArray(Helper.Crc(frame.Skip(1).Take(length + 2).ToArray()));
            crcOk = crc[0] == frame[length + 3] && crc[1] == frame[length + 4] && frame[length + 5] == C_ETX;
            return true;
        }

        private void Answer(byte command, byte[] data)
        {
            int address = data.Length >= 2 ? data[0] | data[1] << 8 : 0;
            switch (command)
            {
                case SDATA_READ:
                    int count = Math.Min(data[2], MEMORY_SIZE - address);
                    Send(SDATA_READ, data.Take(2).Concat(Memory.Skip(address).Take(count)).ToArray());
                    break;
                case SDATA_WRITE:
                    Array.Copy(data, 2, Memory, address, data.Length - 2);
                    Send(SDATA_WRITE, data.Take(2).ToArray());
                    break;
                case FIRMWARE_WRITE:
                    int packageIndex = address;
                    int packageCount = data[2] | data[3] << 8;
                    if (packageIndex == 0)
                    {
                        _firmware.Clear();
                    }
                    if (packageIndex != packageCount)
                    {
                        _firmware.AddRange(data.Skip(4));
                        Send(FIRMWARE_WRITE, data.Take(4).ToArray());
                        break;
                    }
                    ushort crc = CrcCcitt(_firmware);
                    bool crcOk = data[4] == crc >> 8 && data[5] == (crc & 0xFF);
                    Send(FIRMWARE_WRITE, data.Take(4).Concat(new[] { crcOk ? C_CRC_OK : C_CRC_FAIL }).ToArray());
                    break;
            }
        }

        // CRC-16/CCITT, polynomial 0x1021, start value 0xFFFF, a byte at a time.
        private static ushort CrcCcitt(IEnumerable<byte> bytes)
        {
            ushort crc = 0xFFFF;
            foreach (byte value in bytes)
            {
                int x = (crc >> 8) ^ value;
                x ^= x >> 4;
                crc = (ushort)((crc << 8) ^ (x << 12) ^ (x << 5) ^ x);
            }
            return crc;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern nint write(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern int close(int fd);
    }
}
