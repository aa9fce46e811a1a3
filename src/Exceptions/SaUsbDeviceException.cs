/*
 * Exception carrying only a message, thrown for example when a reply is not SDATA_READ.
 */
using System;

namespace RENSAVIA.UsbDevice.Exceptions
{
    public class SaUsbDeviceException : Exception
    {
        public SaUsbDeviceException(string message) : base(message)
        {
        }
    }
}
