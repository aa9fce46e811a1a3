// Stand-in for SPORTident's SDK (SPORTident.Communication.UsbDevice.UsbHid), which no package registry serves.
// Only the members that RENSAVIA.UsbDevice calls. The enum values are those of System.IO.Ports,
// onto which the UsbHidDevice stand-in maps them.
using System;

namespace SPORTident.Communication.UsbDevice.UsbHid
{
    public class UsbHidData : EventArgs
    {
    }

    public enum UsbHidParity
    {
        None = 0
    }

    public enum UsbHidStopBits
    {
        One = 1
    }

    public enum UsbHidHandshake
    {
        None = 0
    }
}
