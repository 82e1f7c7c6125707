/*
 * Marker search kinds, with None as zero followed by Max, Min, Mean and Ripple.
 */
namespace DraroVia
{
    public enum MarkerSearchModeEnum
    {
        None = 0,
        Max,
        Min,
        Mean,
        Ripple,
    }
}
