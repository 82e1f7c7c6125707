/*
 * Controls a network analyzer over SCPI by overriding the VnaBase operations. The public
 * operations return early with true (and empty or default results) when IsSimulate is set;
 * otherwise they build command strings, send them through VisaComm or the base SendCommand
 * helpers, and turn any exception into a false return with out values set to null. Configuration
 * flows downward: SetState renumbers the channels and traces in the given VnaState, then
 * SetChannel applies each channel through _SetChannel, which calls _SetTrace for every trace.
 * Reading flows the other way: _SyncState counts the channel catalog and builds each channel with
 * _SyncChannel, which parses the segment list and calls _SyncTrace for every measurement. The
 * ParseSParaFormat and ParseSweepType pairs translate between the program's enums and the
 * instrument's keywords in both directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using static System.FormattableString;

namespace DraroVia.Device
{
    /// <summary>
    /// Trace-level commands use the CALCulate{ch}:MEASure{n} tree, so traces are addressed by
    /// channel number and measurement number (MeasID) rather than by display trace number.
    /// </summary>
    public class E5080A : VnaBase
    {
        public E5080A(string name) : base(name)
        {
        }

        /// <summary>
        /// Joins the path parts with backslashes, so LoadFile("D:", "dir", "x") sends D:\dir\x. The
        /// joined path is escaped and placed inside single quotes. The call then waits for the
        /// instrument to report completion before returning true.
        /// </summary>
        public override bool LoadFile(params string[] paths)
        {
            if (IsSimulate)
            {
                return true;
            }

            try
            {
                string path = string.Join(@"\", paths);

                SendCommandAndWaitUntilDone($"MMEMory:LOAD '{EscapeScpiString(path)}'");

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same joining and escaping as LoadFile, but issues the store command. A failure
        /// while sending or waiting yields false.
        /// </summary>
        public override bool SaveFile(params string[] paths)
        {
            if (IsSimulate)
            {
                return true;
            }

            try
            {
                string path = string.Join(@"\", paths);

                SendCommandAndWaitUntilDone($"MMEMory:STORe '{EscapeScpiString(path)}'");

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the system-wide channel hold command without waiting for completion, unlike
        /// LoadFile and SaveFile.
        /// </summary>
        public override bool HoldAllChannels()
        {
            if (IsSimulate)
            {
                return true;
            }

            try
            {
                SendCommand(":SYSTem:CHANnels:HOLD");

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds one command batch: a sweep mode for each channel number from 1 up to the number
        /// of catalog entries, then the trigger scope, and sends it in a single call. The catalog
        /// reply is only counted, so a reply of "1,2" produces commands for SENSe1 and SENSe2.
        /// By_VNA sets continuous sweeps; By_Program sets HOLD, which leaves sweeps to explicit
        /// triggers such as TriggerOnceAndWaitUntilDone. Any other source adds no sweep-mode
        /// commands.
        /// </summary>
        public override bool SetupTrigger(VnaTrigger trigger)
        {
            if (IsSimulate)
            {
                return true;
            }

            List<string> tmp = new List<string>();

            if (IsSimulate)
            {
                return true;
            }

            // New method
            int nCount = 0;

            try
            {
                string res = VisaComm.QueryString("SYSTem:CHANnels:CATalog?");
                string[] ids = res.Split(',');

                nCount = ids.Length;
            }
            catch (Exception e)
            {
                return false;
            }

            switch (trigger.Source)
            {
                case VnaTriggerSourceEnum.By_VNA:
                    for (int i = 1; i <= nCount; i++)
                    {
                        tmp.Add($":SENSe{i}:SWEep:MODE CONTinuous");
                    }

                    break;
                case VnaTriggerSourceEnum.By_Program:
                    for (int i = 1; i <= nCount; i++)
                    {
                        tmp.Add($":SENSe{i}:SWEep:MODE HOLD");
                    }
                    break;
            }

            // Any scope other than Global, including Channel, falls through to CURRent.
            switch (trigger.Scope)
            {
                case VnaTriggerScopeEnum.Global:
                    tmp.Add(":TRIGger:SEQuence:SCOPe ALL");
                    break;
                case VnaTriggerScopeEnum.Channel:
                default:
                    tmp.Add(":TRIGger:SEQuence:SCOPe CURRent");
                    break;
            }

            try
            {
                // Nothing is sent until every command is built, so a failed catalog query above
                // leaves the instrument untouched.
                VisaComm.SendCommand(tmp);

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the current visible, enable and update states first and sends only the settings
        /// that differ. A call that already matches the instrument sends no commands at all. The
        /// new values go out as the text their DIO ToString produces.
        /// </summary>
        public override bool SetupDisplay(VnaDisplay display)
        {
            try
            {
                if (IsSimulate)
                {
                    return true;
                }

                DIO OldVisible = VisaComm.QueryDIO(":DISPlay:VISible?");
                DIO OldEnable = VisaComm.QueryDIO(":DISPlay:ENABLe?");
                DIO OldUpdate = VisaComm.QueryDIO(":DISPlay:UPDate:STATe?");

                if (OldVisible != display.Visible)
                {
                    VisaComm.SendCommand(":DISPlay:VISible " + display.Visible.ToString());
                }

                if (OldEnable != display.Enable)
                {
                    VisaComm.SendCommand(":DISPlay:ENABLE " + display.Enable.ToString());
                }

                if (OldUpdate != display.Update)
                {
                    VisaComm.SendCommand(":DISPlay:UPDate:STATe " + display.Update.ToString());
                }

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Defines the measurement's parameter from the enum name in quotes and sets its format in
        /// one two-command batch. ParseSParaFormat maps the format to the instrument keyword and
        /// falls back to MLOGarithmic for unlisted values.
        /// </summary>
        public override bool SetTraceMeasurement(int chID, int trID, SParameterEnum para, SParameterFormatEnum format)
        {
            if (IsSimulate)
            {
                return true;
            }

            try
            {
                VisaComm.SendCommand(new string[] {
                    $":CALCulate{chID}:MEASure{trID}:DEFine '{para.ToString()}'",
                    $":CALCulate{chID}:MEASure{trID}:FORMat {ParseSParaFormat(format)}",
                });

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Format-only counterpart of SetTraceMeasurement, for a measurement that is already
        /// defined.
        /// </summary>
        public override bool SetTraceFormat(int chID, int trID, SParameterFormatEnum format)
        {
            if (IsSimulate)
            {
                return true;
            }

            try
            {
                VisaComm.SendCommand($":CALCulate{chID}:MEASure{trID}:FORMat {ParseSParaFormat(format)}");

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends through the base SendCommand helper rather than calling VisaComm directly.
        /// </summary>
        public override bool SetCorrection(int chID, DIO enable)
        {
            if (IsSimulate)
            {
                return true;
            }

            try
            {
                SendCommand(new string[] { // ignore IFBW mismatch
                    $":SENSe{chID}:CORRection:STATe {enable.ToString()}"
                });

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Before every read, switches data transfer to 64-bit binary reals in normal byte order,
        /// so the block that QueryDoubleBlock parses always has that layout. It then picks the
        /// endpoint from dataType. In simulation it returns a zero-filled array of fixed length
        /// without touching the instrument.
        /// </summary>
        public override bool QueryData(int chID, int trID, VnaQueryDataType dataType, out double[] data)
        {
            if (IsSimulate)
            {
                data = new double[802 * 2];

                return true;
            }

            try
            {
                // Assigned before the switch so that an unmatched dataType still sets the out
                // value, leading to a false return without an exception.
                data = null;

                // Set format
                VisaComm.SendCommand(":FORMat:DATA REAL,64;:FORMat:BORDer NORMal");

                switch (dataType)
                {
                    case VnaQueryDataType.FormattedData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:MEASure{trID}:DATA:FDATA?");
                        break;
                    case VnaQueryDataType.CorrectedData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:MEASure{trID}:DATA:SDATA?");
                        break;
                    case VnaQueryDataType.XAxis:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:MEASure{trID}:DATA:XAXis?");
                        break;
                    case VnaQueryDataType.FormattedMemoryData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:MEASure{trID}:DATA:FMEMory?");
                        break;
                    case VnaQueryDataType.CorrectedMemoryData:
                        data = VisaComm.QueryDoubleBlock($":CALCulate{chID}:MEASure{trID}:DATA:SMEMory?");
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

        /// <summary>
        /// Addresses the data by the trace's ChannelID and MeasID; TraceID plays no part here.
        /// </summary>
        public override bool QueryData(VnaTrace trace, VnaQueryDataType dataType, out double[] data)
        {
            return QueryData(trace.ChannelID, trace.MeasID, dataType, out data);
        }

        /// <summary>
        /// Counterpart of QueryData for uploads: the same binary format setup, then SendData to the
        /// matching endpoint. XAxis has no case here, so writing it, or any other unlisted type,
        /// sends only the format command and still returns true.
        /// </summary>
        public override bool WriteData(int chID, int trID, VnaQueryDataType dataType, double[] data)
        {
            if (IsSimulate)
            {
                return true;
            }

            try
            {
                // Set format
                VisaComm.SendCommand(":FORMat:DATA REAL,64;:FORMat:BORDer NORMal");

                switch (dataType)
                {
                    case VnaQueryDataType.FormattedData:
                        VisaComm.SendData($":CALCulate{chID}:MEASure{trID}:DATA:FDATA", data);
                        break;
                    case VnaQueryDataType.CorrectedData:
                        VisaComm.SendData($":CALCulate{chID}:MEASure{trID}:DATA:SDATA", data);
                        break;
                    case VnaQueryDataType.FormattedMemoryData:
                        VisaComm.SendData($":CALCulate{chID}:MEASure{trID}:DATA:FMEMory", data);
                        break;
                    case VnaQueryDataType.CorrectedMemoryData:
                        VisaComm.SendData($":CALCulate{chID}:MEASure{trID}:DATA:SMEMory", data);
                        break;
                }

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears averaging, then starts a GROups sweep and waits for completion. The group count
        /// is not set here, so the value last set by _SetChannel applies: the average count when
        /// averaging is on, otherwise 1. In simulation it only sleeps 100 ms.
        /// </summary>
        public override bool TriggerOnceAndWaitUntilDone(int chID)
        {
            if (IsSimulate)
            {
                System.Threading.Thread.Sleep(100);

                return true;
            }

            try
            {
                SendCommandAndWaitUntilDone(new string[] {
                    $":SENSe{chID}:AVERage:CLEar",
                    $":SENSe{chID}:SWEep:MODE GROups",
                });

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Also selects the channel window's trace and forces the group count to 1 before starting
        /// the sweep, and passes timeout on to SendCommandAndWaitUntilDone. The count stays at 1
        /// afterwards, replacing the value _SetChannel derived from averaging.
        /// </summary>
        public override bool TriggerOnceAndWaitUntilDone(int chID, TimeSpan timeout)
        {
            if (IsSimulate)
            {
                System.Threading.Thread.Sleep(100);

                return true;
            }

            try
            {
                SendCommandAndWaitUntilDone(new string[] {
                    $":DISPlay:WINDow{chID}:TRACe:SELect",
                    $":SENSe{chID}:AVERage:CLEar",
                    $":SENSe{chID}:SWEep:GROups:COUNt 1",
                    $":SENSe{chID}:SWEep:MODE GROups",
                }, timeout);

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns display updates off while reconfiguring and back on at the end. They are also
        /// turned back on when the channel count cannot be read.
        /// </summary>
        public override bool SetState(VnaState state)
        {
            if (IsSimulate)
            {
                return true;
            }

            try
            {
                // Disable Update
                VisaComm.SendCommand(":DISPlay:ENABle OFF");

                if (GetChannelCount(out int nHardwareCount) == false)
                {
                    VisaComm.SendCommand(":DISPlay:ENABle ON");
                    return false;
                }

                // Channels above the requested count are taken out of continuous triggering,
                // highest number first, and are not deleted. For example, 4 hardware channels and
                // 2 in the state send INITiate4 and then INITiate3 OFF.
                if (nHardwareCount > state.Channels.Count)
                {
                    for (int i = nHardwareCount; i > state.Channels.Count; i--)
                    {
                        VisaComm.SendCommand($":INITiate{i}:CONTinuous OFF");
                    }
                }

                // Apply the order IDs
                for (int i = 0; i < state.Channels.Count; i++)
                {
                    // This changes the caller's VnaState: IDs become 1-based list positions, and
                    // each trace gets the same number for TraceID and MeasID. For example, the
                    // second trace of the third channel becomes channel 3, trace and measurement
                    // 2.
                    state.Channels[i].ChannelID = i + 1;

                    for (int j = 0; j < state.Channels[i].Traces.Count; j++)
                    {
                        state.Channels[i].Traces[j].TraceID = j + 1;
                        state.Channels[i].Traces[j].MeasID = j + 1;
                    }
                }

                foreach (VnaChannel channel in state.Channels)
                {
                    // The bool returned by SetChannel is not checked, so the overall result
                    // depends only on exceptions that reach the catch below.
                    SetChannel(channel);
                }

                // Enable Update
                VisaComm.SendCommand(":DISPlay:ENABle ON");

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Converts any exception from _SetChannel into false. The channel is addressed by its
        /// ChannelID, so callers outside SetState must set that value themselves.
        /// </summary>
        public override bool SetChannel(VnaChannel channel)
        {
            if (IsSimulate)
            {
                return true;
            }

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
        /// Converts any exception from _SetTrace into false. The trace is addressed by its MeasID
        /// within chID.
        /// </summary>
        public override bool SetTrace(int chID, VnaTrace trace)
        {
            if (IsSimulate)
            {
                return true;
            }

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
        /// Returns the raw comma-separated catalog entries as unparsed strings. Simulation reports
        /// a single channel, "1".
        /// </summary>
        public override bool GetChannelIDs(out string[] IDs)
        {
            if (IsSimulate)
            {
                IDs = new string[] { "1" };

                return true;
            }

            try
            {
                string res = VisaComm.QueryString("SYSTem:CHANnels:CATalog?");
                IDs = res.Split(',');

                return true;
            }
            catch (Exception e)
            {
                IDs = null;

                return false;
            }
        }

        /// <summary>
        /// Read all information from current state, convert them to structures and return it.
        /// </summary>
        public override bool SyncState(out VnaState state)
        {
            if (IsSimulate)
            {
                state = new VnaState();

                return true;
            }

            try
            {
                // Any query or parse failure while walking the channels discards the partial
                // result and yields a null state.
                state = _SyncState();

                return true;
            }
            catch (Exception e)
            {
                state = null;

                return false;
            }
        }

        /// <summary>
        /// Simulation returns a new default VnaChannel; otherwise a failure yields null.
        /// </summary>
        public override bool SyncChannel(int chID, out VnaChannel channel)
        {
            if (IsSimulate)
            {
                channel = new VnaChannel();

                return true;
            }

            try
            {
                channel = _SyncChannel(chID);

                return true;
            }
            catch (Exception e)
            {
                channel = null;

                return false;
            }
        }

        /// <summary>
        /// Simulation returns a new default VnaTrace; otherwise a failure yields null.
        /// </summary>
        public override bool SyncTrace(int chID, int trID, out VnaTrace trace)
        {
            if (IsSimulate)
            {
                trace = new VnaTrace();

                return true;
            }

            try
            {
                trace = _SyncTrace(chID, trID);

                return true;
            }
            catch (Exception e)
            {
                trace = null;

                return false;
            }
        }

        /// <summary>
        /// Selects the REAL data format with normal byte order. QueryData and WriteData set REAL,64
        /// themselves on each call, and the limit and segment uploads switch to ASCII.
        /// </summary>
        public override bool SetupFormat()
        {
            if (IsSimulate)
            {
                return true;
            }

            try
            {
                VisaComm.SendCommand(":FORMat:DATA REAL;:FORMat:BORDer NORMal");

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Maps each format to the instrument's long-form keyword; any value not listed becomes
        /// MLOGarithmic.
        /// </summary>
        public virtual string ParseSParaFormat(SParameterFormatEnum format)
        {
            switch (format)
            {
                case SParameterFormatEnum.MLIN: return "MLINear";
                case SParameterFormatEnum.MLOG: return "MLOGarithmic";
                case SParameterFormatEnum.PHAS: return "PHASe";
                case SParameterFormatEnum.UPH: return "UPHase";
                case SParameterFormatEnum.IMAG: return "IMAGinary";
                case SParameterFormatEnum.REAL: return "REAL";
                case SParameterFormatEnum.POL: return "POLar";
                case SParameterFormatEnum.SMIT: return "SMITh";
                case SParameterFormatEnum.SADM: return "SADMittance";
                case SParameterFormatEnum.GDEL: return "GDELay";
                case SParameterFormatEnum.SWR: return "SWR";
                default: return "MLOGarithmic";
            }
        }

        /// <summary>
        /// Accepts both the short and the long keyword spelling, for example "PHAS" or "PHASe" for
        /// PHAS. Matching is exact and case-sensitive, so any other text becomes MLOG.
        /// </summary>
        public virtual SParameterFormatEnum ParseSParaFormat(string format)
        {
            switch (format)
            {
                case "MLIN":
                case "MLINear": return SParameterFormatEnum.MLIN;
                case "MLOG":
                case "MLOGarithmic": return SParameterFormatEnum.MLOG;
                case "PHAS":
                case "PHASe": return SParameterFormatEnum.PHAS;
                case "UPH":
                case "UPHase": return SParameterFormatEnum.UPH;
                case "IMAG":
                case "IMAGinary": return SParameterFormatEnum.IMAG;
                case "REAL": return SParameterFormatEnum.REAL;
                case "POL":
                case "POLar": return SParameterFormatEnum.POL;
                case "SMIT":
                case "SMITh": return SParameterFormatEnum.SMIT;
                case "SADM":
                case "SADMittance": return SParameterFormatEnum.SADM;
                case "GDEL":
                case "GDELay": return SParameterFormatEnum.GDEL;
                case "SWR": return SParameterFormatEnum.SWR;
                default: return SParameterFormatEnum.MLOG;
            }
        }

        /// <summary>
        /// Maps each sweep type to its long-form keyword; unlisted values become LINear.
        /// </summary>
        public virtual string ParseSweepType(VnaSweepType sweep)
        {
            switch (sweep)
            {
                case VnaSweepType.Linear: return "LINear";
                case VnaSweepType.Log: return "LOGarithmic";
                case VnaSweepType.Power: return "POWer";
                case VnaSweepType.CW: return "CW";
                case VnaSweepType.Segment: return "SEGMent";
                default: return "LINear";
            }
        }

        /// <summary>
        /// Accepts short or long spellings with exact, case-sensitive matching; anything
        /// unrecognized becomes Linear.
        /// </summary>
        public virtual VnaSweepType ParseSweepType(string sweep)
        {
            switch (sweep)
            {
                case "LIN":
                case "LINear": return VnaSweepType.Linear;
                case "LOG":
                case "LOGarithmic": return VnaSweepType.Log;
                case "POW":
                case "POWer": return VnaSweepType.Power;
                case "CW": return VnaSweepType.CW;
                case "SEGM":
                case "SEGMent": return VnaSweepType.Segment;
                default: return VnaSweepType.Linear;
            }
        }

        /// <summary>
        /// double.MinValue and double.MaxValue act as markers for the instrument's MIN and MAX
        /// keywords; any other value is written as a plain number.
        /// </summary>
        protected string ParseFreq(double freq)
        {
            if (freq == double.MinValue)
            {
                return "MIN";
            }
            else if (freq == double.MaxValue)
            {
                return "MAX";
            }
            else
            {
                // The invariant culture keeps a point as the decimal separator under any locale.
                return freq.ToString(CultureInfo.InvariantCulture);
            }
        }

        // The implementation of all public virtual functions should not depend on any other
        // public virtual function
        protected override bool _UpdateParameters()
        {
            try
            {
                // The port count is the number of comma-separated entries in the source catalog
                // reply; for example, four names give 4.
                PortCount = VisaComm.QueryString("SOURce:CATalog?").Split(',').Length;

                MinFreq = VisaComm.QueryDouble(":SYSTem:CAPability:FREQuency:MINimum?");
                MaxFreq = VisaComm.QueryDouble(":SYSTem:CAPability:FREQuency:MAXimum?");

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Counts the entries in the channel catalog reply; count stays 0 when the query throws. An
        /// empty reply still splits into one element and gives 1.
        /// </summary>
        protected bool GetChannelCount(out int count)
        {
            count = 0;

            try
            {
                string res = VisaComm.QueryString($":SYSTem:CHANnels:CATalog?");
                string[] ids = res.Split(',');

                count = ids.Length;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies one trace in several sends. The first is the definition and format, plus the
        /// display feed and Y scaling when the trace is visible. Then come the limit table, the
        /// limit display state, and one command pair per marker. Exceptions propagate; the public
        /// wrappers catch them.
        /// </summary>
        protected void _SetTrace(int chID, VnaTrace trace)
        {
            List<string> tmp = new List<string>();

            int trID = trace.MeasID;

            tmp.Add($":DISPlay:WINDow{chID}:STATe ON");
            tmp.Add($":CALCulate{chID}:MEASure{trID}:DEFine '{trace.Param.ToString()}'");
            tmp.Add($":CALCulate{chID}:MEASure{trID}:FORMat {ParseSParaFormat(trace.Format)}");

            if (trace.Visible == DIO.ON)
            {
                VnaScale scale = trace.Scale;

                // The scale values go through Invariant, so decimals are written with a point in
                // any locale.
                tmp.Add($":DISPlay:MEASure{trID}:FEED {chID}");
                tmp.Add(Invariant($":DISPlay:MEASure{trID}:Y:SCALe:PDIVision {scale.PDiv}"));
                tmp.Add(Invariant($":DISPlay:MEASure{trID}:Y:SCALe:RLEVel {scale.RLev}"));
                tmp.Add(Invariant($":DISPlay:MEASure{trID}:Y:SCALe:RPOSition {scale.RPos}"));

                tmp.Add($":DISPlay:WINDow{chID}:Y:SCALe:DIVisions 10"); // Always set to a fixed number of division
            }

            VisaComm.SendCommand(tmp);
            tmp.Clear();

            // Setup limitation
            if (trace.Limits.Count > 0)
            {
                // The limit table is sent as ASCII: the count, then five values per limit (mode as
                // its integer enum value, X start, X stop, Y start, Y stop). For example, two
                // limits give 2 followed by ten values. The comma after the last value is trimmed
                // before sending. The data format is left at ASCII afterwards.
                StringBuilder sb = new StringBuilder();

                sb.Append($":FORMat:DATA ASCii;:CALCulate{chID}:MEASure{trID}:LIMit:DATA {trace.Limits.Count},");

                foreach (VnaLimit limit in trace.Limits)
                {
                    sb.Append($"{(int)limit.Mode},");
                    sb.Append(Invariant($"{limit.XStart},"));
                    sb.Append(Invariant($"{limit.XStop},"));
                    sb.Append(Invariant($"{limit.YStart},"));
                    sb.Append(Invariant($"{limit.YStop},"));
                }

                VisaComm.SendCommand(sb.ToString().Trim(new char[] { ',' }));
            }

            // Enable limitation
            VisaComm.SendCommand($":CALCulate{chID}:MEASure{trID}:LIMit:DISPlay:STATe {(trace.Limits.Count > 0).ToDIO()}");

            // Setup makers
            for (int i = 0; i < trace.Markers.Count; i++)
            {
                // Markers are numbered from 1 by list position, so the first marker becomes
                // MARKer1. Only markers 1 through Markers.Count are touched.
                VisaComm.SendCommand(new string[] {
                    $":CALCulate{chID}:MEASure{trID}:MARKer{(i + 1).ToString()}:STATe ON",
                    Invariant($":CALCulate{chID}:MEASure{trID}:MARKer{(i + 1).ToString()}:X {trace.Markers[i].Freq}")
                });
            }
        }

        /// <summary>
        /// Applies a channel in a fixed order: the sweep settings as one batch, then the segment
        /// table, then every trace. It finishes with a single wait for completion. The channel is
        /// addressed by ChannelID, which SetState assigns before calling this.
        /// </summary>
        protected void _SetChannel(VnaChannel channel)
        {
            List<string> tmp = new List<string>();

            int chID = channel.ChannelID;

            tmp.Add($":DISPlay:WINDow{chID}:ACTivate");

            // ParseFreq lets the MIN and MAX markers through as keywords, and plain frequencies
            // are written culture-invariantly.
            tmp.Add($":SENSe{chID}:FREQuency:STARt {ParseFreq(channel.Start)}");
            tmp.Add($":SENSe{chID}:FREQuency:STOP {ParseFreq(channel.Stop)}");
            tmp.Add($":SENSe{chID}:SWEep:POINts {channel.Points}");
            tmp.Add(Invariant($":SENSe{chID}:BANDwidth:RESolution {channel.IFBW}"));
            tmp.Add(Invariant($":SOURce{chID}:POWer {channel.Power}"));

            tmp.Add($":SENSe{chID}:SWEep:TYPE {ParseSweepType(channel.SweepType)}");

            tmp.Add($":SENSe{chID}:AVERage:STATe {channel.AverageEnable}");
            tmp.Add($":SENSe{chID}:AVERage:COUNt {channel.AverageCount}");

            // The group count follows averaging, so a GROups trigger from
            // TriggerOnceAndWaitUntilDone(chID) runs AverageCount groups. For example, averaging
            // on with count 16 gives 16; averaging off gives 1.
            long groupCount = (channel.AverageEnable == DIO.ON) ? channel.AverageCount : 1;
            tmp.Add($":SENSe{chID}:SWEep:GROups:COUNt {groupCount}");

            // A blank or whitespace-only description turns the title off. Otherwise the escaped
            // description is written in quotes and the title is shown.
            if (string.IsNullOrWhiteSpace(channel.Description) == true)
            {
                tmp.Add($":DISPlay:WINDow{chID}:TITLe:STATe OFF");
            }
            else
            {
                tmp.Add($":DISPlay:WINDow{chID}:TITLe:DATA '{EscapeScpiString(channel.Description)}'");
                tmp.Add($":DISPlay:WINDow{chID}:TITLe:STATe ON");
            }

            tmp.Add($":INITiate{chID}:CONTinuous ON");

            if (tmp.Count > 0)
            {
                VisaComm.SendCommand(tmp);
                tmp.Clear();
            }

            // Set segments
            {
                StringBuilder sb = new StringBuilder();

                // The segment table is always sent, even with no segments, in which case the list
                // ends with a count of 0. After the fixed leading fields and the count, each
                // segment adds five values in the order start, stop, points, IFBW, power. This
                // differs from the order that _SyncChannel reads back.
                sb.Append($":FORMat:DATA ASCii;:SENSe{chID}:SEGMent:DATA 5,0,1,1,0,0,{channel.Segments.Count},");

                for (int i = 0; i < channel.Segments.Count; i++)
                {
                    VnaSegment segment = channel.Segments[i];

                    // Note: The IFBW parameter is not used in the linear and log frequency sweep mode.
                    sb.Append(ParseFreq(segment.Start) + "," + ParseFreq(segment.Stop) + ",");

                    sb.Append($"{segment.Points},"); // Note: There are 801-point and 201-point in the segment sweep mode.
                    sb.Append(Invariant($"{segment.IFBW},"));
                    sb.Append(Invariant($"{segment.Power},"));
                }

                // Query, Write or Read - New method
                VisaComm.SendCommand(sb.ToString().TrimEnd(new char[] { ',' }));
            }

            // Set traces
            foreach (VnaTrace trace in channel.Traces)
            {
                // Every trace is applied under the channel's ChannelID; each trace's own ChannelID
                // is not used.
                _SetTrace(chID, trace);
            }

            // Blocks once, through VisaComm.WaitUntilDone, after all settings for this channel
            // have been sent.
            VisaComm.WaitUntilDone();
        }

        /// <summary>
        /// Rebuilds one trace from the instrument. The window and trace numbers come from the
        /// measurement, the parameter and format from CALCulate, and visibility and Y scaling from
        /// the window and trace pair just found. Name is built as "Tr" plus trID, for example
        /// "Tr3". Markers and limits are not read back.
        /// </summary>
        protected VnaTrace _SyncTrace(int chID, int trID)
        {
            VnaTrace trace = new VnaTrace()
            {
                ChannelID = chID,
                MeasID = trID,
                Name = $"Tr{trID}",
            };

            // Parameters from traces
            // Only returns the first window.
            trace.WindowID = VisaComm.QueryInt($":SYSTem:MEASurement{trace.MeasID}:WINDow?");

            // Only returns the first trace.
            trace.TraceID = VisaComm.QueryInt($":SYSTem:MEASurement{trace.MeasID}:TRACe?");

            string sParam = VisaComm.QueryString($":CALCulate{trace.ChannelID}:MEASure{trace.MeasID}:PARameter?");
            string format = VisaComm.QueryString($":CALCulate{trace.ChannelID}:MEASure{trace.MeasID}:FORMat?");

            // Enum.Parse ignores case here but throws on text that names no SParameterEnum member;
            // SyncTrace turns that exception into false.
            trace.Param = (SParameterEnum)SParameterEnum.Parse(typeof(SParameterEnum), sParam, true);
            trace.Format = ParseSParaFormat(format);

            // Parameters from display
            trace.Visible = VisaComm.QueryDIO($":DISPlay:WINDow{trace.WindowID}:TRACe{trace.TraceID}:STATe?");

            // Scaling is read through the window and trace address, whereas _SetTrace writes it
            // through DISPlay:MEASure{n}.
            trace.Scale.PDiv = VisaComm.QueryDouble($":DISPlay:WINDow{trace.WindowID}:TRACe{trace.TraceID}:Y:SCALe:PDIVision?");
            trace.Scale.RLev = VisaComm.QueryDouble($":DISPlay:WINDow{trace.WindowID}:TRACe{trace.TraceID}:Y:SCALe:RLEVel?");
            trace.Scale.RPos = VisaComm.QueryDouble($":DISPlay:WINDow{trace.WindowID}:TRACe{trace.TraceID}:Y:SCALe:RPOSition?");

            return trace;
        }

        protected VnaChannel _SyncChannel(int chID)
        {
            VnaChannel channel = new VnaChannel()
            {
                ChannelID = chID,
            };

            // Each query's result is stored directly; a failed query throws and abandons the whole
            // channel.
            channel.Start = VisaComm.QueryDouble($":SENSe{chID}:FREQuency:STARt?");
            channel.Stop = VisaComm.QueryDouble($":SENSe{chID}:FREQuency:STOP?");
            channel.Points = VisaComm.QueryLong($":SENSe{chID}:SWEep:POINts?");
            channel.IFBW = VisaComm.QueryDouble($":SENSe{chID}:BANDwidth:RESolution?");
            channel.Power = VisaComm.QueryDouble($":SOURce{chID}:POWer?");

            channel.SweepType = ParseSweepType(VisaComm.QueryString($":SENSe{chID}:SWEep:TYPE?"));

            channel.AverageEnable = VisaComm.QueryDIO($":SENSe{chID}:AVERage:STATe?");
            channel.AverageCount = VisaComm.QueryInt($":SENSe{chID}:AVERage:COUNt?");

            // Query – New method
            {
                // The reply is parsed by position: a segment count, then six values per segment
                // (points, start, stop, IFBW, one skipped value, power). The count and points are
                // parsed as doubles and then truncated, so "2.01E+002" yields 201. A reply shorter
                // than the count implies throws, which fails the sync.
                string[] tmp = VisaComm.QueryString($":FORMat:DATA ASCii;:SENSe{chID}:SEGMent:LIST? SSTOP").Split(new char[] { ',' });

                int ptr = 0;
                int nSegCnt = (int)double.Parse(tmp[ptr++], CultureInfo.InvariantCulture);

                for (int j = 0; j < nSegCnt; j++)
                {
                    VnaSegment segment = new VnaSegment();

                    segment.Points = (long)double.Parse(tmp[ptr++], CultureInfo.InvariantCulture);
                    segment.Start = double.Parse(tmp[ptr++], CultureInfo.InvariantCulture);
                    segment.Stop = double.Parse(tmp[ptr++], CultureInfo.InvariantCulture);
                    segment.IFBW = double.Parse(tmp[ptr++], CultureInfo.InvariantCulture);
                    ptr++; // Is not used
                    segment.Power = double.Parse(tmp[ptr++], CultureInfo.InvariantCulture);

                    channel.Segments.Add(segment);
                }
            }

            // Each catalog entry is taken as a measurement number for this channel. int.Parse
            // throws on an entry that is not a number, for example the single empty entry produced
            // by an empty reply.
            string[] mids = VisaComm.QueryString($":SYSTem:MEASurement:CATalog? {chID}").Split(new char[] { ',' });

            for (int i = 0; i < mids.Length; i++)
            {
                VnaTrace trace = _SyncTrace(chID, int.Parse(mids[i]));

                channel.Traces.Add(trace);
            }

            return channel;
        }

        /// <summary>
        /// Channels are read as numbers 1 through the catalog's entry count; the numbers the
        /// catalog lists are not used.
        /// </summary>
        protected VnaState _SyncState()
        {
            VnaState state = new VnaState();

            // A failed count becomes an exception, so SyncState reports false with a null state.
            if (GetChannelCount(out int nCount) == false)
                throw new Exception("Failed to read the channel catalog");

            for (int i = 0; i < nCount; i++)
            {
                VnaChannel channel = _SyncChannel(i + 1);

                state.Channels.Add(channel);
            }

            return state;
        }


    }
}
