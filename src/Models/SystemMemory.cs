/*
 * Values parsed from the reader's system memory; only the software version is read.
 */
namespace RENSAVIA.UsbDevice.Models
{
    public class SystemMemory
    {
        public string SiSwVersion { get; set; }
    }
}
