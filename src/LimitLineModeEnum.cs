/*
 * Limit line direction, either Upper or Lower, with None as the last value.
 */
namespace DraroVia
{
    public enum LimitLineModeEnum
    {
        Upper = 0,
        Lower,
        None
    }
}
