/*
 * Derives from E5071C and overrides the data query to read blocks from CALCulate{ch}:TRACe{n}
 * paths and to compute the x axis locally. It also overrides _UpdateParameters to take the port
 * count from a service query and fix the frequency limits in code.
 */
using System;
using System.Linq;

namespace DraroVia.Device
{
    public class ITest485 : E5071C
    {
        public ITest485(string name) : base(name)
        {

        }

        /// <summary>
        /// No data format command is sent here. For FormattedData, only the even-indexed values of
        /// the block are kept, so [a0,b0,a1,b1] becomes [a0,a1]. If the block is null, the ?.
        /// operator passes null through and the call returns false.
        /// </summary>
        public override bool QueryData(int chID, int measID, VnaQueryDataType dataType, out double[] data)
        {
            if (IsSimulate)
            {
                data = new double[802 * 2];

                return true;
            }

            try
            {
                data = null;

                switch (dataType)
                {
                    case VnaQueryDataType.FormattedData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:TRACe{measID}:DATA:FDATA?")?.Where((x, i) => i % 2 == 0).ToArray();
                        break;
                    case VnaQueryDataType.CorrectedData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:TRACe{measID}:DATA:SDATA?");
                        break;
                    case VnaQueryDataType.XAxis:
                        {
                            // The x axis is computed from the start, stop and point count instead
                            // of being queried as a block.
                            double start = VisaComm.QueryDouble($":SENSe{chID}:FREQuency:STARt?");
                            double stop = VisaComm.QueryDouble($":SENSe{chID}:FREQuency:STOP?");
                            long cnt = VisaComm.QueryLong($":SENSe{chID}:SWEep:POINts?");
                            // The x axis is rebuilt as evenly spaced points, for example 1e9 to
                            // 2e9 over 11 points gives a step of 1e8. With one point the step is
                            // zero, so the only value is the start.
                            double step = cnt > 1 ? (stop - start) / (cnt - 1) : 0;

                            // A point count of 0 gives an empty array and a true result.
                            data = new double[cnt];

                            for (int i = 0; i < cnt; i++)
                            {
                                data[i] = start + i * step;
                            }
                        }
                        break;
                    case VnaQueryDataType.FormattedMemoryData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:TRACe{measID}:DATA:FMEMory?");
                        break;
                    case VnaQueryDataType.CorrectedMemoryData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:TRACe{measID}:DATA:SMEMory?");
                        break;
                }

                return (data != null);
            }
            catch (Exception e)
            {
                data = null;

                return false;
            }
        }

        protected override bool _UpdateParameters()
        {
            try
            {
                // Only the port count is queried from the instrument; the frequency limits are
                // constants.
                PortCount = VisaComm.QueryInt(":SERVice:PORT:COUNt?");
                MinFreq = 300E+3;
                MaxFreq = 8.5E+9;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
