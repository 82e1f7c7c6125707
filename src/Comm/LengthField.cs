/*
 * Widths of a length prefix field, where each member's value equals its byte count.
 */
namespace DraroVia.Comm
{
    public enum LengthField
    {
        OneByte = 1,
        TwoBytes = 2,
        FourBytes = 4,
        EigthBytes = 8,
    }
}
