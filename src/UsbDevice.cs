/*
 * Common shape of a reader transport: subclasses supply open, close, raw reads and writes and the
 * byte count, and call the protected raisers to fire DataReceived and Disconnected. Callers get
 * one API whether the bytes travel over a serial port or a HID channel.
 */
using System;
using SPORTident.Communication.UsbDevice;
using SPORTident.Communication.UsbDevice.UsbHid;

namespace RENSAVIA.UsbDevice
{
    /// <summary>
    /// A connected SmartAccess reader, whichever transport (HID or COM) it is reached through.
    /// </summary>
    internal abstract class UsbDevice : IDisposable
    {
        public event EventHandler<UsbHidData> DataReceived;

        public event EventHandler Disconnected;

        public abstract DeviceInfo DeviceInfo { get; }

        public abstract bool IsOpen { get; }

        public abstract int BytesToRead { get; }

        public abstract void Open();

        public abstract void Close();

        public abstract void Write(byte[] buffer, int offset, int count);

        public abstract int Read(byte[] buffer, int offset, int count);

        public abstract void Dispose();

        protected void OnDataReceived(UsbHidData e)
        {
            // Does nothing when no one subscribes; handlers run on whichever thread the subclass
            // raises from.
            DataReceived?.Invoke(this, e);
        }

        protected void OnDisconnected(EventArgs e)
        {
            Disconnected?.Invoke(this, e);
        }
    }
}
