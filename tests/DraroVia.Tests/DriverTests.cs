/*
 * Checks the analyzer drivers that DeviceFactory builds by running each one against a
 * VisaInstrumentStub. The stub answers queries from canned replies and records every command in
 * Log, so a test can check both the driver's results and the exact commands it sent. Make wires a
 * driver to the stub and preloads the replies that start-up reads; Start also requires StartDevice
 * to succeed. TwoChannelState supplies the configuration that the set-then-sync round trips
 * compare against. Many tests clear visa.Log just before the step under test, so the expected
 * sequence holds only that step's commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DraroVia.Device;
using Stubs;
using Xunit;

namespace DraroVia.Tests
{
    public class DriverTests
    {
        /// <summary>
        /// Identity reply for every stub built here. The tests take the model from its second field
        /// ("MODEL") and the serial from its third ("SN123"). An identity with another serial fails
        /// the link test.
        /// </summary>
        const string Idn = "Maker,MODEL,SN123,1.0";

        /// <summary>
        /// A driver made by the factory on the analyzer stand-in, with the replies the driver's
        /// start-up queries need.
        /// </summary>
        static VnaBase Make(string model, out VisaInstrumentStub visa)
        {
            // CreateVNA returns null for a model it does not know, so callers must pass one of
            // DeviceFactory.SupportedVNAs.
            var vna = DeviceFactory.CreateVNA(model, "vna");
            visa = new VisaInstrumentStub(Idn);
            // The same facts are answered under each spelling the drivers may ask: 4 ports and a
            // range of 1E5 to 8.5E9 Hz. This lets any model start. "+1.000E+05" and "1E5" must
            // both parse to 1e5 for the MinFreq checks to hold.
            visa.Reply(":SERVice:PORT:COUNt?", "+4");
            visa.Reply(":SERVice:SWEep:FREQuency:MINimum?", "+1.000E+05");
            visa.Reply(":SERVice:SWEep:FREQuency:MAXimum?", "8.5E9");
            visa.Reply("SOURce:CATalog?", "Port 1,Port 2,Port 3,Port 4");
            visa.Reply(":SYSTem:CAPability:FREQuency:MINimum?", "1E5");
            visa.Reply(":SYSTem:CAPability:FREQuency:MAXimum?", "8.5E9");
            visa.Reply(":INSTrument:PORT:COUNt?", "4");
            visa.Reply(":SYSTem:FREQuency? MINimum", "1E5");
            visa.Reply(":SYSTem:FREQuency? MAXimum", "8.5E9");
            // The communicator is set after the replies are registered, because StartDevice reads
            // them at once.
            vna.SetCommunicator(visa);
            return vna;
        }

        /// <summary>
        /// Asserts the start here, so a missing start-up reply fails at setup rather than in a
        /// later check.
        /// </summary>
        static VnaBase Start(string model, out VisaInstrumentStub visa)
        {
            var vna = Make(model, out visa);
            Assert.True(vna.StartDevice());
            return vna;
        }

        /// <summary>
        /// Channel ch gets Start = 1e6·ch and Points = 201·ch, so channel 2 has 2e6 and 402; a
        /// driver that mixes up channels shows it in the read-back. Each channel holds an S21 phase
        /// trace with a marker and an upper limit, plus a bare S11 MLOG trace.
        /// </summary>
        static VnaState TwoChannelState()
        {
            var state = new VnaState();
            for (int ch = 1; ch <= 2; ch++)
            {
                var channel = new VnaChannel { ChannelID = ch, Start = 1e6 * ch, Stop = 3e9, Points = 201 * ch, IFBW = 1000, Power = -5, AverageCount = 4 };
                var trace = new VnaTrace { ChannelID = ch, WindowID = ch, Param = SParameterEnum.S21, Format = SParameterFormatEnum.PHAS };
                trace.Scale.PDiv = 2;
                trace.Markers.Add(new VnaMarker { MarkerID = 1, Freq = 1e9 });
                trace.Limits.Add(new VnaLimit { Mode = VnaLimitMode.Upper, XStart = 1e9, XStop = 2e9, YStart = -3, YStop = -3 });
                channel.Traces.Add(trace);
                channel.Traces.Add(new VnaTrace { ChannelID = ch, WindowID = ch, Param = SParameterEnum.S11, Format = SParameterFormatEnum.MLOG });
                state.Channels.Add(channel);
            }
            return state;
        }

        [Fact]
        public void FactoryMakesEachSupportedDriver()
        {
            // Several model names map to one class: M9802A to E5080A, and ZNB and ZNBT to ZND.
            var expected = new Dictionary<string, Type>
            {
                { "E5071C", typeof(E5071C) }, { "E5080A", typeof(E5080A) }, { "M9802A", typeof(E5080A) },
                { "ZND", typeof(ZND) }, { "ZNB", typeof(ZND) }, { "ZNBT", typeof(ZND) },
                { "CY3656B", typeof(CY3656B) }, { "ITest485", typeof(ITest485) },
            };
            // Assert.Equal compares sequences, so SupportedVNAs must list the models in this exact
            // order.
            Assert.Equal(expected.Keys, DeviceFactory.SupportedVNAs);
            foreach (var model in expected)
                Assert.IsType(model.Value, DeviceFactory.CreateVNA(model.Key.ToLower(), "vna"));
            Assert.Null(DeviceFactory.CreateVNA("HP8510", "vna"));
        }

        [Theory]
        [InlineData("E5071C")]
        [InlineData("E5080A")]
        [InlineData("ZND")]
        public async Task StartsTestsAndStops(string model)
        {
            var vna = Make(model, out var visa);
            // Starts through the async path; the synchronous StartDevice is covered by Start.
            Assert.True(await vna.StartDeviceAsync());
            Assert.True(vna.IsConnected && vna.DeviceStarted);
            Assert.Equal("MODEL", vna.Info.Model);
            Assert.Equal("SN123", vna.Info.SN);
            Assert.Equal(4, vna.PortCount);
            Assert.Equal(1e5, vna.MinFreq);
            Assert.Equal(8.5e9, vna.MaxFreq);
            // The link test passes while the connected instrument reports the same identity that
            // was read at start.
            Assert.True(await vna.TestDeviceConnectionAsync());

            // Another instrument answering at the same address fails the link test.
            visa.Disconnect();
            // The new instrument is connected and answers, but its serial is SN999, so the
            // identity check fails.
            var other = new VisaInstrumentStub("Maker,MODEL,SN999,1.0");
            other.Connect();
            vna.SetCommunicator(other);
            Assert.False(vna.TestDeviceConnection());

            // After termination both flags are cleared. The link test then fails even though the
            // other communicator is still connected.
            await vna.TermDeviceAsync();
            Assert.False(vna.IsConnected || vna.DeviceStarted);
            Assert.False(vna.TestDeviceConnection());
        }

        [Theory]
        [InlineData("E5071C")]
        [InlineData("CY3656B")]
        [InlineData("ITest485")]
        [InlineData("E5080A")]
        [InlineData("ZND")]
        public async Task SimulationNeedsNoCommunicator(string model)
        {
            // No communicator is set, so a real start fails.
            var vna = DeviceFactory.CreateVNA(model, "sim");
            Assert.False(vna.StartDevice());

            // In simulation the driver starts without a communicator and accepts a state. A sync
            // still returns no channels, data comes back as a non-empty all-zero array, and the
            // error list is empty.
            vna.IsSimulate = true;
            Assert.True(await vna.StartDeviceAsync());
            Assert.True(vna.IsConnected);
            Assert.True(vna.SetState(TwoChannelState()));
            Assert.True(vna.SyncState(out var state) && state.Channels.Count == 0);
            Assert.True(vna.QueryData(1, 1, VnaQueryDataType.FormattedData, out var data));
            Assert.True(data.Length > 0 && data.All(x => x == 0));
            Assert.True(vna.QueryErrors(out var errors) && errors.Length == 0);
            vna.TermDevice();
            Assert.False(vna.IsConnected);
        }

        [Theory]
        [InlineData("E5071C")]
        [InlineData("E5080A")]
        [InlineData("ZND")]
        public void CallsBeforeStartFail(string model)
        {
            // The communicator is wired but StartDevice is never called, so every call must fail.
            var vna = Make(model, out _);
            Assert.False(vna.QueryData(1, 1, VnaQueryDataType.FormattedData, out _));
            Assert.False(vna.QueryErrors(out var errors));
            // On failure the errors output is null, not an empty array.
            Assert.Null(errors);
        }

        [Fact]
        public void E5071CAppliesAndReadsBackState()
        {
            var vna = Start("E5071C", out var visa);
            // No replies are registered for the settings. The stub answers a query with the value
            // last written by the matching command, so the sync returns what SetState sent.
            Assert.True(vna.SetState(TwoChannelState()));
            Assert.True(vna.SyncState(out var state));

            Assert.Equal(2, state.Channels.Count);
            var ch2 = state.Channels[1];
            Assert.Equal(2e6, ch2.Start);
            // 402 comes from 201 × 2 in TwoChannelState.
            Assert.Equal(402, ch2.Points);
            Assert.Equal(-5, ch2.Power);
            Assert.Equal(4, ch2.AverageCount);
            Assert.Equal(new[] { SParameterEnum.S21, SParameterEnum.S11 }, ch2.Traces.Select(x => x.Param).ToArray());
            var trace = ch2.Traces[0];
            Assert.Equal(SParameterFormatEnum.PHAS, trace.Format);
            Assert.Equal(2, trace.Scale.PDiv);
            Assert.Equal(1e9, trace.Markers.Single().Freq);
            var limit = trace.Limits.Single();
            Assert.Equal(VnaLimitMode.Upper, limit.Mode);
            Assert.Equal(2e9, limit.XStop);

            Assert.True(vna.GetChannelIDs(out var ids));
            // Channel IDs are returned as strings.
            Assert.Equal(new[] { "1", "2" }, ids);

            // Setters of single settings are read back by the per-channel and per-trace syncs.
            Assert.True(vna.SetTraceMeasurement(1, 2, SParameterEnum.S22, SParameterFormatEnum.SWR));
            // Trace 2 of channel 1 began as S11 MLOG, so a read-back of S22 SWR proves the setter
            // reached the instrument.
            Assert.True(vna.SyncTrace(1, 2, out var changed));
            Assert.Equal(SParameterEnum.S22, changed.Param);
            Assert.Equal(SParameterFormatEnum.SWR, changed.Format);
            Assert.True(vna.SetTraceFormat(1, 2, SParameterFormatEnum.GDEL));
            Assert.True(vna.SyncChannel(1, out var ch1));
            // Traces is zero-based, so index 1 is trace 2.
            Assert.Equal(SParameterFormatEnum.GDEL, ch1.Traces[1].Format);
            // Segments go as ASCII; block reads need REAL again after a channel is read or set.
            Assert.Equal("REAL", visa.QueryString(":FORMat:DATA?"));
            Assert.True(vna.SetChannel(new VnaChannel { ChannelID = 3 }));
            Assert.Equal("REAL", visa.QueryString(":FORMat:DATA?"));

            // Clearing the log leaves only the commands of the four calls below, in order.
            visa.Log.Clear();
            Assert.True(vna.SetCorrection(1, DIO.ON));
            Assert.True(vna.SetupTrigger(new VnaTrigger { Source = VnaTriggerSourceEnum.By_Program, Scope = VnaTriggerScopeEnum.Global }));
            Assert.True(vna.SetupDisplay(new VnaDisplay { Touchable = DIO.OFF }));
            Assert.True(vna.HoldAllChannels());
            // By_Program maps to source BUS and Global scope to ALL. With Touchable OFF, the
            // display is written as enabled and the keyboard and mouse are both locked.
            // HoldAllChannels on this model only sets the trigger source to BUS again.
            Assert.Equal(new[]
            {
                ":SENSe1:CORRection:STATe ON", ":TRIGger:SEQuence:SOURce BUS", ":TRIGger:SEQuence:SCOPe ALL",
                ":DISPlay:ENABLE ON", ":SYSTem:KLOCk:KBD ON", ":SYSTem:KLOCk:MOUSe ON", ":TRIGger:SEQuence:SOURce BUS",
            }, visa.Log);

            // Numbers keep a decimal point under a locale that writes a decimal comma.
            var culture = CultureInfo.CurrentCulture;
            // de-DE formats 1000.5 as "1000,5", so a driver that formats with the current culture
            // would fail the Contains checks.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The finally block restores the culture even when an assert throws, so later code on
            // this thread is unaffected.
            try
            {
                // Start and Power have fractional parts so that a decimal separator has to appear.
                var segmented = new VnaChannel { ChannelID = 1, Start = 1000.5, Power = -2.5 };
                segmented.Segments.Add(new VnaSegment { Start = 1000.5, Stop = 2e6, Points = 11, IFBW = 1000, Power = -2.5 });
                Assert.True(vna.SetChannel(segmented));
                Assert.Contains(":SENSe1:FREQuency:STARt 1000.5", visa.Log);
                Assert.Contains(":SOURce1:POWer -2.5", visa.Log);
                // Reading the segment back must also parse with a decimal point, giving 1000.5 and
                // -2.5.
                Assert.True(vna.SyncChannel(1, out var read));
                Assert.Equal(1000.5, read.Segments.Single().Start);
                Assert.Equal(-2.5, read.Segments.Single().Power);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void E5071CTriggersReadsWritesDataMarkersAndErrors()
        {
            var vna = Start("E5071C", out var visa);
            Assert.True(vna.TriggerOnceAndWaitUntilDone(1, TimeSpan.FromSeconds(1)));
            // Skip(Count - 3) keeps the last three commands: the window is activated, a single
            // sweep is fired, and *OPC? waits for it to complete.
            Assert.Equal(new[] { ":DISPlay:WINDow1:ACTivate", ":TRIGger:SEQuence:SINGle", "*OPC?" }, visa.Log.Skip(visa.Log.Count - 3));

            // The stand-in invents no measurement.
            Assert.False(vna.QueryData(1, 1, VnaQueryDataType.FormattedData, out _));

            // FDATA comes as value pairs, and the driver keeps the first of each pair:
            // {-1,0,-2,0,-3,0} becomes {-1,-2,-3}.
            visa.Reply(":CALCulate1:TRACe1:DATA:FDATA?", new double[] { -1, 0, -2, 0, -3, 0 });
            // This overload addresses the trace by ChannelID and MeasID, which map to
            // CALCulate1:TRACe1.
            Assert.True(vna.QueryData(new VnaTrace { ChannelID = 1, MeasID = 1 }, VnaQueryDataType.FormattedData, out var data));
            Assert.Equal(new double[] { -1, -2, -3 }, data);

            var memory = new double[] { 0.5, 0.25, 0.125, 0 };
            // Memory data written through the driver reads back unchanged, all four values.
            Assert.True(vna.WriteData(1, 1, VnaQueryDataType.CorrectedMemoryData, memory));
            Assert.True(vna.QueryData(1, 1, VnaQueryDataType.CorrectedMemoryData, out data));
            Assert.Equal(memory, data);

            // The marker position is written straight to the stub. QueryMarkerValue reads X from
            // that and Y from the registered reply.
            visa.SendCommand(":CALCulate1:TRACe1:MARKer2:X 1.5E9");
            visa.Reply(":CALCulate1:TRACe1:MARKer2:Y?", "-3.25");
            Assert.True(vna.QueryMarkerValue(1, 1, 2, out double x, out double y));
            Assert.Equal(1.5e9, x);
            Assert.Equal(-3.25, y);

            // Two replies to one query are served in order, so the driver's error loop collects
            // both messages.
            visa.Reply(":SYSTem:ERRor?", "-113,\"Undefined header\"");
            visa.Reply(":SYSTem:ERRor?", "-222,\"Data out of range\"");
            Assert.True(vna.QueryErrors(out var errors));
            Assert.Equal(new[] { "-113,\"Undefined header\"", "-222,\"Data out of range\"" }, errors);
            // The second call finds no errors left and returns an empty array.
            Assert.True(vna.QueryErrors(out errors) && errors.Length == 0);
        }

        [Fact]
        public void E5071CLoadsAndSavesFiles()
        {
            var vna = Start("E5071C", out var visa);
            // The log is cleared so the expected list holds only the four file calls.
            visa.Log.Clear();
            Assert.True(vna.LoadFile("D:", "setup.csa"));
            Assert.True(vna.SaveFile("D:", "setup.csa"));
            Assert.True(vna.LoadState("states", "filter"));
            Assert.True(vna.SaveState("states", "filter"));
            // Path.Combine supplies the platform separator for states, and the driver appends
            // ".sta". LoadFile and SaveFile instead join directory and name with a backslash. Each
            // call is followed by *OPC?.
            var path = System.IO.Path.Combine("states", "filter") + ".sta";
            Assert.Equal(new[]
            {
                "MMEMory:LOAD 'D:\\setup.csa'", "*OPC?", "MMEMory:STORe 'D:\\setup.csa'", "*OPC?",
                $":MMEMory:LOAD '{path}'", "*OPC?", $":MMEMory:STORe '{path}'", "*OPC?",
            }, visa.Log);
        }

        [Fact]
        public void E5071CCalibrates()
        {
            var vna = Start("E5071C", out var visa);
            // The label reply becomes the first kit name; the list has 30 entries in total.
            visa.Reply(":SENSe:CORRection:COLLect:CKIT:LABel?", "85033E");
            Assert.True(vna.ListMecCalKits(1, out var kits));
            Assert.Equal(30, kits.Count);
            Assert.Equal("85033E", kits[0]);

            // The kit is sent only when the instrument reports another one.
            visa.Log.Clear();
            // The second call sees kit 3 already reported back, so only one SELect command reaches
            // the log.
            Assert.True(vna.SelectMecCalKits(1, 3));
            Assert.True(vna.SelectMecCalKits(1, 3));
            Assert.Single(visa.Log, ":SENSe1:CORRection:COLLect:CKIT:SELect 3");

            visa.Log.Clear();
            // THRU acquires both directions, 1,2 then 2,1. LOAD2 becomes LOAD on port 2 and DONE
            // becomes SAVE. UNKNOWN still returns true but sends no acquisition. ECal SOLT2 runs
            // on ports 1,2.
            Assert.True(vna.MecCalibrate(1, "THRU"));
            Assert.True(vna.MecCalibrate(1, "LOAD2"));
            Assert.True(vna.MecCalibrate(1, "DONE"));
            Assert.True(vna.MecCalibrate(1, "UNKNOWN"));
            Assert.True(vna.ECal(1, "SOLT2"));
            Assert.Equal(new[]
            {
                ":SENSe1:CORRection:COLLect:ACQuire:THRU 1,2", ":SENSe1:CORRection:COLLect:ACQuire:THRU 2,1",
                ":SENSe1:CORRection:COLLect:ACQuire:LOAD 2", ":SENSe1:CORRection:COLLect:SAVE",
                ":SENSe1:CORRection:COLLect:ECAL:SOLT2 1,2",
            }, visa.Log.Where(x => x.Contains(":ACQuire:") || x.EndsWith("SAVE") || x.Contains("ECAL:SOLT2")));

            // With the link down, a calibration step reports failure.
            visa.Disconnect();
            Assert.False(vna.MecCalibrate(1, "OPEN1"));
        }

        [Theory]
        [InlineData("CY3656B")]
        [InlineData("ITest485")]
        public void DerivedDriversBuildTheirOwnXAxisAndLimits(string model)
        {
            var vna = Make(model, out var visa);
            // CY3656B reads limits with units; ITest485 has fixed ones.
            visa.Reply(":SERVice:SWEep:FREQuency:MINimum?", "300 kHz");
            visa.Reply(":SERVice:SWEep:FREQuency:MAXimum?", "8.5 GHz");
            Assert.True(vna.StartDevice());
            Assert.Equal(300e3, vna.MinFreq);
            Assert.Equal(8.5e9, vna.MaxFreq);

            // The X axis is built from start, stop and point count. The step is (3e6 − 1e6)/(3 −
            // 1) = 1e6, giving 1e6, 2e6, 3e6.
            visa.Reply(":SENSe1:FREQuency:STARt?", "1E6");
            visa.Reply(":SENSe1:FREQuency:STOP?", "3E6");
            visa.Reply(":SENSe1:SWEep:POINts?", "3");
            Assert.True(vna.QueryData(1, 1, VnaQueryDataType.XAxis, out var axis));
            Assert.Equal(new[] { 1e6, 2e6, 3e6 }, axis);
        }

        [Fact]
        public void CY3656BReadsBackTracesByCatalog()
        {
            var vna = Start("CY3656B", out var visa);
            Assert.True(vna.SetState(TwoChannelState()));
            // The catalog alternates trace name and parameter. Each pair becomes one trace, and
            // the name is kept as VnaIdentifier.
            visa.Reply(":CALCulate1:PARameter:CATalog?", "CH1_WIN1_LINE1_PARAM1,S21,CH1_WIN1_LINE2_PARAM2,S11");
            Assert.True(vna.SyncChannel(1, out var channel));
            Assert.Equal(201, channel.Points);
            Assert.Equal(new[] { SParameterEnum.S21, SParameterEnum.S11 }, channel.Traces.Select(x => x.Param).ToArray());
            Assert.Equal("CH1_WIN1_LINE2_PARAM2", channel.Traces[1].VnaIdentifier);
        }

        [Fact]
        public void E5080AAppliesAndReadsBackState()
        {
            var vna = Start("E5080A", out var visa);
            // The channel catalog lists only channel 1, matching the single channel applied below.
            visa.Reply("SYSTem:CHANnels:CATalog?", "1");
            var state = TwoChannelState();
            state.Channels.RemoveAt(1);
            // A non-empty description turns the window title on.
            state.Channels[0].Description = "Filter";
            Assert.True(vna.SetState(state));
            Assert.Contains(":DISPlay:WINDow1:TITLe:STATe ON", visa.Log);

            // Measurements 1 and 2 both sit in window 1, as traces 1 and 2.
            visa.Reply(":SYSTem:MEASurement:CATalog? 1", "1,2");
            foreach (var meas in new[] { 1, 2 })
            {
                visa.Reply($":SYSTem:MEASurement{meas}:WINDow?", "1");
                visa.Reply($":SYSTem:MEASurement{meas}:TRACe?", meas.ToString());
            }
            visa.Reply(":CALCulate1:MEASure1:PARameter?", "S21");
            visa.Reply(":CALCulate1:MEASure2:PARameter?", "S11");
            Assert.True(vna.SyncState(out var read));
            var channel = read.Channels.Single();
            Assert.Equal(1e6, channel.Start);
            Assert.Equal(201, channel.Points);
            Assert.Equal(new[] { SParameterEnum.S21, SParameterEnum.S11 }, channel.Traces.Select(x => x.Param).ToArray());
            Assert.Equal(SParameterFormatEnum.PHAS, channel.Traces[0].Format);
            Assert.Equal(new[] { 1, 1 }, channel.Traces.Select(x => x.WindowID).ToArray());

            Assert.True(vna.GetChannelIDs(out var ids));
            Assert.Equal(new[] { "1" }, ids);
            // A channel catalog that can't be read fails the sync.
            visa.Disconnect();
            // With the link down, the channel catalog can't be read and the sync fails.
            // Reconnecting restores the link for the rest of the test.
            Assert.False(vna.SyncState(out _));
            visa.Connect();

            visa.Log.Clear();
            Assert.True(vna.SetTraceMeasurement(1, 2, SParameterEnum.S22, SParameterFormatEnum.SWR));
            Assert.True(vna.SetupTrigger(new VnaTrigger { Source = VnaTriggerSourceEnum.By_Program, Scope = VnaTriggerScopeEnum.Channel }));
            Assert.True(vna.HoldAllChannels());
            // The measurement is redefined and formatted by number. Channel-scope triggering reads
            // the channel catalog, holds each listed channel (only 1 here) and sets scope CURRent.
            // HoldAllChannels sends one system-wide HOLD.
            Assert.Equal(new[]
            {
                ":CALCulate1:MEASure2:DEFine 'S22'", ":CALCulate1:MEASure2:FORMat SWR", "SYSTem:CHANnels:CATalog?",
                ":SENSe1:SWEep:MODE HOLD", ":TRIGger:SEQuence:SCOPe CURRent", ":SYSTem:CHANnels:HOLD",
            }, visa.Log);

            // Only settings that differ from the instrument's are written.
            visa.Reply(":DISPlay:VISible?", "ON");
            visa.Reply(":DISPlay:UPDate:STATe?", "ON");
            visa.Log.Clear();
            // Each display setting is queried first. Only ENABLE OFF, which differs from the
            // instrument's answer, is written.
            Assert.True(vna.SetupDisplay(new VnaDisplay { Enable = DIO.OFF }));
            Assert.Equal(new[] { ":DISPlay:VISible?", ":DISPlay:ENABLe?", ":DISPlay:UPDate:STATe?", ":DISPlay:ENABLE OFF" }, visa.Log);
        }

        [Fact]
        public void E5080ATriggersReadsAndWritesData()
        {
            var vna = Start("E5080A", out var visa);
            // Triggering channel 2 sets that channel's sweep mode to GROups.
            Assert.True(vna.TriggerOnceAndWaitUntilDone(2));
            Assert.Contains(":SENSe2:SWEep:MODE GROups", visa.Log);

            var data = new double[] { 1, 2, 3, 4 };
            // Corrected SDATA returns all four values; no pairs are dropped, unlike the E5071C's
            // formatted read.
            visa.Reply(":CALCulate1:MEASure1:DATA:SDATA?", data);
            Assert.True(vna.QueryData(1, 1, VnaQueryDataType.CorrectedData, out var read));
            Assert.Equal(data, read);
            // Formatted memory written here reads back unchanged.
            Assert.True(vna.WriteData(1, 1, VnaQueryDataType.FormattedMemoryData, data));
            Assert.True(vna.QueryData(1, 1, VnaQueryDataType.FormattedMemoryData, out read));
            Assert.Equal(data, read);
        }

        [Fact]
        public void E5080AEscapesFilePaths()
        {
            var vna = Start("E5080A", out var visa);
            visa.Log.Clear();
            Assert.True(vna.LoadFile("D:", "it's.csa"));
            Assert.True(vna.SaveFile("D:", "a.csa"));
            // An apostrophe inside the quoted path is doubled, so it's.csa is sent as it''s.csa.
            Assert.Equal(new[] { "MMEMory:LOAD 'D:\\it''s.csa'", "*OPC?", "MMEMory:STORe 'D:\\a.csa'", "*OPC?" }, visa.Log);
        }

        [Fact]
        public void ZNDAppliesAStateReadFromXmlAndReadsItBack()
        {
            var vna = Start("ZND", out var visa);
            // Channel and window numbers are not kept in XML.
            var state = Xml.Helper.XmlDeserialize<VnaState>(Xml.Helper.XmlSerialize(TwoChannelState(), null));
            state.Channels.RemoveAt(1);
            // Limits are per channel here, so a second trace without them would turn them off.
            state.Channels[0].Traces.RemoveAt(1);
            state.Channels[0].Description = "Filter";
            Assert.True(vna.SetState(state));
            Assert.Contains(":DISPlay:WINDow1:TITLe:STATe ON", visa.Log);
            // The trace is created under the name Ch1Tr1 and then fed to window 1.
            Assert.Contains(":CALCulate1:PARameter:SDEFine 'Ch1Tr1','S21'", visa.Log);
            Assert.Contains(":DISPlay:WINDow1:TRACe:EFEed 'Ch1Tr1'", visa.Log);

            // Catalog replies alternate number and name.
            visa.Reply(":CONFigure:CHANnel:CATalog?", "1,Ch1");
            visa.Reply(":CONFigure:CHANnel1:TRACe:CATalog?", "1,Ch1Tr1");
            visa.Reply("CONFigure:TRACe1:NAME?", "Ch1Tr1");
            visa.Reply(":CALCulate1:PARameter:MEASure? 'Ch1Tr1'", "S21");
            visa.Reply(":CONFigure:TRACe:WINDow? 'Ch1Tr1'", "1");
            visa.Reply(":DISPlay:WINDow1:TRACe:CATalog?", "1,Ch1Tr1");
            // A reference position of 50 is read back as RPos 5, one tenth of the reply.
            visa.Reply(":DISPlay:WINDow1:TRACe1:Y:SCALe:RPOSition?", "50");
            Assert.True(vna.SyncState(out var read));
            var channel = read.Channels.Single();
            Assert.Equal(1e6, channel.Start);
            Assert.Equal(201, channel.Points);
            var trace = channel.Traces.Single();
            Assert.Equal(SParameterEnum.S21, trace.Param);
            Assert.Equal(5, trace.Scale.RPos);
            Assert.Equal(1e9, trace.Markers.Single().Freq);
            Assert.Equal(-3, trace.Limits.Single().YStop);

            // Two channels in the catalog give the IDs "1" and "2", taken from the number fields.
            visa.Reply(":CONFigure:CHANnel:CATalog?", "1,Ch1,2,Ch2");
            Assert.True(vna.GetChannelIDs(out var ids));
            Assert.Equal(new[] { "1", "2" }, ids);

            visa.Log.Clear();
            Assert.True(vna.SetTraceMeasurement(1, 2, SParameterEnum.S12, SParameterFormatEnum.MLIN));
            Assert.True(vna.SetTraceFormat(1, 2, SParameterFormatEnum.REAL));
            Assert.True(vna.SetupTrigger(new VnaTrigger { Source = VnaTriggerSourceEnum.By_Program, Scope = VnaTriggerScopeEnum.Global }));
            // Trace 2 is addressed by the name Trc2 and MLIN is written as MLINear. Global
            // triggering reads the two-channel catalog, turns continuous sweep off for channels 1
            // and 2, then sets scope ALL.
            Assert.Equal(new[]
            {
                ":CALCulate1:PARameter:SELect 'Trc2'", ":CALCulate1:PARameter:MEASure 'Trc2','S12'", ":CALCulate1:FORMat MLINear",
                ":CALCulate1:PARameter:SELect 'Trc2'", ":CALCulate1:FORMat REAL",
                ":CONFigure:CHANnel:CATalog?", ":INITiate1:CONTinuous OFF", ":INITiate2:CONTinuous OFF", ":INITiate:IMMediate:SCOPe ALL",
            }, visa.Log);
        }

        [Fact]
        public void ZNDTriggersReadsAndWritesData()
        {
            var vna = Start("ZND", out var visa);
            Assert.True(vna.TriggerOnceAndWaitUntilDone(1));
            // A single trigger on this model sends INITiate1:IMMediate:DUMMy.
            Assert.Contains("INITiate1:IMMediate:DUMMy", visa.Log);

            var data = new double[] { 1, 2, 3, 4 };
            // Formatted data is read by trace name with FDAT and returned as given.
            visa.Reply(":CALCulate1:DATA:TRACe? 'Trc1',FDAT", data);
            Assert.True(vna.QueryData(1, 1, VnaQueryDataType.FormattedData, out var read));
            Assert.Equal(data, read);
            visa.Reply(":CALCulate1:DATA:STIMulus?", new[] { 1e9, 2e9 });
            // A trace given by Name is selected under that name before its stimulus values are
            // read as the X axis.
            Assert.True(vna.QueryData(new VnaTrace { ChannelID = 1, Name = "Ch1Tr1" }, VnaQueryDataType.XAxis, out read));
            Assert.Equal(new[] { 1e9, 2e9 }, read);
            Assert.Contains(":CALCulate1:PARameter:SELect 'Ch1Tr1'", visa.Log);

            visa.Log.Clear();
            Assert.True(vna.WriteData(1, 1, VnaQueryDataType.CorrectedMemoryData, data));
            // Writing corrected memory selects Trc1 and then sends DATA SMEM.
            Assert.Equal(new[] { ":CALCulate1:PARameter:SELect 'Trc1'", ":CALCulate1:DATA SMEM" }, visa.Log);
        }

        [Fact]
        public void ZNDLoadsAndSavesStates()
        {
            var vna = Start("ZND", out var visa);
            visa.Log.Clear();
            Assert.True(vna.LoadFile("C:", "a.znx"));
            Assert.True(vna.SaveState("b"));
            // LoadFile uses the state-load command with the backslash path. SaveState with only a
            // name appends ".znx" and adds no directory.
            Assert.Equal(new[] { "MMEMory:LOAD:STATe 1,'C:\\a.znx'", "*OPC?", "MMEMory:STORe:STATe 1,'b.znx'", "*OPC?" }, visa.Log);
        }
    }
}
