/*
 * A byte-sized two-state digital value, with OFF as 0 and ON as 1.
 */
namespace DraroVia
{
    public enum DIO : byte
    {
        OFF = 0,
        ON = 1,
    }
}
