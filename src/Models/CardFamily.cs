/*
 * Card families a reader can be set to look for; LfHts is the only one.
 */
namespace RENSAVIA.UsbDevice.Models
{
    public enum CardFamily
    {
        LfHts
    }
}
