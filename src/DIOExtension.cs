/*
 * Maps strings, ints and bools onto the two DIO states, ON and OFF.
 */
namespace DraroVia
{
    public static class DIOExtension
    {
        /// <summary>
        /// Only "ON" in any letter case, or "1", gives ON; null and any other text give OFF.
        /// </summary>
        public static DIO ToDIO(this string input) =>
            "ON".Equals(input, System.StringComparison.OrdinalIgnoreCase) ||
            "1".Equals(input, System.StringComparison.OrdinalIgnoreCase) ? DIO.ON : DIO.OFF;

        public static DIO ToDIO(this int input) =>
            input == 1 ? DIO.ON : DIO.OFF;

        public static DIO ToDIO(this bool input) =>
            input ? DIO.ON : DIO.OFF;
    }
}
