/*
 * Supplies the Hz multiplier for each FrequencyUnitEnum and steps between neighbouring units,
 * clamping at Hz and GHz.
 */
namespace DraroVia
{
    public static class FrequencyUnitEnumExtension
    {
        /// <summary>
        /// Multiplying a value in this unit by the scale gives Hz; for example, 2.4 with GHz gives
        /// 2.4e9, and dividing a Hz value by the scale converts back. Unlisted values scale by 1,
        /// the same as Hz.
        /// </summary>
        public static double GetScale(this FrequencyUnitEnum input)
        {
            switch (input)
            {
                case FrequencyUnitEnum.Hz:
                    return 1;
                case FrequencyUnitEnum.KHz:
                    return 1000;
                case FrequencyUnitEnum.MHz:
                    return 1000000;
                case FrequencyUnitEnum.GHz:
                    return 1000000000;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Moves up one unit; GHz and any unlisted value return GHz, so repeated calls stop there.
        /// </summary>
        public static FrequencyUnitEnum Next(this FrequencyUnitEnum input)
        {
            switch (input)
            {
                case FrequencyUnitEnum.Hz:
                    return FrequencyUnitEnum.KHz;
                case FrequencyUnitEnum.KHz:
                    return FrequencyUnitEnum.MHz;
                case FrequencyUnitEnum.MHz:
                    return FrequencyUnitEnum.GHz;
                case FrequencyUnitEnum.GHz:
                    return FrequencyUnitEnum.GHz;
                default:
                    return FrequencyUnitEnum.GHz;
            }
        }

        /// <summary>
        /// Moves down one unit; Hz and any unlisted value return Hz.
        /// </summary>
        public static FrequencyUnitEnum Previous(this FrequencyUnitEnum input)
        {
            switch (input)
            {
                case FrequencyUnitEnum.Hz:
                    return FrequencyUnitEnum.Hz;
                case FrequencyUnitEnum.KHz:
                    return FrequencyUnitEnum.Hz;
                case FrequencyUnitEnum.MHz:
                    return FrequencyUnitEnum.KHz;
                case FrequencyUnitEnum.GHz:
                    return FrequencyUnitEnum.MHz;
                default:
                    return FrequencyUnitEnum.Hz;
            }
        }
    }
}
