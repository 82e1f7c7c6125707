/*
 * Calibration selection flags: T1 to T4 are single bits, and each combined member is the sum of
 * its digits' bits; for example, T13 = 1 + 4 = 5 and T1234 = 15.
 */
namespace DraroVia.Common
{
    public enum DateCalMode
    {
        None = 0,
        T1 = 1,
        T2 = 2,
        T3 = 4,
        T4 = 8,

        T12 = 3,
        T13 = 5,
        T14 = 9,
        T23 = 6,
        T24 = 10,
        T34 = 12,

        T123 = 7,
        T124 = 11,
        T134 = 13,
        T234 = 14,

        T1234 = 15
    }
}
