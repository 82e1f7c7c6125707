/*
 * TouchStone parameter kinds S, Y, Z, H and G, with S as zero.
 */
namespace DraroVia
{
    public enum TouchStoneParameter
    {
        S = 0,
        Y,
        Z,
        H,
        G,
    }
}
