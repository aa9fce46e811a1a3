/*
 * Event payload of a firmware download: its stage and the percentage reported.
 */
namespace RENSAVIA.UsbDevice.Models
{
    public class FirmwareDownloadState
    {
        public DownloadState State { get; set; }

        public int Percentage { get; set; }
    }
}
