/*
 * Network parameters S11 to Y22, numbered 1 to 8; no member has the value zero.
 */
namespace DraroVia
{
    public enum SParameterEnum
    {
        S11 = 0x1,
        S12 = 0x2,
        S21 = 0x3,
        S22 = 0x4,
        Y11 = 0x5,
        Y12 = 0x6,
        Y21 = 0x7,
        Y22 = 0x8,
    }
}
