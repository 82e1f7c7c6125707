/*
 * Frequency units, with Hz as zero followed by KHz, MHz and GHz.
 */
namespace DraroVia
{
    public enum FrequencyUnitEnum
    {
        Hz = 0,
        KHz,
        MHz,
        GHz
    }
}
