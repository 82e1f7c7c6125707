/*
 * Adapts the E5071C driver to the CY3656B by overriding its format setup, instrument limit
 * discovery, channel and trace read-back, and data queries, all as SCPI text through VisaComm.
 * _UpdateParameters fills the port count and frequency limits from service queries. _SyncChannel
 * activates a window, reads its sweep settings, decodes the ASCII segment table, then builds one
 * trace per catalog entry through _SyncTrace2, which selects that trace by name before reading its
 * definition, scale and markers. QueryData selects a trace by a name built from the channel and
 * measurement numbers and reads a block or computes the X axis.
 */
using System;
using System.Globalization;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;

namespace DraroVia.Device
{
    /// <summary>
    /// CY3656B analyzer
    /// </summary>
    public class CY3656B : E5071C
    {
        public CY3656B(string name) : base(name)
        {
        }

        protected override void _SetupFormat()
        {
            // Binary real data with swapped byte order is what the block reads in QueryData
            // receive.
            VisaComm.SendCommand(":FORMat:DATA REAL;:FORMat:BORDer SWAPped");
        }
        protected override bool _UpdateParameters()
        {
            // Any failed query or parse drops to the catch and returns false, but values already
            // assigned, such as PortCount, are kept.
            try
            {
                // :SERVice:PORT:COUNt
                PortCount = VisaComm.QueryInt(":SERVice:PORT:COUNt?");
                // :SERVice:SWEep: FREQuency: MINimum / MAXimum
                string freq = VisaComm.QueryString(":SERVice:SWEep:FREQuency:MINimum?").ToLower();
                // The reply is lowercased so the unit suffix matches in any case, e.g. "3GHz"
                // becomes "3" and MinFreq is 3e9. A reply with none of the three suffixes leaves
                // MinFreq unchanged.
                if (freq.Contains("ghz"))
                {
                    freq = freq.Replace("ghz", "");
                    MinFreq = double.Parse(freq, CultureInfo.InvariantCulture) * 1000 * 1000 * 1000;
                }
                else if (freq.Contains("mhz"))
                {
                    freq = freq.Replace("mhz", "");
                    MinFreq = double.Parse(freq, CultureInfo.InvariantCulture) * 1000 * 1000;
                }
                else if (freq.Contains("khz"))
                {
                    freq = freq.Replace("khz", "");
                    MinFreq = double.Parse(freq, CultureInfo.InvariantCulture) * 1000;
                }

                // Same suffix handling as the minimum, applied to MaxFreq.
                freq = VisaComm.QueryString(":SERVice:SWEep:FREQuency:MAXimum?").ToLower();
                if (freq.Contains("ghz"))
                {
                    freq = freq.Replace("ghz", "");
                    MaxFreq = double.Parse(freq, CultureInfo.InvariantCulture) * 1000 * 1000 * 1000;
                }
                else if (freq.Contains("mhz"))
                {
                    freq = freq.Replace("mhz", "");
                    MaxFreq = double.Parse(freq, CultureInfo.InvariantCulture) * 1000 * 1000;
                }
                else if (freq.Contains("khz"))
                {
                    freq = freq.Replace("khz", "");
                    MaxFreq = double.Parse(freq, CultureInfo.InvariantCulture) * 1000;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected override VnaChannel _SyncChannel(int chID)
        {

            VnaChannel channel = new VnaChannel()
            {
                ChannelID = chID
            };

            // The window is activated before the per-channel queries that follow.
            VisaComm.SendCommand($":DISPlay:WINDow{chID}:ACTivate");
            channel.Start = VisaComm.QueryDouble($":SENSe{chID}:FREQuency:STARt?");
            channel.Stop = VisaComm.QueryDouble($":SENSe{chID}:FREQuency:STOP?");
            channel.Points = VisaComm.QueryLong($":SENSe{chID}:SWEep:POINts?");
            channel.IFBW = VisaComm.QueryDouble($":SENSe{chID}:BANDwidth:RESolution?");
            channel.Power = VisaComm.QueryDouble($":SOURce{chID}:POWer?");
            channel.SweepType = ParseSweepType(VisaComm.QueryString($":SENSe{chID}:SWEep:TYPE?"));
            channel.AverageEnable = VisaComm.QueryDIO($":SENSe{chID}:AVERage:STATe?");
            channel.AverageCount = VisaComm.QueryInt($":SENSe{chID}:AVERage:COUNt?");

            if (VisaComm.QueryDIO($":DISPlay:WINDow{chID}:TITLe:STATe?") == DIO.ON)
            {
                channel.Description = VisaComm.QueryString($":DISPlay:WINDow{chID}:TITLe:DATA?");
            }


            // ASCII format is requested in the same command so the segment table arrives as
            // comma-separated text.
            string[] segStrArray = VisaComm.QueryString($":FORMat:DATA ASCii;:SENSe{chID}:SEGMent:DATA?").Split(new char[] { ',' });

            int iIndex = 0;

            // Header flags are parsed as doubles and printed back so a reply such as
            // "1.000000E+00" compares as "1" in the checks below.
            string rangeMode = double.Parse(segStrArray[iIndex++], CultureInfo.InvariantCulture).ToString();
            string drawPointMode = double.Parse(segStrArray[iIndex++], CultureInfo.InvariantCulture).ToString();
            string bEnableIFBW = double.Parse(segStrArray[iIndex++], CultureInfo.InvariantCulture).ToString();
            string bEnablePower = double.Parse(segStrArray[iIndex++], CultureInfo.InvariantCulture).ToString();
            string bEnableDulation = double.Parse(segStrArray[iIndex++], CultureInfo.InvariantCulture).ToString();
            // Range mode 6 carries one extra header field, which is skipped here.
            if (rangeMode.Trim() == "6")
            {
                iIndex++;
            }

            string bEnableSourcePower = double.Parse(segStrArray[iIndex++], CultureInfo.InvariantCulture).ToString();

            // The segment count goes through double first because the reply may be in exponent
            // form; a fractional count would make int.Parse throw.
            int segCount = int.Parse(double.Parse(segStrArray[iIndex++], CultureInfo.InvariantCulture).ToString());       //segCount
            for (int i = 0; i < segCount; i++)
            {
                VnaSegment segment = new VnaSegment();


                // Every segment starts with two frequency values whose meaning depends on
                // drawPointMode.
                string v1 = segStrArray[iIndex++];
                string v2 = segStrArray[iIndex++];
                // Mode 1 gives centre and span, e.g. centre 2e9 and span 1e9 give start 1.5e9 and
                // stop 2.5e9; otherwise they are start and stop.
                if (drawPointMode.Trim() == "1")
                {
                    segment.Start = double.Parse(v1, CultureInfo.InvariantCulture) - double.Parse(v2, CultureInfo.InvariantCulture) / 2;
                    segment.Stop = double.Parse(v1, CultureInfo.InvariantCulture) + double.Parse(v2, CultureInfo.InvariantCulture) / 2;
                }
                else
                {
                    segment.Start = double.Parse(v1, CultureInfo.InvariantCulture);
                    segment.Stop = double.Parse(v2, CultureInfo.InvariantCulture);
                }

                segment.Points = long.Parse(double.Parse(segStrArray[iIndex++], CultureInfo.InvariantCulture).ToString());

                // IFBW and power columns are present only when their header flags are non-zero, so
                // the index advances only then.
                if (bEnableIFBW.Trim() != "0")
                {
                    segment.IFBW = double.Parse(segStrArray[iIndex++], CultureInfo.InvariantCulture);
                }

                if (bEnablePower.Trim() != "0")
                {
                    segment.Power = double.Parse(segStrArray[iIndex++], CultureInfo.InvariantCulture);
                }
                // Duration, the range-mode-6 extra value and source power are present per segment
                // but not stored, so they are only stepped over to keep the index aligned.
                if (bEnableDulation.Trim() != "0")
                {
                    iIndex++;
                }
                if (rangeMode.Trim() == "6")
                {
                    iIndex++;
                }
                if (bEnableSourcePower.Trim() != "0")
                {
                    iIndex++;
                }
                channel.Segments.Add(segment);
            }


            // The catalog alternates entries, and only the first of each pair is used as the trace
            // name. An odd trailing entry is dropped by the integer division.
            string[] measStrArray = VisaComm.QueryString($":CALCulate{chID}:PARameter:CATalog?").Split(new char[] { ',' });  //Catalog of all Parameters

            for (int iParam = 0; iParam < measStrArray.Length / 2; iParam++)
            {
                // Measurement IDs are numbered from 1 in catalog order.
                VnaTrace trace = _SyncTrace2(chID, iParam + 1, measStrArray[iParam * 2]);
                channel.Traces.Add(trace);
            }

            return channel;
        }


        protected VnaTrace _SyncTrace2(int chID, int measID, string name)
        {
            VnaTrace trace = new VnaTrace()
            {
                ChannelID = chID,
                TraceID = measID,
                MeasID = measID,
                WindowID = chID,
                VnaIdentifier = name
            };
            // The trace is selected by name first so the format query below applies to it.
            VisaComm.SendCommand($":CALCulate{chID}:PARameter:SELect '{name}'");


            string sParam = VisaComm.QueryString($":CALCulate{chID}:PARameter{measID}:DEFine?");
            string fmt = VisaComm.QueryString($":CALCulate{chID}:FORMat?");

            // The definition is parsed case-insensitively into SParameterEnum; an unknown name
            // throws.
            trace.Param = (SParameterEnum)Enum.Parse(typeof(SParameterEnum), sParam, true);
            trace.Format = ParseSParaFormat(fmt);

            trace.Visible = VisaComm.QueryDIO($":DISPlay:WINDow{chID}:TRACe{measID}:STATe?");
            trace.Scale.PDiv = VisaComm.QueryDouble($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:PDIVision?");
            trace.Scale.RLev = VisaComm.QueryDouble($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:RLEVel?");
            trace.Scale.RPos = VisaComm.QueryDouble($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:RPOSition?");

            // Markers 1 to 9 are polled, and only those switched on are added with their X
            // position.
            for (int iMarker = 0; iMarker < 9; iMarker++)
            {
                if (VisaComm.QueryDIO($":CALCulate{chID}:MARKer{iMarker + 1}:STATe?") == DIO.ON)
                {
                    VnaMarker marker = new VnaMarker();
                    marker.MarkerID = iMarker + 1;
                    marker.Freq = VisaComm.QueryDouble($":CALCulate{chID}:MARKer{iMarker + 1}:X?");
                    trace.Markers.Add(marker);
                }
            }
            return trace;
        }

        public override bool QueryData(int chID, int measID, VnaQueryDataType dataType, out double[] data)
        {
            // In simulation a zero-filled array of 1602 values is returned without any instrument
            // traffic.
            if (IsSimulate)
            {
                data = new double[1602];
                return true;
            }
            try
            {
                data = null;
                // The trace is selected by a name built from the channel and measurement numbers,
                // so traces named differently on the instrument are not matched.
                VisaComm.SendCommand($":CALCulate{chID}:PARameter:SELect 'CH{chID}_WIN{chID}_LINE{measID}_PARAM{measID}'");
                switch (dataType)
                {
                    case VnaQueryDataType.FormattedData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:DATA:FDATA?");
                        break;
                    case VnaQueryDataType.CorrectedData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:DATA:SDATA?");
                        break;
                    case VnaQueryDataType.XAxis:

                        double start = VisaComm.QueryDouble($":SENSe{chID}:FREQuency:STARt?");
                        double stop = VisaComm.QueryDouble($":SENSe{chID}:FREQuency:STOP?");
                        long pts = VisaComm.QueryLong($":SENSe{chID}:SWEep:POINts?");
                        // The X axis is computed as a linear grid rather than read back, for
                        // example start 1e6, stop 3e6 and 3 points give 1e6, 2e6, 3e6. With one
                        // point the step is zero, so the only value is the start.
                        double df = pts > 1 ? (stop - start) / (pts - 1) : 0;

                        data = new double[pts];
                        for (long i = 0; i < pts; i++)
                            data[i] = start + df * i;

                        break;
                    case VnaQueryDataType.FormattedMemoryData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:DATA:FMEMory?");
                        break;
                    case VnaQueryDataType.CorrectedMemoryData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:DATA:SMEMory?");
                        break;
                    // Unhandled data types leave data null, so the method returns false.
                    default:
                        break;
                }
                return data != null;
            }
            catch (Exception)
            {
                data = null;
                return false;
            }
        }
        /// <summary>
        /// Delegates to the channel and measurement overload using the trace's ChannelID and
        /// MeasID.
        /// </summary>
        public override bool QueryData(VnaTrace trace, VnaQueryDataType dataType, out double[] data)
        {
            return QueryData(trace.ChannelID, trace.MeasID, dataType, out data);
        }
    }
}
