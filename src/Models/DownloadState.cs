/*
 * Stages of a firmware download; the example program treats only Success as a good end.
 */
namespace RENSAVIA.UsbDevice.Models
{
    public enum DownloadState
    {
        Idle,
        InProgress,
        Success,
        Error
    }
}
