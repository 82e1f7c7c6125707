/*
 * Drives an instrument over SCPI text commands sent through VisaComm, turning VnaState, VnaChannel
 * and VnaTrace objects into command strings and reading them back. Most public overrides first
 * check IsSimulate and return canned results, then wrap a protected helper in try/catch so that an
 * exception becomes a false return. Writing flows from _SetupState to _SetChannel to _SetTrace.
 * Reading flows from _SyncState to _SyncChannel to _SyncTrace, with the channel count taken from
 * the display split string through GetWindowCount. The segment read switches the data format to
 * ASCII and leaves it there, so _SetupFormat has to run after channel reads. Frequencies given as
 * double.MinValue or double.MaxValue resolve to the MinFreq and MaxFreq limits that
 * _UpdateParameters reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using static System.FormattableString;

namespace DraroVia.Device
{
    public class E5071C : VnaBase
    {
        public E5071C(string name)
            : base(name)
        { }

        #region FACTORY
        /// <summary>
        /// Joins the path parts with a backslash and sends the result quoted in one MMEMory:LOAD,
        /// then waits for completion; for example ("D:", "setup.sta") becomes 'D:\setup.sta'. In
        /// simulate mode it reads nothing and returns true.
        /// </summary>
        public override bool LoadFile(params string[] paths)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                var path = string.Join("\\", paths);
                SendCommandAndWaitUntilDone($"MMEMory:LOAD '{path}'");
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Mirror of LoadFile using MMEMory:STORe. No extension is added, so the parts must already
        /// name the file in full.
        /// </summary>
        public override bool SaveFile(params string[] paths)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                var path = string.Join("\\", paths);
                SendCommandAndWaitUntilDone($"MMEMory:STORe '{path}'");
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Only switches the trigger source to BUS, the same setting _SetupTrigger sends for
        /// By_Program. Scope and continuous-initiation settings are left as they are, and no wait
        /// follows the command.
        /// </summary>
        public override bool HoldAllChannels()
        {
            if (IsSimulate == true)
                return true;
            try
            {
                SendCommand($":TRIGger:SEQuence:SOURce BUS");
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public override bool SetupTrigger(VnaTrigger trigger)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                _SetupTrigger(trigger);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public override bool SetupDisplay(VnaDisplay display)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                _SetupDisplay(display);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Defines the parameter from the enum member name and sets the trace format in one batch,
        /// definition first. Unlike _SetTrace, it leaves display, scale, limits and markers
        /// untouched.
        /// </summary>
        public override bool SetTraceMeasurement(int chID, int measID, SParameterEnum para, SParameterFormatEnum format)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                SendCommand(new string[]
                {
                    $":CALCulate{chID}:PARameter{measID}:DEFine {para.ToString()}",
                    $":CALCulate{chID}:TRACe{measID}:FORMat {ParseSParaFormat(format)}"
                });
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public override bool SetTraceFormat(int chID, int measID, SParameterFormatEnum format)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                SendCommand($":CALCulate{chID}:TRACe{measID}:FORMat {ParseSParaFormat(format)}");
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public override bool SetCorrection(int chID, DIO enable)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                // DIO.ToString yields the member name, so DIO.ON sends STATe ON.
                SendCommand(new string[] { $":SENSe{chID}:CORRection:STATe {enable.ToString()}" });
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// In simulate mode it returns a zero-filled array of 1602 values. Otherwise dataType picks
        /// the query. A type not listed leaves data null, so the method returns false, and an
        /// exception also yields null and false.
        /// </summary>
        public override bool QueryData(int chID, int measID, VnaQueryDataType dataType, out double[] data)
        {
            if (IsSimulate == true)
            {
                data = new double[1602];
                return true;
            }

            try
            {
                data = null;
                switch (dataType)
                {
                    case VnaQueryDataType.FormattedData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:TRACe{measID}:DATA:FDATA?");
                        // Keeps only the even-indexed values of the block, so a reply of [a0, b0,
                        // a1, b1] becomes [a0, a1]. The null-conditional keeps a null block null,
                        // so the check below reports false.
                        data = data?.Where((x, i) => i % 2 == 0).ToArray();
                        break;
                    case VnaQueryDataType.CorrectedData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:TRACe{measID}:DATA:SDATA?");
                        break;
                    case VnaQueryDataType.XAxis:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:TRACe{measID}:DATA:XAXis?");
                        break;
                    case VnaQueryDataType.FormattedMemoryData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:TRACe{measID}:DATA:FMEMory?");
                        break;
                    case VnaQueryDataType.CorrectedMemoryData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:TRACe{measID}:DATA:SMEMory?");
                        break;
                    default:
                        break;
                }

                return data != null;
            }
            catch (Exception ex)
            {
                data = null;
                return false;
            }
        }

        /// <summary>
        /// Uses only ChannelID and MeasID from the trace; TraceID and WindowID play no part.
        /// </summary>
        public override bool QueryData(VnaTrace trace, VnaQueryDataType dataType, out double[] data)
        {
            return QueryData(trace.ChannelID, trace.MeasID, dataType, out data);
        }

        /// <summary>
        /// XAxis and any other type fall into default and send nothing, yet the method still
        /// returns true. The array goes to VisaComm.SendData as given.
        /// </summary>
        public override bool WriteData(int chID, int measID, VnaQueryDataType dataType, double[] data)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                switch (dataType)
                {
                    case VnaQueryDataType.FormattedData:
                        VisaComm.SendData($":CALCulate{chID}:TRACe{measID}:DATA:FDATA", data);
                        break;
                    case VnaQueryDataType.CorrectedData:
                        VisaComm.SendData($":CALCulate{chID}:TRACe{measID}:DATA:SDATA", data);
                        break;
                    case VnaQueryDataType.FormattedMemoryData:
                        VisaComm.SendData($":CALCulate{chID}:TRACe{measID}:DATA:FMEMory", data);
                        break;
                    case VnaQueryDataType.CorrectedMemoryData:
                        VisaComm.SendData($":CALCulate{chID}:TRACe{measID}:DATA:SMEMory", data);
                        break;
                    default:
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Activates the channel's window and fires one single trigger in the same call, then waits
        /// for completion. In simulate mode it sleeps 100 ms instead.
        /// </summary>
        public override bool TriggerOnceAndWaitUntilDone(int chID)
        {
            if (IsSimulate == true)
            {
                System.Threading.Thread.Sleep(100);
                return true;
            }
            try
            {
                SendCommandAndWaitUntilDone(new string[] { $":DISPlay:WINDow{chID}:ACTivate", ":TRIGger:SEQuence:SINGle" });
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Same as the overload above, but passes timeout to SendCommandAndWaitUntilDone. Any
        /// exception raised there, including one on expiry, becomes a false return.
        /// </summary>
        public override bool TriggerOnceAndWaitUntilDone(int chID, TimeSpan timeout)
        {
            if (IsSimulate == true)
            {
                System.Threading.Thread.Sleep(100);
                return true;
            }
            try
            {
                SendCommandAndWaitUntilDone(new string[] { $":DISPlay:WINDow{chID}:ACTivate", ":TRIGger:SEQuence:SINGle" }, timeout);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// _SetupState renumbers the channels and traces inside the given object, so the caller's
        /// state is changed even when a later step fails.
        /// </summary>
        public override bool SetState(VnaState state)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                _SetupState(state);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public override bool SetChannel(VnaChannel channel)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                _SetChannel(channel);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// chID picks the channel while the trace's own MeasID picks the slot; trace.ChannelID is
        /// not consulted.
        /// </summary>
        public override bool SetTrace(int chID, VnaTrace trace)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                _SetTrace(chID, trace);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// IDs are the strings "1" up to the window count read from the display split; for example,
        /// a reply of D12_34 gives {"1","2","3","4"}. A split not recognised counts as one channel.
        /// </summary>
        public override bool GetChannelIDs(out string[] IDs)
        {
            if (IsSimulate == true)
            {
                IDs = new string[] { "1" };
                return true;
            }
            try
            {
                string split = VisaComm.QueryString(":DISPlay:SPLit?");
                int count = GetWindowCount(split);
                IDs = new string[count];
                for (int i = 0; i < count; i++)
                {
                    IDs[i] = (i + 1).ToString();
                }
                return true;
            }
            catch (Exception ex)
            {
                IDs = null;
                return false;
            }
        }

        /// <summary>
        /// A failure while reading any channel discards the whole state and returns null. In
        /// simulate mode the result is an empty VnaState.
        /// </summary>
        public override bool SyncState(out VnaState state)
        {
            if (IsSimulate == true)
            {
                state = new VnaState();
                return true;
            }
            try
            {
                state = _SyncState();
                return true;
            }
            catch (Exception e)
            {
                state = null;
                return false;
            }
        }

        public override bool SyncChannel(int chID, out VnaChannel channel)
        {
            if (IsSimulate == true)
            {
                channel = new VnaChannel();
                return true;
            }
            try
            {
                channel = _SyncChannel(chID);
                // The segment query switched the format to ASCII.
                _SetupFormat();
                return true;
            }
            catch (Exception e)
            {
                channel = null;
                return false;
            }
        }

        /// <summary>
        /// Unlike SyncChannel, no format reset follows here, because _SyncTrace sends no ASCII
        /// format switch.
        /// </summary>
        public override bool SyncTrace(int chID, int measID, out VnaTrace trace)
        {
            if (IsSimulate == true)
            {
                trace = new VnaTrace();
                return true;
            }
            try
            {
                trace = _SyncTrace(chID, measID);
                return true;
            }
            catch (Exception e)
            {
                trace = null;
                return false;
            }
        }

        /// <summary>
        /// Has no IsSimulate check, so the REAL and byte-order commands still go through VisaComm
        /// in simulate mode.
        /// </summary>
        public override bool SetupFormat()
        {
            try
            {
                _SetupFormat();
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        #endregion

        #region MARKER
        /// <summary>
        /// Reads the marker's X and then its Y in two queries. On failure and in simulate mode both
        /// outputs are 0, so only the return value tells a real zero from a failed read.
        /// </summary>
        public override bool QueryMarkerValue(int chID, int measID, int mkID, out double x, out double y)
        {
            if (IsSimulate == true)
            {
                y = 0;
                x = 0;
                return true;
            }
            try
            {
                _QueryMarker(chID, measID, mkID, out x, out y);
                return true;
            }
            catch (Exception e)
            {
                y = 0;
                x = 0;
                return false;
            }
        }

        /// <summary>
        /// Reads only Y, saving the X query. Y is 0 on failure.
        /// </summary>
        public override bool QueryMarkerValue(int chID, int measID, int mkID, out double y)
        {
            if (IsSimulate == true)
            {
                y = 0;
                return true;
            }
            try
            {
                _QueryMarker(chID, measID, mkID, out y);
                return true;
            }
            catch (Exception e)
            {
                y = 0;
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Path.Combine joins the parts with the host's directory separator, unlike the fixed
        /// backslash in LoadFile, and then appends .sta. For example, ("D:\\states", "run1")
        /// becomes D:\states\run1.sta on Windows.
        /// </summary>
        public override bool LoadState(params string[] pathItems)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                var path = $"{System.IO.Path.Combine(pathItems)}.sta";
                SendCommandAndWaitUntilDone($":MMEMory:LOAD '{path}'");
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the path the same way as LoadState, so a state saved here loads back through
        /// LoadState with the same parts.
        /// </summary>
        public override bool SaveState(params string[] pathItems)
        {
            if (IsSimulate == true)
                return true;
            try
            {
                var path = $"{System.IO.Path.Combine(pathItems)}.sta";
                SendCommandAndWaitUntilDone($":MMEMory:STORe '{path}'");
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// calkits is created before the simulate check, so simulate mode returns an empty list. On
        /// failure the list keeps whatever labels were read before the exception.
        /// </summary>
        public override bool ListMecCalKits(int chID, out List<string> calkits)
        {
            calkits = new List<string>();
            if (IsSimulate == true)
                return true;
            try
            {
                // Kit slots 1 through 30 are selected one by one and their labels read, then the
                // kit selected before is selected again. The chID passed in is not used.
                int selected = VisaComm.QueryInt(":SENSe:CORRection:COLLect:CKIT:SELect?");
                for (int i = 1; i <= 30; i++)
                {
                    string kit = VisaComm.QueryString($":SENSe:CORRection:COLLect:CKIT:SELect {i};:SENSe:CORRection:COLLect:CKIT:LABel?");
                    calkits.Add(kit);
                }
                // Restores the selection read at the start. If a query in the loop throws, this
                // line is skipped and the last slot tried stays selected.
                VisaComm.SendCommand($":SENSe:CORRection:COLLect:CKIT:SELect {selected}");
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Queries the kit selected on this channel and sends a selection only when it differs, so
        /// asking for the kit already in use costs one query and no write. With no simulate check,
        /// the query still goes to VisaComm in simulate mode.
        /// </summary>
        public override bool SelectMecCalKits(int chID, int calkit)
        {
            try
            {
                if (VisaComm.QueryInt($":SENSe{chID}:CORRection:COLLect:CKIT:SELect?") != calkit)
                {
                    if (SendCommand($":SENSe{chID}:CORRection:COLLect:CKIT:SELect {calkit}") == false)
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a standard name to acquisition commands on ports 1 and 2, and each acquisition
        /// resends the SOLT2 method for ports 1,2 in the same string. Names are case-sensitive, and
        /// a name not listed returns true with nothing sent. DONE saves the collected calibration
        /// and CANCEL clears it.
        /// </summary>
        public override bool MecCalibrate(int chID, string standard)
        {
            if (standard == "DONE")
            {
                if (SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:SAVE") == false)
                    return false;
            }
            else if (standard == "THRU")
            {
                // THRU uses two waited commands: the method together with the 1,2 acquisition,
                // then the 2,1 acquisition. If the first fails, the second is not sent.
                if (SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:METHod:SOLT2 1,2;:SENSe{chID}:CORRection:COLLect:ACQuire:THRU 1,2") == false)
                    return false;
                if (SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:ACQuire:THRU 2,1") == false)
                    return false;
            }
            else if (standard == "OPEN1")
            {
                if (SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:METHod:SOLT2 1,2;:SENSe{chID}:CORRection:COLLect:ACQuire:OPEN 1") == false)
                    return false;
            }
            else if (standard == "OPEN2")
            {
                if (SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:METHod:SOLT2 1,2;:SENSe{chID}:CORRection:COLLect:ACQuire:OPEN 2") == false)
                    return false;
            }
            else if (standard == "SHORT1")
            {
                if (SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:METHod:SOLT2 1,2;:SENSe{chID}:CORRection:COLLect:ACQuire:SHORt 1") == false)
                    return false;
            }
            else if (standard == "SHORT2")
            {
                if (SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:METHod:SOLT2 1,2;:SENSe{chID}:CORRection:COLLect:ACQuire:SHORt 2") == false)
                    return false;
            }
            else if (standard == "LOAD1")
            {
                if (SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:METHod:SOLT2 1,2;:SENSe{chID}:CORRection:COLLect:ACQuire:LOAD 1") == false)
                    return false;
            }
            else if (standard == "LOAD2")
            {
                if (SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:METHod:SOLT2 1,2;:SENSe{chID}:CORRection:COLLect:ACQuire:LOAD 2") == false)
                    return false;
            }
            else if (standard == "CANCEL")
            {
                if (SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:CLEar") == false)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only SOLT2 sends anything: it turns the ECal orientation state on and runs the two-port
        /// ECal on ports 1 and 2, waited on as one string. Any other name returns true without a
        /// command.
        /// </summary>
        public override bool ECal(int chID, string standard)
        {
            if (standard == "SOLT2")
            {
                if (SendCommandAndWaitUntilDone($":SENSe{chID}:CORRection:COLLect:ECAL:ORIentation:STATe ON;:SENSe{chID}:CORRection:COLLect:ECAL:SOLT2 1,2") == false)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the SCPI keyword for a format. An enum value not listed falls to default and
        /// gives MLOGarithmic.
        /// </summary>
        public virtual string ParseSParaFormat(SParameterFormatEnum format)
        {
            switch (format)
            {
                default:
                case SParameterFormatEnum.MLOG:
                    return "MLOGarithmic";
                case SParameterFormatEnum.MLIN:
                    return "MLINear";
                case SParameterFormatEnum.PHAS:
                    return "PHASe";
                case SParameterFormatEnum.UPH:
                    return "UPHase";
                case SParameterFormatEnum.REAL:
                    return "REAL";
                case SParameterFormatEnum.IMAG:
                    return "IMAGinary";
                case SParameterFormatEnum.POL:
                    return "POLar";
                case SParameterFormatEnum.SMIT:
                    return "SMITh";
                case SParameterFormatEnum.SADM:
                    return "SADMittance";
                case SParameterFormatEnum.GDEL:
                    return "GDELay";
                case SParameterFormatEnum.SWR:
                    return "SWR";
            }
        }

        /// <summary>
        /// Accepts the short or long keyword spelling in exact case. Any other text, such as
        /// lower-case "phas" or "PHAS" with trailing whitespace, maps to MLOG.
        /// </summary>
        public virtual SParameterFormatEnum ParseSParaFormat(string format)
        {
            switch (format)
            {
                case "MLOG":
                case "MLOGarithmic":
                default:
                    return SParameterFormatEnum.MLOG;
                case "MLIN":
                case "MLINear":
                    return SParameterFormatEnum.MLIN;
                case "PHAS":
                case "PHASe":
                    return SParameterFormatEnum.PHAS;
                case "UPH":
                case "UPHase":
                    return SParameterFormatEnum.UPH;
                case "REAL":
                    return SParameterFormatEnum.REAL;
                case "IMAG":
                case "IMAGinary":
                    return SParameterFormatEnum.IMAG;
                case "POL":
                case "POLar":
                    return SParameterFormatEnum.POL;
                case "SMIT":
                case "SMITh":
                    return SParameterFormatEnum.SMIT;
                case "SADM":
                case "SADMittance":
                    return SParameterFormatEnum.SADM;
                case "GDEL":
                case "GDELay":
                    return SParameterFormatEnum.GDEL;
                case "SWR":
                    return SParameterFormatEnum.SWR;
            }
        }

        /// <summary>
        /// Returns the SCPI sweep keyword. An enum value not listed gives LINear.
        /// </summary>
        public virtual string ParseSweepType(VnaSweepType sweep)
        {
            switch (sweep)
            {
                default:
                case VnaSweepType.Linear:
                    return "LINear";
                case VnaSweepType.Log:
                    return "LOGarithmic";
                case VnaSweepType.Power:
                    return "POWer";
                case VnaSweepType.CW:
                    return "CW";
                case VnaSweepType.Segment:
                    return "SEGMent";
            }
        }

        /// <summary>
        /// Accepts the short or long spelling in exact case. Unmatched text, including text with
        /// surrounding whitespace, maps to Linear.
        /// </summary>
        public virtual VnaSweepType ParseSweepType(string sweep)
        {
            switch (sweep)
            {
                default:
                case "LIN":
                case "LINear":
                    return VnaSweepType.Linear;
                case "LOG":
                case "LOGarithmic":
                    return VnaSweepType.Log;
                case "POW":
                case "POWer":
                    return VnaSweepType.Power;
                case "CW":
                    return VnaSweepType.CW;
                case "SEGM":
                case "SEGMent":
                    return VnaSweepType.Segment;
            }
        }

        /// <summary>
        /// Chooses the first listed layout that holds windowCount windows, rounding up. For
        /// example, 5 gives D123_456, which GetWindowCount reads back as 6. The 10-to-12 test comes
        /// before the 13-to-16 one, so only 13 to 16 reach D1234__DEFG. Zero, negative counts and
        /// counts above 160 give D1.
        /// </summary>
        protected string GetWindowSplit(int windowCount)
        {
            if (windowCount == 1)
                return "D1";
            if (windowCount == 2)
                return "D1_2";
            if (windowCount == 3)
                return "D1_2_3";
            if (windowCount == 4)
                return "D12_34";
            if (windowCount > 4 && windowCount <= 6)
                return "D123_456";
            if (windowCount > 6 && windowCount <= 8)
                return "D1234_5678";
            if (windowCount > 8 && windowCount <= 9)
                return "D123_456_789";
            if (windowCount > 9 && windowCount <= 12)
                return "D123__ABC";
            if (windowCount > 9 && windowCount <= 16)
                return "D1234__DEFG";
            if (windowCount > 16 && windowCount <= 20)
                return "D4X5";
            if (windowCount > 20 && windowCount <= 24)
                return "D4X6";
            if (windowCount > 24 && windowCount <= 28)
                return "D4X7";
            if (windowCount > 28 && windowCount <= 32)
                return "D4X8";
            if (windowCount > 32 && windowCount <= 36)
                return "D4X9";
            if (windowCount > 36 && windowCount <= 72)
                return "D8X9";
            if (windowCount > 72 && windowCount <= 96)
                return "D8X12";
            if (windowCount > 96 && windowCount <= 160)
                return "D10X16";
            return "D1";
        }

        /// <summary>
        /// Trims and upper-cases the reply, then maps the layout name to a window count; for
        /// example, " d12_34\n" becomes D12_34 and gives 4. Names not listed fall to default and
        /// count as 1.
        /// </summary>
        protected int GetWindowCount(string split)
        {
            split = split.Trim().ToUpper();
            switch (split)
            {
                default:
                case "D1":
                case "D1X1":
                    return 1;
                case "D12":
                case "D1_2":
                case "D1_1_2":
                case "D1X2":
                case "D2X1":
                    return 2;
                case "D123":
                case "D1_2_3":
                case "D12_33":
                case "D11_23":
                case "D13_23":
                case "D12_13":
                case "D1X3":
                case "D3X1":
                    return 3;
                case "D1234":
                case "D1_2_3_4":
                case "D12_34":
                case "D1X4":
                case "D2X2":
                case "D4X1":
                    return 4;
                case "D123_456":
                case "D12_34_56":
                case "D2X3":
                case "D3X2":
                    return 6;
                case "D1234_5678":
                case "D12_34_56_78":
                case "D2X4":
                case "D4X2":
                    return 8;
                case "D123_456_789":
                case "D3X3":
                    return 9;
                case "D123__ABC":
                case "D1234__9ABC":
                case "D3X4":
                case "D4X3":
                    return 12;
                case "D1234__DEFG":
                case "D4X4":
                    return 16;
                case "D4X5":
                    return 20;
                case "D4X6":
                    return 24;
                case "D4X7":
                    return 28;
                case "D4X8":
                    return 32;
                case "D4X9":
                    return 36;
                case "D8X9":
                case "D6X12":
                    return 72;
                case "D8X12":
                    return 96;
                case "D10X16":
                    return 160;
            }
        }

        /// <summary>
        /// double.MinValue and double.MaxValue act as markers for the instrument's lowest and
        /// highest frequency and are replaced by MinFreq and MaxFreq, which _UpdateParameters sets.
        /// Other values pass through unchanged.
        /// </summary>
        protected string ParseFreq(double freq)
        {
            if (freq == double.MinValue)
            {
                freq = this.MinFreq;
            }
            else if (freq == double.MaxValue)
            {
                freq = this.MaxFreq;
            }
            // The invariant culture keeps a point as the decimal separator under any locale.
            return freq.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads port count, lowest frequency and highest frequency in that order. A failure part
        /// way leaves the earlier properties updated and returns false.
        /// </summary>
        protected override bool _UpdateParameters()
        {
            try
            {
                this.PortCount = VisaComm.QueryInt(":SERVice:PORT:COUNt?");
                this.MinFreq = VisaComm.QueryDouble(":SERVice:SWEep:FREQuency:MINimum?");
                this.MaxFreq = VisaComm.QueryDouble(":SERVice:SWEep:FREQuency:MAXimum?");
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same split lookup as GetChannelIDs. count stays 0 on failure, while a split not
        /// recognised gives 1.
        /// </summary>
        protected bool GetChannelCount(out int count)
        {
            count = 0;
            try
            {
                string split = VisaComm.QueryString(":DISPlay:SPLit?");
                count = GetWindowCount(split);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends definition, format, visibility and Y scale as one batch, then limit lines and
        /// markers as separate commands. Scale values go through Invariant so a comma-decimal
        /// locale still sends points. The divisions count of 10 has no TRACe part, so it applies to
        /// the whole window.
        /// </summary>
        protected void _SetTrace(int chID, VnaTrace trace)
        {
            List<string> commands = new List<string>();
            int measID = trace.MeasID;
            commands.Add($":CALCulate{chID}:PARameter{trace.MeasID}:DEFine {trace.Param.ToString()}");
            commands.Add($":CALCulate{chID}:TRACe{measID}:FORMat {ParseSParaFormat(trace.Format)}");
            commands.Add($":DISPlay:WINDow{chID}:TRACe{measID}:STATe {trace.Visible}");
            var scale = trace.Scale;
            commands.Add(Invariant($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:PDIVision {scale.PDiv}"));
            commands.Add(Invariant($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:RLEVel {scale.RLev}"));
            commands.Add(Invariant($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:RPOSition {scale.RPos}"));
            commands.Add($":DISPlay:WINDow{chID}:Y:SCALe:DIVisions 10");
            VisaComm.SendCommand(commands);
            commands.Clear();
            // The limit table is the count followed by five values per line: mode, XStart, XStop,
            // YStart, YStop. Two lines give 1 + 10 = 11 values, and _SyncTrace reads this layout
            // back at indexes i*5+1 to i*5+5. ASCII is set before the data and REAL is restored in
            // the same string.
            if (trace.Limits.Count > 0)
            {
                //  Add limit line
                StringBuilder limit = new StringBuilder();
                limit.Append($":FORMat:DATA ASCii;" +
                    $":CALCulate{chID}:TRACe{trace.MeasID}:LIMit:DATA ");
                limit.Append($"{trace.Limits.Count},");
                foreach (var trc in trace.Limits)
                {
                    limit.Append($"{(int)trc.Mode},");
                    limit.Append(Invariant($"{trc.XStart},"));
                    limit.Append(Invariant($"{trc.XStop},"));
                    limit.Append(Invariant($"{trc.YStart},"));
                    limit.Append(Invariant($"{trc.YStop},"));
                }
                // Drops the comma after the last YStop. Limits is non-empty here, so that comma
                // always exists.
                limit.Remove(limit.Length - 1, 1);
                limit.Append(";:FORMat:DATA REAL");
                VisaComm.SendCommand(limit.ToString());
                // This method only turns limit display on. With an empty Limits list it sends
                // nothing about limits, so any already on the instrument are left as they are.
                VisaComm.SendCommand($":CALCulate{chID}:TRACe{trace.MeasID}:LIMit:DISPlay:STATe ON");
            }

            //  Add markers
            for (int i = 0; i < trace.Markers.Count; i++)
            {
                // Markers are numbered by list position starting at 1, so a marker's own MarkerID
                // is not used. Frequencies pass through ParseFreq, so MinValue and MaxValue map to
                // the instrument limits.
                VisaComm.SendCommand(new string[]
                {
                    $":CALCulate{chID}:TRACe{measID}:MARKer{(i + 1).ToString()}:STATe ON",
                    $":CALCulate{chID}:TRACe{measID}:MARKer{(i + 1).ToString()}:X {ParseFreq(trace.Markers[i].Freq)}"
                });
            }
        }

        /// <summary>
        /// Activates the channel's window first, then sends frequency, points, IFBW, power, sweep
        /// type, averaging and title as one batch. After that it rewrites the segment table, sets
        /// the trace count and writes each trace, and only then waits for the instrument.
        /// </summary>
        protected void _SetChannel(VnaChannel channel)
        {

            List<string> commands = new List<string>();
            int chID = channel.ChannelID;
            commands.Add($":DISPlay:WINDow{chID}:ACTivate");
            commands.Add($":DISPlay:WINDow{chID}:ANNotation:MARKer:SINGle OFF");
            commands.Add($":SENSe{chID}:FREQuency:STARt {ParseFreq(channel.Start)}");
            commands.Add($":SENSe{chID}:FREQuency:STOP {ParseFreq(channel.Stop)}");
            commands.Add($":SENSe{chID}:SWEep:POINts {channel.Points}");
            commands.Add(Invariant($":SENSe{chID}:BANDwidth:RESolution {channel.IFBW}"));
            commands.Add(Invariant($":SOURce{chID}:POWer {channel.Power}"));
            commands.Add($":SENSe{chID}:SWEep:TYPE {ParseSweepType(channel.SweepType)}");
            commands.Add($":SENSe{chID}:AVERage:STATe {channel.AverageEnable}");
            commands.Add($":SENSe{chID}:AVERage:COUNt {channel.AverageCount}");
            // A null or blank Description turns the title off. Otherwise the text goes through
            // EscapeScpiString before being put inside single quotes.
            if (String.IsNullOrWhiteSpace(channel.Description) == true)
            {
                commands.Add($":DISPlay:WINDow{chID}:TITLe:STATe OFF");
            }
            else
            {
                commands.Add($":DISPlay:WINDow{chID}:TITLe:DATA '{EscapeScpiString(channel.Description)}'");
                commands.Add($":DISPlay:WINDow{chID}:TITLe:STATe ON");
            }
            commands.Add($":INITiate{chID}:CONTinuous ON");
            commands.Add($":TRIGger:SEQuence:AVERage ON");

            if (commands.Count > 0)
            {
                VisaComm.SendCommand(commands);
                commands.Clear();
            }

            //  Set Segments in this channel
            StringBuilder sSEG = new StringBuilder();
            // The header is 5,0,1,1,0,0 followed by the segment count. Traced through
            // _SyncChannel, this header means each segment carries start, stop, points, IFBW and
            // power, which is what the loop appends. Two segments give the header, then 2, then
            // ten values.
            sSEG.Append(
                $":FORMat:DATA ASCii;:SENSe{chID}:SEGMent:DATA 5,0,1,1,0,0,{channel.Segments.Count},");
            for (int i = 0; i < channel.Segments.Count; i++)
            {
                VnaSegment seg = channel.Segments[i];
                sSEG.Append(
                    this.ParseFreq(seg.Start) + "," +
                    this.ParseFreq(seg.Stop) + ",");
                sSEG.Append($"{seg.Points},");
                sSEG.Append(Invariant($"{seg.IFBW},"));
                sSEG.Append(Invariant($"{seg.Power},"));
            }
            // TrimEnd drops the trailing comma after the last segment. With zero segments it drops
            // the comma after the count instead. The format is switched back to REAL in the same
            // string, as for limit data.
            VisaComm.SendCommand(sSEG.ToString().TrimEnd(',') + ";:FORMat:DATA REAL");
            // The trace count is set before the loop below writes each trace by its MeasID.
            VisaComm.SendCommand($":CALCulate{chID}:PARameter:COUNt {channel.Traces.Count}");
            VisaComm.SendCommand($":CALCulate{chID}:MARKer:COUPle OFF");
            foreach (var trace in channel.Traces)
            {
                _SetTrace(chID, trace);
            }
            // One wait covers every command sent above, including those for all traces.
            VisaComm.WaitUntilDone();
        }

        /// <summary>
        /// Builds a trace whose TraceID and MeasID both equal measID and whose WindowID equals
        /// chID, then fills it from one query per setting. Enum.Parse ignores case but throws when
        /// the reply names no SParameterEnum member, and the whole sync then fails.
        /// </summary>
        protected virtual VnaTrace _SyncTrace(int chID, int measID)
        {
            VnaTrace trace = new VnaTrace
            {
                ChannelID = chID,
                TraceID = measID,
                MeasID = measID,
                WindowID = chID,
            };

            string rawPara = VisaComm.QueryString($":CALCulate{chID}:PARameter{measID}:DEFine?");
            string rawFormat = VisaComm.QueryString($":CALCulate{chID}:TRACe{measID}:FORMat?");

            trace.Param = (SParameterEnum)Enum.Parse(typeof(SParameterEnum), rawPara, true);
            trace.Format = ParseSParaFormat(rawFormat);
            trace.Visible = VisaComm.QueryDIO($":DISPlay:WINDow{chID}:TRACe{measID}:STATe?");
            trace.Scale.PDiv = VisaComm.QueryDouble($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:PDIVision?");
            trace.Scale.RLev = VisaComm.QueryDouble($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:RLEVel?");
            trace.Scale.RPos = VisaComm.QueryDouble($":DISPlay:WINDow{chID}:TRACe{measID}:Y:SCALe:RPOSition?");

            //  Marker
            for (int mk = 0; mk < 9; mk++)
            {
                // Markers 1 to 9 are probed one by one. Only those switched on are added, each
                // keeping its instrument number as MarkerID, so the list can have gaps such as 1
                // and 4.
                if (VisaComm.QueryDIO($":CALCulate{chID}:TRACe{measID}:MARKer{mk + 1}:STATe?") == DIO.ON)
                {
                    var marker = new VnaMarker();
                    marker.MarkerID = mk + 1;
                    marker.Freq = VisaComm.QueryDouble($":CALCulate{chID}:TRACe{measID}:MARKer{mk + 1}:X?");
                    trace.Markers.Add(marker);
                }
            }
            // The limit table is read only while limit display is on. Count and mode are parsed as
            // double and then truncated, so a reply such as 2.0 still gives 2. A reply with fewer
            // than count*5+1 values throws IndexOutOfRangeException.
            if (VisaComm.QueryDIO($":CALCulate{chID}:TRACe{measID}:LIMit:DISPlay:STATe?") == DIO.ON)
            {
                string[] infos = VisaComm.QueryString($":CALCulate{chID}:TRACe{measID}:LIMit:DATA?").Split(',');
                int num = (int)double.Parse(infos[0], CultureInfo.InvariantCulture);
                for (int i = 0; i < num; i++)
                {
                    var limit = new VnaLimit();
                    limit.Mode = (VnaLimitMode)(int)double.Parse(infos[i * 5 + 1], CultureInfo.InvariantCulture);
                    limit.XStart = double.Parse(infos[i * 5 + 2], CultureInfo.InvariantCulture);
                    limit.XStop = double.Parse(infos[i * 5 + 3], CultureInfo.InvariantCulture);
                    limit.YStart = double.Parse(infos[i * 5 + 4], CultureInfo.InvariantCulture);
                    limit.YStop = double.Parse(infos[i * 5 + 5], CultureInfo.InvariantCulture);
                    trace.Limits.Add(limit);
                }
            }
            return trace;
        }

        /// <summary>
        /// Activates the window, reads the sweep settings one query each, and reads the title only
        /// when it is shown. It then parses the segment table and syncs each trace. The segment
        /// query leaves ASCII format in force, so callers follow with _SetupFormat.
        /// </summary>
        protected virtual VnaChannel _SyncChannel(int chID)
        {
            VnaChannel ch = new VnaChannel { ChannelID = chID };
            //  Select channel
            VisaComm.SendCommand($":DISPlay:WINDow{chID}:ACTivate");
            //  Query channel parameters
            ch.Start = VisaComm.QueryDouble($":SENSe{chID}:FREQuency:STARt?");
            ch.Stop = VisaComm.QueryDouble($":SENSe{chID}:FREQuency:STOP?");
            ch.Points = VisaComm.QueryLong($":SENSe{chID}:SWEep:POINts?");
            ch.IFBW = VisaComm.QueryDouble($":SENSe{chID}:BANDwidth:RESolution?");
            ch.Power = VisaComm.QueryDouble($":SOURce{chID}:POWer?");
            ch.SweepType = ParseSweepType(VisaComm.QueryString($":SENSe{chID}:SWEep:TYPE?"));
            ch.AverageEnable = VisaComm.QueryDIO($":SENSe{chID}:AVERage:STATe?");
            ch.AverageCount = VisaComm.QueryInt($":SENSe{chID}:AVERage:COUNt?");
            if (VisaComm.QueryDIO($":DISPlay:WINDow{chID}:TITLe:STATe?") == DIO.ON)
            {
                ch.Description = VisaComm.QueryString($":DISPlay:WINDow{chID}:TITLe:DATA?");
            }

            //  Query segments
            string[] infos = VisaComm.QueryString(
                $":FORMat:DATA ASCii;:SENSe{chID}:SEGMent:DATA?").Split(',');
            int infIdx = 0;
            // Each header value is parsed and turned back into text, so a reply of 1.0 or +1
            // compares as "1" in the tests below. These header values decide which values each
            // segment carries.
            string rawSeg = double.Parse(infos[infIdx++], CultureInfo.InvariantCulture).ToString();
            string rawSweepType = double.Parse(infos[infIdx++], CultureInfo.InvariantCulture).ToString();
            string rawIFBW = double.Parse(infos[infIdx++], CultureInfo.InvariantCulture).ToString();
            string rawPower = double.Parse(infos[infIdx++], CultureInfo.InvariantCulture).ToString();
            string rawDelay = double.Parse(infos[infIdx++], CultureInfo.InvariantCulture).ToString();

            // When the first header value is 6 there is one more header value, which is skipped,
            // and each segment below also carries one extra value that is skipped.
            if (rawSeg.Trim() == "6")
            {
                infIdx++;
            }
            string rawCWFreq = double.Parse(infos[infIdx++], CultureInfo.InvariantCulture).ToString();

            int num = int.Parse(double.Parse(infos[infIdx++], CultureInfo.InvariantCulture).ToString());
            for (int i = 0; i < num; i++)
            {
                var seg = new VnaSegment();
                string rawStart = infos[infIdx++];
                string rawStop = infos[infIdx++];
                // With sweep type 1 the two values are treated as a middle and a width: 1e9 and
                // 2e8 give Start 9e8 and Stop 1.1e9. Otherwise they are taken as start and stop
                // directly.
                if (rawSweepType.Trim() == "1")
                {
                    seg.Start = double.Parse(rawStart, CultureInfo.InvariantCulture) - (double.Parse(rawStop, CultureInfo.InvariantCulture) / 2);
                    seg.Stop = double.Parse(rawStart, CultureInfo.InvariantCulture) + (double.Parse(rawStop, CultureInfo.InvariantCulture) / 2);
                }
                else
                {
                    seg.Start = double.Parse(rawStart, CultureInfo.InvariantCulture);
                    seg.Stop = double.Parse(rawStop, CultureInfo.InvariantCulture);
                }
                seg.Points = long.Parse(double.Parse(infos[infIdx++], CultureInfo.InvariantCulture).ToString());
                // IFBW and power are read only when their header flags are nonzero; otherwise the
                // segment keeps its default values. Delay, the extra field and CW values are
                // stepped over, not stored.
                if (rawIFBW.Trim() != "0")
                {
                    seg.IFBW = double.Parse(infos[infIdx++], CultureInfo.InvariantCulture);
                }
                if (rawPower.Trim() != "0")
                {
                    seg.Power = double.Parse(infos[infIdx++], CultureInfo.InvariantCulture);
                }
                if (rawDelay.Trim() != "0")
                {
                    infIdx++;
                }
                if (rawSeg.Trim() == "6")
                {
                    infIdx++;
                }
                if (rawCWFreq.Trim() != "0")
                {
                    infIdx++;
                }
                ch.Segments.Add(seg);
            }

            // Each trace is addressed by position, from 1 to the reported parameter count.
            num = VisaComm.QueryInt($":CALCulate{chID}:PARameter:COUNt?");
            for (int i = 0; i < num; i++)
            {
                //  Query trace
                VnaTrace trace = _SyncTrace(chID, i + 1);
                ch.Traces.Add(trace);
            }
            return ch;
        }

        /// <summary>
        /// Channels are numbered from 1 to the count implied by the display split and synced in
        /// that order. The format reset runs once after all of them.
        /// </summary>
        protected VnaState _SyncState()
        {
            VnaState state = new VnaState();
            var split = VisaComm.QueryString(":DISPlay:SPLit?");
            var count = this.GetWindowCount(split);
            for (int i = 0; i < count; i++)
            {
                VnaChannel ch = _SyncChannel(i + 1);
                state.Channels.Add(ch);
            }
            _SetupFormat();
            return state;
        }

        /// <summary>
        /// Maps source and scope to two commands sent as one batch. Enum values not listed fall to
        /// default, giving INTernal and ACTive.
        /// </summary>
        protected void _SetupTrigger(VnaTrigger trigger)
        {
            List<string> cmds = new List<string>();
            switch (trigger.Source)
            {
                default:
                case VnaTriggerSourceEnum.By_VNA:
                    cmds.Add($":TRIGger:SEQuence:SOURce INTernal");
                    break;
                case VnaTriggerSourceEnum.By_Program:
                    cmds.Add($":TRIGger:SEQuence:SOURce BUS");
                    break;
            }
            switch (trigger.Scope)
            {
                default:
                case VnaTriggerScopeEnum.Channel:
                    cmds.Add($":TRIGger:SEQuence:SCOPe ACTive");
                    break;
                case VnaTriggerScopeEnum.Global:
                    cmds.Add($":TRIGger:SEQuence:SCOPe ALL");
                    break;
            }
            if (cmds.Any())
                VisaComm.SendCommand(cmds);
        }

        /// <summary>
        /// The display is enabled only when both Enable and Update are ON. Touchable is inverted
        /// into the key lock: Touchable ON sends KLOCk OFF for keyboard and mouse, and any other
        /// value locks both.
        /// </summary>
        protected void _SetupDisplay(VnaDisplay display)
        {
            DIO val = (display.Enable == DIO.ON) && (display.Update == DIO.ON) ?
                DIO.ON : DIO.OFF;
            SendCommand($":DISPlay:ENABLE {val.ToString()}");
            val = display.Touchable == DIO.ON ? DIO.OFF : DIO.ON;
            SendCommand($":SYSTem:KLOCk:KBD {val.ToString()}");
            SendCommand($":SYSTem:KLOCk:MOUSe {val.ToString()}");
        }

        /// <summary>
        /// Turns the display off and sends *RST, so settings not described by state return to reset
        /// values. It then sets the split for the channel count, renumbers channels 1..n and their
        /// traces 1..m in the given objects, and applies them. If any step throws, the remaining
        /// steps are skipped, including turning the display back on.
        /// </summary>
        protected void _SetupState(VnaState state)
        {
            VisaComm.SendCommand($":DISPlay:ENABle OFF");
            VisaComm.SendCommand($"*RST");

            // Three channels give D1_2_3. Five give D123_456, which has six windows, and only five
            // of them receive settings.
            var split = GetWindowSplit(state.Channels.Count);
            VisaComm.SendCommand($":DISPlay:SPLit {split}");

            for (int i = 0; i < state.Channels.Count; i++)
            {
                state.Channels[i].ChannelID = i + 1;
                for (int j = 0; j < state.Channels[i].Traces.Count; j++)
                {
                    state.Channels[i].Traces[j].TraceID = j + 1;
                    state.Channels[i].Traces[j].MeasID = j + 1;
                }
            }

            foreach (var channel in state.Channels)
            {
                _SetChannel(channel);
            }
            VisaComm.SendCommand($":DISPlay:ENABle ON");
            _SetupFormat();
        }

        /// <summary>
        /// Restores binary REAL transfer with normal byte order. _SyncChannel leaves ASCII in
        /// force, so SyncChannel and _SyncState call this afterwards.
        /// </summary>
        protected virtual void _SetupFormat()
        {
            VisaComm.SendCommand($":FORMat:DATA REAL;" +
                $":FORMat:BORDer NORMal");
        }

        /// <summary>
        /// The marker number is used as given, with no check that the marker is switched on.
        /// </summary>
        protected void _QueryMarker(int chID, int measID, int mkID, out double y)
        {
            y = VisaComm.QueryDouble($":CALCulate{chID}:TRACe{measID}:" +
                $"MARKer{mkID}:Y?");
        }

        protected void _QueryMarker(int chID, int measID, int mkID, out double x, out double y)
        {
            x = VisaComm.QueryDouble($":CALCulate{chID}:TRACe{measID}:" +
                $"MARKer{mkID}:X?");
            y = VisaComm.QueryDouble($":CALCulate{chID}:TRACe{measID}:" +
                $"MARKer{mkID}:Y?");
        }
    }
}
