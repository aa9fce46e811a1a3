/*
 * Exception carrying only a message; the tests expect it for a null device and for sending on a
 * port that isn't there.
 */
using System;

namespace RENSAVIA.UsbDevice.Exceptions
{
    public class LowLevelUsbDeviceException : Exception
    {
        public LowLevelUsbDeviceException(string message) : base(message)
        {
        }
    }
}
