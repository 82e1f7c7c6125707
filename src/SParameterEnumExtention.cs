/*
 * Maps the S and Y parameter values to two port numbers and a Touchstone parameter kind; any other
 * value falls back to port 1 and S.
 */
namespace DraroVia
{
    public static class SParameterEnumExtention
    {
        /// <summary>
        /// Returns the first digit of the parameter name: S21 gives 2 and S12 gives 1.
        /// </summary>
        public static uint GetInputPort(this SParameterEnum input)
        {
            switch (input)
            {
                case SParameterEnum.S11:
                case SParameterEnum.S12:
                case SParameterEnum.Y11:
                case SParameterEnum.Y12:
                    return 1;

                case SParameterEnum.S21:
                case SParameterEnum.S22:
                case SParameterEnum.Y21:
                case SParameterEnum.Y22:
                    return 2;

                default:
                    return 1;
            }
        }

        /// <summary>
        /// Returns the second digit: S21 gives 1 and S12 gives 2.
        /// </summary>
        public static uint GetOutputPort(this SParameterEnum input)
        {
            switch (input)
            {
                case SParameterEnum.S11:
                case SParameterEnum.S21:
                case SParameterEnum.Y11:
                case SParameterEnum.Y21:
                    return 1;

                case SParameterEnum.S12:
                case SParameterEnum.S22:
                case SParameterEnum.Y12:
                case SParameterEnum.Y22:
                    return 2;

                default:
                    return 1;
            }
        }

        /// <summary>
        /// S11 through S22 give S, and Y11 through Y22 give Y.
        /// </summary>
        public static TouchStoneParameter GetTouchStoneParameter(this SParameterEnum input)
        {
            switch (input)
            {
                case SParameterEnum.S11:
                case SParameterEnum.S12:
                case SParameterEnum.S21:
                case SParameterEnum.S22:
                    return TouchStoneParameter.S;

                case SParameterEnum.Y11:
                case SParameterEnum.Y12:
                case SParameterEnum.Y21:
                case SParameterEnum.Y22:
                    return TouchStoneParameter.Y;

                default:
                    return TouchStoneParameter.S;
            }
        }

    }
}
