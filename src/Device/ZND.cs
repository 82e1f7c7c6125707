/*
 * Drives a vector network analyzer by building SCPI command strings and sending them through
 * VisaComm, as a subclass of VnaBase. Most public overrides return a canned success when
 * IsSimulate is set; otherwise they send commands inside a try block and turn any exception into a
 * false result. Writing a setup flows from SetState through SetChannel and _SetChannel to
 * _SetTrace, and reading it back flows from _SyncState through _SyncChannel to _SyncTrace, which
 * parse the instrument's comma-separated catalogs. Traces are addressed by channel number plus a
 * quoted trace name, and the int-based overloads build that name as "Trc" followed by the ID.
 * ParseSParaFormat and ParseSweepType map between enums and instrument keywords in both
 * directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DraroVia.Device
{
    /// <summary>
    /// Methods here report failure by returning false, and out values are set to null on failure,
    /// rather than letting exceptions reach the caller.
    /// </summary>
    public class ZND : VnaBase
    {
        public ZND(string name)
            : base(name)
        { }

        #region Base Implement

        #region State

        /// <summary>
        /// The path parts are joined with backslashes and sent as they are, with no extension
        /// added, so the caller supplies the full file name. The path is placed between single
        /// quotes in the command.
        /// </summary>
        public override bool LoadFile(params string[] paths)
        {
            if (IsSimulate) return true;
            try
            {
                // For example, {"C:", "Setups", "a.znx"} becomes C:\Setups\a.znx.
                string path = string.Join("\\", paths);
                // An exception from either the send or the wait is caught below and reported as
                // false.
                SendCommandAndWaitUntilDone("MMEMory:LOAD:STATe 1,'" + path + "'");
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Same path handling as LoadFile, with STORe in place of LOAD.
        /// </summary>
        public override bool SaveFile(params string[] paths)
        {
            if (IsSimulate) return true;
            try
            {
                string path = string.Join("\\", paths);
                SendCommandAndWaitUntilDone("MMEMory:STORe:STATe 1,'" + path + "'");
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Unlike LoadFile, the parts are combined with Path.Combine and ".znx" is appended
        /// afterwards, so the last item should not carry the extension. For example, {"D:\states",
        /// "run1"} gives D:\states\run1.znx, while "run1.znx" would give run1.znx.znx.
        /// </summary>
        public override bool LoadState(params string[] pathItems)
        {
            if (IsSimulate) return true;
            try
            {
                string path = Path.Combine(pathItems) + ".znx";
                SendCommandAndWaitUntilDone(":MMEMory:LOAD:STATe 1,'" + path + "'");
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Mirrors LoadState: ".znx" is appended to the combined path before the store command is
        /// sent.
        /// </summary>
        public override bool SaveState(params string[] pathItems)
        {
            if (IsSimulate) return true;
            try
            {
                var path = Path.Combine(pathItems) + ".znx";
                SendCommandAndWaitUntilDone("MMEMory:STORe:STATe 1,'" + path + "'");
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The channel catalog lists a number and a name for each channel, so half the item count
        /// is the number of channels. Channels are then addressed as 1 through that count, not by
        /// the numbers in the catalog.
        /// </summary>
        public override bool HoldAllChannels()
        {
            if (IsSimulate) return true;
            try
            {
                string[] chIDs = VisaComm.QueryString(":CONFigure:CHANnel:CATalog?").Split(',');
                // For example, the reply "1,Ch1,2,Ch2" splits into 4 items, so count is 2 and
                // channels 1 and 2 are set to single-sweep mode.
                int count = chIDs.Length / 2;
                for (int i = 0; i < count; i++)
                {
                    // Goes through the class's own SendCommand rather than VisaComm, and stops at
                    // the first exception, so channels before it stay switched off.
                    SendCommand(string.Format(":INITiate{0}:CONTinuous OFF", i + 1));
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The channel count is read first, and a failure there returns false before any command is
        /// sent. The remaining commands are collected into one list and sent in a single call at
        /// the end.
        /// </summary>
        public override bool SetupTrigger(VnaTrigger trigger)
        {
            if (IsSimulate) return true;
            List<string> cmds = new List<string>();
            if (IsSimulate) return true;
            int chCount = 0;
            try
            {
                string[] chIDs = VisaComm.QueryString(":CONFigure:CHANnel:CATalog?").Split(',');
                chCount = chIDs.Length / 2;
            }
            catch (Exception) { return false; }

            // By_VNA leaves every channel sweeping continuously, and By_Program switches
            // continuous sweep off so that sweeps only start on command. Any other source adds no
            // per-channel command.
            switch (trigger.Source)
            {
                case VnaTriggerSourceEnum.By_VNA:
                    for (int i = 1; i <= chCount; i++)
                    {
                        cmds.Add(string.Format(":INITiate{0}:CONTinuous ON", i));
                    }
                    break;
                case VnaTriggerSourceEnum.By_Program:
                    for (int i = 1; i <= chCount; i++)
                    {
                        cmds.Add(string.Format(":INITiate{0}:CONTinuous OFF", i));
                    }
                    break;
            }

            // Only Global selects ALL; Channel and any other value select SINGle.
            switch (trigger.Scope)
            {
                case VnaTriggerScopeEnum.Global:
                    cmds.Add(":INITiate:IMMediate:SCOPe ALL");
                    break;
                case VnaTriggerScopeEnum.Channel:
                default:
                    cmds.Add(":INITiate:IMMediate:SCOPe SINGle");
                    break;
            }

            try
            {
                VisaComm.SendCommand(cmds);
                return true;
            }
            catch (Exception) { return false; }
        }

        public override bool SetupDisplay(VnaDisplay display)
        {
            return true;
        }

        /// <summary>
        /// The trace is selected first because the FORMat command names only the channel. The
        /// parameter is sent by its enum name. For example, chID 1, measID 2, a parameter named S21
        /// and MLOG give SELect 'Trc2', MEASure 'Trc2','S21' and FORMat MLOGarithmic on CALCulate1.
        /// </summary>
        public override bool SetTraceMeasurement(int chID, int measID, SParameterEnum para, SParameterFormatEnum format)
        {
            if (IsSimulate) return true;
            try
            {
                VisaComm.SendCommand(new string[] {
                    string.Format(":CALCulate{0}:PARameter:SELect 'Trc{1}'", chID, measID),
                    string.Format(":CALCulate{0}:PARameter:MEASure 'Trc{1}','{2}'", chID, measID, para),
                    string.Format(":CALCulate{0}:FORMat {1}", chID, ParseSParaFormat(format))
                });
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Does the same select-then-format pair as SetTraceMeasurement, but joins the two commands
        /// with ';' into one string.
        /// </summary>
        public override bool SetTraceFormat(int chID, int measID, SParameterFormatEnum format)
        {
            if (IsSimulate) return true;
            try
            {
                this.VisaComm.SendCommand(string.Format(":CALCulate{0}:PARameter:SELect 'Trc{1}';:CALCulate{2}:FORMat {3}",
                    chID, measID, chID, ParseSParaFormat(format)));
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// enable is sent by its enum name, for example ON, in a one-item command list.
        /// </summary>
        public override bool SetCorrection(int chID, DIO enable)
        {
            if (IsSimulate) return true;
            try
            {
                this.SendCommand(new string[] {
                  string.Format(":SENSe{0}:CORRection:STATe {1}", chID, enable.ToString())
                  });
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// In simulation, returns 1602 zeros. Otherwise each data type maps to a buffer suffix
        /// after the quoted trace name: FDAT, SDAT, FMEM or SMEM. XAxis instead selects the trace
        /// and reads the channel's stimulus values. QueryDoubleBlock parses the reply as doubles,
        /// and SetupFormat is the method here that selects 64-bit real transfer.
        /// </summary>
        public bool QueryData(int chID, string trname, VnaQueryDataType dataType, out double[] data)
        {
            if (IsSimulate)
            {
                data = new double[1602];
                return true;
            }
            try
            {
                // Starting from null means that a data type with no case falls through and yields
                // false.
                data = null;
                switch (dataType)
                {
                    case VnaQueryDataType.FormattedData:
                        data = this.VisaComm.QueryDoubleBlock(
                          string.Format(":CALCulate{0}:DATA:TRACe? '{1}',FDAT", chID, trname)
                          );
                        break;
                    case VnaQueryDataType.CorrectedData:
                        data = this.VisaComm.QueryDoubleBlock(
                          string.Format(":CALCulate{0}:DATA:TRACe? '{1}',SDAT", chID, trname)
                          );
                        break;
                    case VnaQueryDataType.XAxis:
                        data = this.VisaComm.QueryDoubleBlock(
                          string.Format(":CALCulate{0}:PARameter:SELect '{1}';:CALCulate{2}:DATA:STIMulus?", chID, trname, chID)
                          );
                        break;
                    case VnaQueryDataType.FormattedMemoryData:
                        data = this.VisaComm.QueryDoubleBlock(
                          string.Format(":CALCulate{0}:DATA:TRACe? '{1}',FMEM", chID, trname)
                          );
                        break;
                    case VnaQueryDataType.CorrectedMemoryData:
                        data = this.VisaComm.QueryDoubleBlock(
                          string.Format(":CALCulate{0}:DATA:TRACe? '{1}',SMEM", chID, trname)
                          );
                        break;
                    default: break;
                }
                return data != null;
            }
            catch (Exception)
            {
                // The out parameter must be assigned on every path, so the catch sets it to null
                // as well.
                data = null;
                return false;
            }
        }

        /// <summary>
        /// Sends the same commands as the name-based overload, with the trace name built as Trc
        /// plus measID. For example, measID 3 with FormattedData on channel 2 sends
        /// :CALCulate2:DATA:TRACe? 'Trc3',FDAT.
        /// </summary>
        public override bool QueryData(int chID, int measID, VnaQueryDataType dataType, out double[] data)
        {
            if (IsSimulate)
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
                        data = this.VisaComm.QueryDoubleBlock(
                          string.Format(":CALCulate{0}:DATA:TRACe? 'Trc{1}',FDAT", chID, measID)
                          );
                        break;
                    case VnaQueryDataType.CorrectedData:
                        data = this.VisaComm.QueryDoubleBlock(
                          string.Format(":CALCulate{0}:DATA:TRACe? 'Trc{1}',SDAT", chID, measID)
                          );
                        break;
                    case VnaQueryDataType.XAxis:
                        data = this.VisaComm.QueryDoubleBlock(
                          string.Format(":CALCulate{0}:PARameter:SELect 'Trc{1}';:CALCulate{2}:DATA:STIMulus?", chID, measID, chID)
                          );
                        break;
                    case VnaQueryDataType.FormattedMemoryData:
                        data = this.VisaComm.QueryDoubleBlock(
                          string.Format(":CALCulate{0}:DATA:TRACe? 'Trc{1}',FMEM", chID, measID)
                          );
                        break;
                    case VnaQueryDataType.CorrectedMemoryData:
                        data = this.VisaComm.QueryDoubleBlock(
                          string.Format(":CALCulate{0}:DATA:TRACe? 'Trc{1}',SMEM", chID, measID)
                          );
                        break;
                    default: break;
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
        /// _SetTrace and _SyncTrace both switch the data format to ASCii while handling limits, so
        /// this must be called again after them before binary block reads or writes.
        /// </summary>
        public override bool SetupFormat()
        {
            try
            {
                this.VisaComm.SendCommand(":FORMat:BORDer NORMal;" + ":FORMat:DATA REAL,64");
                return true;
            }
            catch (Exception)
            { return false; }
        }

        /// <summary>
        /// Uses the trace's ChannelID and Name, so Name must already hold the instrument's trace
        /// name.
        /// </summary>
        public override bool QueryData(VnaTrace trace, VnaQueryDataType dataType, out double[] data)
        {
            return QueryData(trace.ChannelID, trace.Name, dataType, out data);
        }

        /// <summary>
        /// Selects the named trace, then writes the array into the chosen buffer using the same
        /// suffixes as QueryData. A type with no case, such as XAxis, sends nothing, and the method
        /// still returns true.
        /// </summary>
        public bool WriteData(int chID, string trname, VnaQueryDataType dataType, double[] data) 
        {
             if (IsSimulate) return true;
             try
             {
                 switch (dataType)
                 {
                     case VnaQueryDataType.FormattedData:
                         VisaComm.SendData(
                              string.Format(":CALCulate{0}:PARameter:SELect '{1}';:CALCulate{2}:DATA FDAT", chID, trname, chID),
                              data);                        
                         break;
                     case VnaQueryDataType.CorrectedData:
                         VisaComm.SendData(
                              string.Format(":CALCulate{0}:PARameter:SELect '{1}';:CALCulate{2}:DATA SDAT", chID, trname, chID),
                              data);   
                         break;
                     case VnaQueryDataType.FormattedMemoryData:
                         VisaComm.SendData(
                              string.Format(":CALCulate{0}:PARameter:SELect '{1}';:CALCulate{2}:DATA FMEM", chID, trname, chID),
                              data);   
                         break;
                     case VnaQueryDataType.CorrectedMemoryData:
                         VisaComm.SendData(
                              string.Format(":CALCulate{0}:PARameter:SELect '{1}';:CALCulate{2}:DATA SMEM", chID, trname, chID),
                              data);   
                         break;
                 }
                 return true;
             }
             catch (Exception) { return false; }
        }

        /// <summary>
        /// For example, trID 2 addresses the trace named Trc2.
        /// </summary>
        public override bool WriteData(int chID, int trID, VnaQueryDataType dataType, double[] data)
        {
            return WriteData(chID, "Trc" + trID, dataType, data);
        }

        /// <summary>
        /// In simulation, pauses 100 ms and then reports success. Otherwise it sends the immediate
        /// trigger for chID through the base method, which also waits.
        /// </summary>
        public override bool TriggerOnceAndWaitUntilDone(int chID)
        {
            if (IsSimulate)
            {
                Thread.Sleep(100);
                return true;
            }
            try
            {
                SendCommandAndWaitUntilDone(new string[] { string.Format("INITiate{0}:IMMediate:DUMMy", chID) });
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Same as the overload above, except that the timeout is passed to the base wait.
        /// </summary>
        public override bool TriggerOnceAndWaitUntilDone(int chID, TimeSpan timeout)
        {
            if (IsSimulate)
            {
                Thread.Sleep(100);
                return true;
            }
            try
            {
                SendCommandAndWaitUntilDone(new string[] { string.Format("INITiate{0}:IMMediate:DUMMy", chID) }, timeout);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// After the renumbering below, the instrument is reset, all traces are deleted, and then
        /// each channel is configured in list order.
        /// </summary>
        public override bool SetState(VnaState state)
        {
            if (IsSimulate) return true;
            try
            {
                // Channel, trace and measurement IDs in the caller's state are overwritten with
                // 1-based positions before sending, so the instrument numbering always matches
                // list order; each trace goes to its channel's number and window.
                for (int ci = 0; ci < state.Channels.Count; ci++)
                {
                    state.Channels[ci].ChannelID = ci + 1;
                    for (int ti = 0; ti < state.Channels[ci].Traces.Count; ti++)
                    {
                        state.Channels[ci].Traces[ti].TraceID = ti + 1;
                        state.Channels[ci].Traces[ti].MeasID = ti + 1;
                        state.Channels[ci].Traces[ti].ChannelID = ci + 1;
                        state.Channels[ci].Traces[ti].WindowID = ci + 1;
                    }
                }
                // The reset and the trace deletion come before any channel is built, so only the
                // channels and traces in state remain afterwards.
                this.VisaComm.SendCommand("*RST");
                this.VisaComm.SendCommand("CALCulate:PARameter:DELete:ALL");
                foreach (VnaChannel ch in state.Channels)
                {
                    // The first channel that fails ends the loop with false. Channels configured
                    // before it stay on the instrument, and the display update is not sent.
                    if (SetChannel(ch) == false)
                        return false;
                }
                this.VisaComm.SendCommand(":SYSTem:DISPlay:UPDate ON");
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Wraps _SetChannel, so any exception from its batched commands or its trace setup becomes
        /// false.
        /// </summary>
        public override bool SetChannel(VnaChannel channel)
        {
            if (IsSimulate) return true;
            try
            {
                _SetChannel(channel);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The channel comes from trace.ChannelID, and _SetTrace may fill in trace.Name.
        /// </summary>
        public override bool SetTrace(int chID, VnaTrace trace)
        {
            if (IsSimulate) return true;
            try
            {
                _SetTrace(trace);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// In simulation, reports a single channel "1". On failure, IDs is null.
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
                var seg = this.VisaComm.QueryString(":CONFigure:CHANnel:CATalog?");
                // The catalog alternates number and name ("1,Ch1,2,Ch2"); only the numbers are IDs.
                IDs = seg.Split(',').Where((x, i) => i % 2 == 0).ToArray();
                return true;
            }
            catch (Exception) { IDs = null; return false; }
        }

        /// <summary>
        /// In simulation, returns an empty VnaState. Exceptions from _SyncState, such as a parse
        /// error, become false with state set to null.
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
                state = _SyncState();
                return true;
            }
            catch (Exception) { state = null; return false; }
        }

        /// <summary>
        /// Only ChannelID is set before the read; every other field comes from the instrument.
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
                channel = new VnaChannel() { ChannelID = chID };
                _SyncChannel(channel);
                return true;
            }
            catch (Exception) { channel = null; return false; }
        }

        /// <summary>
        /// ChannelID and MeasID locate the trace, and _SyncTrace replaces Name with the name the
        /// instrument reports for that measID.
        /// </summary>
        public override bool SyncTrace(int chID, int measID, out VnaTrace trace)
        {
            if (IsSimulate)
            {
                trace = new VnaTrace();
                return true;
            }
            try
            {
                trace = new VnaTrace() { ChannelID = chID, MeasID = measID };
                _SyncTrace(trace);
                return true;
            }
            catch (Exception) { trace = null; return false; }
        }

        #endregion

        #region Append

        /// <summary>
        /// The default label shares the MLOG case, so an enum value with no case maps to
        /// MLOGarithmic.
        /// </summary>
        public virtual string ParseSParaFormat(SParameterFormatEnum format)
        {
            switch (format)
            {
                case SParameterFormatEnum.MLIN: return "MLINear";
                default:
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
            }
        }

        /// <summary>
        /// Accepts both the short and the long keyword forms. Matching is exact and case-sensitive:
        /// "PHAS" gives PHAS, but "phas", a value with trailing whitespace, or null all fall to the
        /// default, MLOG.
        /// </summary>
        public virtual SParameterFormatEnum ParseSParaFormat(string format)
        {
            switch (format)
            {
                case "MLIN":
                case "MLINear": return SParameterFormatEnum.MLIN;
                default:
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
            }
        }

        /// <summary>
        /// Any enum value without a case maps to LINear.
        /// </summary>
        public virtual string ParseSweepType(VnaSweepType sweep)
        {
            switch (sweep)
            {
                default:
                case VnaSweepType.Linear: return "LINear";
                case VnaSweepType.Log: return "LOGarithmic";
                case VnaSweepType.Power: return "POWer";
                case VnaSweepType.CW: return "CW";
                case VnaSweepType.Segment: return "SEGMent";
            }
        }

        /// <summary>
        /// Accepts short and long forms. Any other string, including null, gives Linear.
        /// </summary>
        public virtual VnaSweepType ParseSweepType(string sweep)
        {
            switch (sweep)
            {
                default:
                case "LIN":
                case "LINear": return VnaSweepType.Linear;
                case "LOG":
                case "LOGarithmic": return VnaSweepType.Log;
                case "POW":
                case "POWer": return VnaSweepType.Power;
                case "CW": return VnaSweepType.CW;
                case "SEGM":
                case "SEGMent": return VnaSweepType.Segment;
            }
        }

        /// <summary>
        /// double.MinValue and double.MaxValue act as markers for the instrument's MIN and MAX
        /// keywords. Other values use the invariant culture, so the decimal separator is a point
        /// under any locale.
        /// </summary>
        protected string ParseFreq(double freq)
        {
            // The comparisons are exact, so only the exact extreme values become keywords. For
            // example, 1.5e9 is sent as 1500000000.
            if (freq == double.MinValue)
                return "MIN";
            if (freq == double.MaxValue)
                return "MAX";
            return freq.ToString(CultureInfo.InvariantCulture);
        }

        #endregion

        #region Implement

        /// <summary>
        /// The three values are assigned one at a time, so if a later query fails, the earlier
        /// properties keep their new values while the method returns false.
        /// </summary>
        protected override bool _UpdateParameters()
        {
            try
            {
                this.PortCount = this.VisaComm.QueryInt(":INSTrument:PORT:COUNt?");
                this.MinFreq = this.VisaComm.QueryDouble(":SYSTem:FREQuency? MINimum");
                this.MaxFreq = this.VisaComm.QueryDouble(":SYSTem:FREQuency? MAXimum");
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// count stays 0 on failure. An empty reply splits into one empty item, and 1 / 2 is 0, so
        /// it also gives 0 channels.
        /// </summary>
        protected bool GetChannelCount(out int count)
        {
            count = 0;
            try
            {
                var chIDs = this.VisaComm.QueryString(":CONFigure:CHANnel:CATalog?");
                count = chIDs.Split(',').Length / 2;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Builds one batch of channel settings, sends it, then inserts segments when the sweep
        /// type is Segment, configures each trace, and finally waits for the instrument to finish.
        /// The display window number is the channel number.
        /// </summary>
        protected void _SetChannel(VnaChannel channel)
        {
            var cmds = new List<String>();
            var cid = channel.ChannelID;
            cmds.Add(string.Format(":DISPlay:WINDow{0}:STAT ON", cid));
            cmds.Add(string.Format(":SENSe{0}:FREQuency:STARt {1}", cid, ParseFreq(channel.Start)));
            cmds.Add(string.Format(":SENSe{0}:FREQuency:STOP {1}", cid, ParseFreq(channel.Stop)));
            // IFBW and power are formatted with the invariant culture, and start and stop
            // frequencies go through ParseFreq, so a comma locale cannot change the decimal
            // separator.
            cmds.Add(string.Format(CultureInfo.InvariantCulture, ":SENSe{0}:BANDwidth:RESolution {1}", cid, channel.IFBW));
            cmds.Add(string.Format(CultureInfo.InvariantCulture, ":SOURce{0}:POWer {1}", cid, channel.Power));
            cmds.Add(string.Format(":SENSe{0}:SWEep:POINts {1}", cid, channel.Points));
            // For a segment sweep, the sweep type is left out of the first batch and sent only
            // after the segment list is inserted, further down.
            if (channel.SweepType != VnaSweepType.Segment)
            {
                cmds.Add(string.Format(":SENSe{0}:SWEep:TYPE {1}", cid, ParseSweepType(channel.SweepType)));
            }
            cmds.Add(string.Format(":SENSe{0}:AVERage:STATe {1}", cid, channel.AverageEnable));
            cmds.Add(string.Format(":SENSe{0}:AVERage:COUNt {1}", cid, channel.AverageCount));
            // The sweep count equals the average count while averaging is on and is 1 otherwise.
            // For example, ON with a count of 16 sends SWEep:COUNt 16, and OFF sends 1.
            var sc = channel.AverageEnable == DIO.ON ? (long)channel.AverageCount : 1;
            cmds.Add(String.Format(
                                ":SENSe{0}:SWEep:COUNt {1}",
                                cid, sc));
            // A blank description turns the window title off. Otherwise the text is passed through
            // EscapeScpiString, placed in single quotes, and the title is turned on.
            if (string.IsNullOrWhiteSpace(channel.Description))
            {
                cmds.Add(string.Format(":DISPlay:WINDow{0}:TITLe:STATe OFF", cid));
            }
            else
            {
                cmds.Add(string.Format(":DISPlay:WINDow{0}:TITLe:DATA '{1}'", cid, EscapeScpiString(channel.Description)));
                cmds.Add(string.Format(":DISPlay:WINDow{0}:TITLe:STATe ON", cid));
            }
            // The channel is left sweeping continuously after setup. HoldAllChannels, or
            // SetupTrigger with By_Program, stops that.
            cmds.Add(string.Format(":INITiate{0}:CONTinuous ON", cid));

            if (cmds.Count > 0)
            {
                this.VisaComm.SendCommand(cmds);
                // The list is cleared so that the segment commands below start from an empty
                // batch.
                cmds.Clear();
            }
            if (channel.SweepType == VnaSweepType.Segment)
            {
                for (int i = 0; i < channel.Segments.Count; i++)
                {
                    VnaSegment seg = channel.Segments[i];
                    // Segments are numbered from 1 in list order. For example, channel 1, segment
                    // 1 from 1e9 to 2e9 with 201 points, power -10 and IFBW 1000 gives
                    // :SENSe1:SEGMent1:INSert 1000000000,2000000000,201,-10,0,0,1000.
                    cmds.Add(string.Format(CultureInfo.InvariantCulture, ":SENSe{0}:SEGMent{1}:INSert {2},{3},{4},{5},0,0,{6}",
                        cid, i + 1, ParseFreq(seg.Start), ParseFreq(seg.Stop), seg.Points, seg.Power, seg.IFBW));
                }
                this.VisaComm.SendCommand(cmds);
                this.VisaComm.SendCommand(string.Format(":SENSe{0}:SWEep:TYPE {1}", cid, ParseSweepType(channel.SweepType)));
            }
            // Each trace is written to its own ChannelID and WindowID rather than to this
            // channel's. SetState makes these equal before calling here.
            foreach (var item in channel.Traces)
            {
                _SetTrace(item);
            }

            this.VisaComm.WaitUntilDone();
        }

        /// <summary>
        /// A blank name is replaced with Ch{channel}Tr{measID}, for example Ch1Tr2, and is stored
        /// back into trace so that later calls can use it. The trace is defined, formatted, fed to
        /// its window and scaled by that name.
        /// </summary>
        protected void _SetTrace(VnaTrace trace)
        {
            List<string> cmds = new List<string>();
            if (string.IsNullOrWhiteSpace(trace.Name))
            {
                trace.Name = string.Format("Ch{0}Tr{1}", trace.ChannelID, trace.MeasID);
            }
            cmds.Add(string.Format(":CALCulate{0}:PARameter:SDEFine '{1}','{2}'", trace.ChannelID, trace.Name, trace.Param.ToString()));
            cmds.Add(string.Format(":CALCulate{0}:FORMat {1}", trace.ChannelID, ParseSParaFormat(trace.Format)));
            cmds.Add(String.Format(":DISPlay:WINDow{0}:STATe ON", trace.WindowID));
            cmds.Add(string.Format(":DISPlay:WINDow{0}:TRACe:EFEed '{1}'", trace.WindowID, trace.Name));
            var scale = trace.Scale;
            cmds.Add(string.Format(CultureInfo.InvariantCulture, ":DISPlay:WINDow{0}:TRACe:Y:SCALe:PDIVision {1},'{2}'", trace.WindowID, scale.PDiv, trace.Name));
            cmds.Add(string.Format(CultureInfo.InvariantCulture, ":DISPlay:WINDow{0}:TRACe:Y:SCALe:RLEVel {1},'{2}'", trace.WindowID, scale.RLev, trace.Name));
            // RPos is stored at one tenth of the instrument value: 5 is sent as 50, and _SyncTrace
            // divides the reply by 10 again.
            cmds.Add(string.Format(CultureInfo.InvariantCulture, ":DISPlay:WINDow{0}:TRACe:Y:SCALe:RPOSition {1},'{2}'", trace.WindowID, scale.RPos * 10, trace.Name));
            cmds.Add(String.Format(":DISPlay:WINDow{0}:TRACe:SHOW '{1}',{2}", trace.WindowID, trace.Name, trace.Visible.ToString()));
            this.VisaComm.SendCommand(cmds);
            cmds.Clear();

            // Limits are sent in ASCII as a flat list of five values each: mode as an int, XStart,
            // XStop, YStart and YStop. For example, one limit with mode 1 and values 1e9, 2e9, -3,
            // -3 gives LIMit:DATA 1,1000000000,2000000000,-3,-3. The ASCII format stays selected
            // afterwards.
            if (trace.Limits.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(String.Format(":FORMat:DATA ASCii;:CALCulate{0}:LIMit:CLEar;:CALCulate{1}:LIMit:DATA ",
                    trace.ChannelID, trace.ChannelID));
                foreach (var item in trace.Limits)
                {
                    sb.Append(string.Format("{0},", (int)item.Mode));
                    sb.Append(string.Format(CultureInfo.InvariantCulture, "{0},", item.XStart));
                    sb.Append(string.Format(CultureInfo.InvariantCulture, "{0},", item.XStop));
                    sb.Append(string.Format(CultureInfo.InvariantCulture, "{0},", item.YStart));
                    sb.Append(string.Format(CultureInfo.InvariantCulture, "{0},", item.YStop));
                }
                // Trim removes the comma left after the last value.
                this.VisaComm.SendCommand(sb.ToString().Trim(','));
            }
            // The limit display is switched on only when at least one limit was sent. The bool is
            // converted with ToDIO.
            this.VisaComm.SendCommand(String.Format(":CALCulate{0}:LIMit:DISPlay:STATe {1}", trace.ChannelID, (trace.Limits.Count > 0).ToDIO()));

            // Markers are numbered by list position, not by MarkerID. For example, markers synced
            // as 1 and 3 are written back as markers 1 and 2.
            for (int i = 0; i < trace.Markers.Count; i++)
            {
                this.VisaComm.SendCommand(new string[]{
                    string.Format(":CALCulate{0}:MARKer{1}:STATe ON", trace.ChannelID, (i+1).ToString()),
                    String.Format(CultureInfo.InvariantCulture, ":CALCulate{0}:MARKer{1}:X {2}", trace.ChannelID, (i + 1).ToString(), trace.Markers[i].Freq)
                });
            }
        }

        #endregion

        #region Sync
        /// <summary>
        /// Returns null if the channel count cannot be read. Channels are numbered 1 through the
        /// count, not by the catalog's numbers, and exceptions from _SyncChannel reach the caller.
        /// </summary>
        protected VnaState _SyncState()
        {
            int cCount;
            if (!GetChannelCount(out cCount))
                return null;
            VnaState state = new VnaState();
            for (int i = 0; i < cCount; i++)
            {
                VnaChannel ch = new VnaChannel() { ChannelID = i + 1 };
                _SyncChannel(ch);
                state.Channels.Add(ch);
            }
            return state;
        }

        /// <summary>
        /// Reads the scalar settings, then every defined segment, then every trace in the channel's
        /// catalog. Each query is a separate round trip, and the first exception aborts the whole
        /// read.
        /// </summary>
        protected void _SyncChannel(VnaChannel channel)
        {
            int cid = channel.ChannelID;

            channel.Start = VisaComm.QueryDouble(string.Format(":SENSe{0}:FREQuency:STARt?", cid));
            channel.Stop = VisaComm.QueryDouble(string.Format(":SENSe{0}:FREQuency:STOP?", cid));
            channel.Points = VisaComm.QueryLong(string.Format(":SENSe{0}:SWEep:POINts?", cid));
            channel.IFBW = VisaComm.QueryDouble(string.Format(":SENSe{0}:BANDwidth:RESolution?", cid));
            channel.Power = VisaComm.QueryDouble(string.Format(":SOURce{0}:POWer?", cid));
            channel.SweepType = ParseSweepType(VisaComm.QueryString(string.Format(":SENSe{0}:SWEep:TYPE?", cid)));
            channel.AverageEnable = VisaComm.QueryDIO(string.Format(":SENSe{0}:AVERage:STATe?", cid));
            channel.AverageCount = VisaComm.QueryInt(string.Format(":SENSe{0}:AVERage:COUNt?", cid));
            channel.Description = VisaComm.QueryString(string.Format(":DISPlay:WINDow{0}:TITLe:DATA?", cid));
            {
                // Segments are read whatever the sweep type is, so a channel that is not sweeping
                // by segment can still return a non-empty segment list.
                int seCount = VisaComm.QueryInt(string.Format(":SENSe{0}:SEGMent:COUNt?", cid));
                for (int si = 1; si <= seCount; si++)
                {
                    VnaSegment seg = new VnaSegment();
                    seg.Start = VisaComm.QueryDouble(string.Format(":SENSe{0}:SEGMent{1}:FREQuency:STARt?", cid, si));
                    seg.Stop = VisaComm.QueryDouble(string.Format(":SENSe{0}:SEGMent{1}:FREQuency:STOP?", cid, si));
                    seg.Points = VisaComm.QueryInt(string.Format(":SENSe{0}:SEGMent{1}:SWEep:POINts?", cid, si));
                    seg.Power = VisaComm.QueryDouble(string.Format(":SENSe{0}:SEGMent{1}:POWer:LEVel?", cid, si));
                    seg.IFBW = VisaComm.QueryDouble(string.Format(":SENSe{0}:SEGMent{1}:BWIDth:RESolution?", cid, si));
                    // The instrument reports one resolution bandwidth per segment, so both IFBW1
                    // and IFBW2 are copied from it.
                    seg.IFBW1 = seg.IFBW;
                    seg.IFBW2 = seg.IFBW;
                    seg.SweepDelayTime = VisaComm.QueryDouble(string.Format(":SENSe{0}:SEGMent{1}:SWEep:DWELl?", cid, si));
                    channel.Segments.Add(seg);
                }
            }
            {
                // The catalog alternates measurement number and name, for example "1,Trc1,2,Trc2".
                // An empty reply splits into one empty item, so int.Parse throws and the sync
                // reports failure.
                var traces = VisaComm.QueryString(string.Format(":CONFigure:CHANnel{0}:TRACe:CATalog?", cid)).Split(',');
                for (int i = 0; i < traces.Length; i += 2)
                {
                    int measID = int.Parse(traces[i]);
                    string name = traces[i + 1];
                    VnaTrace tr = new VnaTrace() { ChannelID = cid, MeasID = measID, Name = name };
                    _SyncTrace(tr);
                    channel.Traces.Add(tr);
                }
            }
        }

        /// <summary>
        /// The name is re-read by measurement number and the trace is selected, because the format
        /// query names only the channel. Enum.Parse ignores case and throws if the reply is not an
        /// SParameterEnum name. The trace's position in its window is then looked up to address the
        /// scale queries.
        /// </summary>
        protected void _SyncTrace(VnaTrace trace)
        {
            int cid = trace.ChannelID;
            int meas = trace.MeasID;
            trace.Name = VisaComm.QueryString(string.Format("CONFigure:TRACe{0}:NAME?", meas));
            VisaComm.SendCommand(string.Format(":CALCulate{0}:PARameter:SELect '{1}'", cid, trace.Name));
            var measure = VisaComm.QueryString(string.Format(":CALCulate{0}:PARameter:MEASure? '{1}'", cid, trace.Name));
            var format = VisaComm.QueryString(string.Format(":CALCulate{0}:FORMat?", cid));
            trace.Param = (SParameterEnum)Enum.Parse(typeof(SParameterEnum), measure, true);
            trace.Format = ParseSParaFormat(format);
            trace.WindowID = VisaComm.QueryInt(":CONFigure:TRACe:WINDow? '" + trace.Name + "'");
            trace.Visible = VisaComm.QueryDIO(string.Format(":DISPlay:WINDow{0}:TRACe:SHOW? '{1}'", trace.WindowID, trace.Name));

            var traces = VisaComm.QueryString(string.Format(":DISPlay:WINDow{0}:TRACe:CATalog?", trace.WindowID)).Split(',');
            bool tfound = false;
            // The window catalog also alternates number and name. The number of the entry whose
            // name matches becomes TraceID.
            for (int i = 0; i < traces.Length; i += 2)
            {
                string trid = traces[i];
                if (traces[i + 1] == trace.Name)
                {
                    trace.TraceID = int.Parse(trid);
                    tfound = true;
                    break;
                }
            }
            // If the name is not found, TraceID and the scale fields keep whatever values they
            // had.
            if (tfound)
            {
                trace.Scale.PDiv = VisaComm.QueryDouble(string.Format(":DISPlay:WINDow{0}:TRACe{1}:Y:SCALe:PDIVision?", trace.WindowID, trace.TraceID));
                trace.Scale.RLev = VisaComm.QueryDouble(string.Format(":DISPlay:WINDow{0}:TRACe{1}:Y:SCALe:RLEVel?", trace.WindowID, trace.TraceID));
                trace.Scale.RPos = VisaComm.QueryDouble(string.Format(":DISPlay:WINDow{0}:TRACe{1}:Y:SCALe:RPOSition?", trace.WindowID, trace.TraceID)) / 10;
            }

            // Marker numbers 1 through 9 are polled, and only markers that are switched on are
            // added, each keeping its own number as MarkerID.
            for (int i = 0; i < 9; i++)
            {
                if (VisaComm.QueryDIO(string.Format(":CALCulate{0}:MARKer{1}:STATe?", trace.ChannelID, i + 1)) == DIO.ON)
                {
                    VnaMarker m = new VnaMarker();
                    m.MarkerID = i + 1;
                    m.Freq = VisaComm.QueryDouble(string.Format(":CALCulate{0}:MARKer{1}:X?", trace.ChannelID, i + 1));
                    trace.Markers.Add(m);
                }
            }

            // Limits are read only while the limit display is on, in ASCII, five values per limit.
            // The mode is parsed as a double and truncated, so 1.0 gives mode 1. As in _SetTrace,
            // the ASCII format remains selected afterwards.
            if (VisaComm.QueryDIO(string.Format(":CALCulate{0}:LIMit:DISPlay:STATe?", trace.ChannelID)) == DIO.ON)
            {
                var limitItems = VisaComm.QueryString(string.Format(":FORMat:DATA ASCii;:CALCulate{0}:LIMit:DATA?", trace.ChannelID)).Split(',');
                for (int i = 0; i < limitItems.Length; i += 5)
                {
                    VnaLimit limit = new VnaLimit();
                    limit.Mode = (VnaLimitMode)(int)double.Parse(limitItems[i], CultureInfo.InvariantCulture);
                    limit.XStart = double.Parse(limitItems[i + 1], CultureInfo.InvariantCulture);
                    limit.XStop = double.Parse(limitItems[i + 2], CultureInfo.InvariantCulture);
                    limit.YStart = double.Parse(limitItems[i + 3], CultureInfo.InvariantCulture);
                    limit.YStop = double.Parse(limitItems[i + 4], CultureInfo.InvariantCulture);
                    trace.Limits.Add(limit);
                }
            }
        }

        #endregion

        #endregion
    }
}
