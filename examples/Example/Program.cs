/*
 * Runs the library end to end in one process: an analyzer driver starts on an in-process VISA
 * object that answers from registered replies, a state from state.xlsx is applied and read back,
 * and a synthetic low-pass response is fetched, written to a Touchstone file and reloaded. A
 * switch is then driven over loopback TCP to a local echo server. Each step must succeed before
 * the next, and the first failure prints its step and makes Main return 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using DraroVia;
using DraroVia.Comm.Tcp;
using DraroVia.Device;
using Stubs;

namespace Example
{
    /// <summary>
    /// A short tour of DraroVia on the stand-ins in stubs/: an E5071C driver on the analyzer
    /// stand-in, a state from Excel, a trace through Touchstone, then an Spxt switch over TCP.
    /// Usage: Example.exe [switch port, default 47000]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // A non-numeric first argument makes int.Parse throw; the echo server and the switch's
            // TcpClient below both use this port.
            var port = args.Length > 0 ? int.Parse(args[0]) : 47000;

            // 1. Analyzer: the stand-in answers *IDN? and the start-up queries it is given.
            var visa = new VisaInstrumentStub("Keysight Technologies,E5071C,MY46100001,B.13.10");
            // These replies are registered before StartDevice because the start-up queries are
            // answered from them; an unregistered query gets "0".
            visa.Reply(":SERVice:PORT:COUNt?", "2");
            visa.Reply(":SERVice:SWEep:FREQuency:MINimum?", "1E5");
            visa.Reply(":SERVice:SWEep:FREQuency:MAXimum?", "8.5E9");
            var vna = DeviceFactory.CreateVNA("E5071C", "vna1");
            vna.SetCommunicator(visa);
            if (!vna.StartDevice())
                return Fail("StartDevice");
            Console.WriteLine($"Started {vna.Info.Vender} {vna.Info.Model} SN {vna.Info.SN}, {vna.PortCount} ports, {vna.MinFreq:G4}..{vna.MaxFreq:G4} Hz");

            // 2. State: read from Excel, applied, and read back from the analyzer.
            if (!VnaState.ReadFromStateFile_Excel(Path.Combine(dir, "state.xlsx"), out var state) || !vna.SetState(state))
                return Fail("state.xlsx / SetState");
            if (!vna.SyncState(out var read))
                return Fail("SyncState");
            foreach (var ch in read.Channels)
            {
                Console.WriteLine($"Channel {ch.ChannelID}: {ch.Start:G4}..{ch.Stop:G4} Hz, {ch.Points} points, {ch.Power} dBm, IFBW {ch.IFBW} Hz");
                foreach (var tr in ch.Traces)
                    Console.WriteLine($"  Trace {tr.MeasID}: {tr.Param} {tr.Format}, markers [{string.Join(", ", tr.Markers.Select(x => x.Freq.ToString("G4")))}], limits {tr.Limits.Count}");
            }

            // 3. Data: this caller plays the device under test, a low-pass with a 1 GHz corner.
            var channel = read.Channels[0];
            var trace = channel.Traces[0];
            // Points are evenly spaced from Start to Stop inclusive; e.g. Start 1e9, Stop 3e9,
            // Points 3 gives 1e9, 2e9, 3e9.
            var axis = Enumerable.Range(0, (int)channel.Points).Select(i => channel.Start + i * (channel.Stop - channel.Start) / (channel.Points - 1)).ToArray();
            // A single-pole response 1/(1 + j·f/1 GHz), flattened to real, imaginary pairs; at 1
            // GHz it is 0.5 - 0.5j, about -3.01 dB.
            var response = axis.Select(f => Complex.One / new Complex(1, f / 1e9)).SelectMany(z => new[] { z.Real, z.Imaginary }).ToArray();
            // Query keys are upper-cased and lose their leading ':', so the driver's own spelling
            // matches as long as it names channel 1, trace 1.
            visa.Reply(":CALCulate1:TRACe1:DATA:XAXis?", axis);
            visa.Reply(":CALCulate1:TRACe1:DATA:SDATA?", response);
            // The || chain stops at the first false, so data is queried only after the trigger
            // succeeds and the corrected data only after the axis.
            if (!vna.TriggerOnceAndWaitUntilDone(1) || !vna.QueryData(trace, VnaQueryDataType.XAxis, out var x) || !vna.QueryData(trace, VnaQueryDataType.CorrectedData, out var s))
                return Fail("QueryData");
            var measured = new Trace { Param = trace.Param, Time = DateTime.Now };
            measured.SetSData(x, s);
            var collection = new TraceCollection();
            collection.Traces.Add(measured);
            var file = Path.Combine(dir, "dut.s2p");
            // Because the collection is reloaded from the file, the values printed below come from
            // the Touchstone round trip, not from memory.
            if (!collection.Write2TouchStone(file) || !TraceCollection.LoadFromTouchStone(file, out var loaded))
                return Fail("Touchstone");
            // With the model above, S21 is about -3.01 dB at 1 GHz and -3.87 dB at 1.2 GHz, since
            // 1/|1 + 1.2j| is about 0.640.
            Console.WriteLine($"Wrote {file}; S21 at 1 GHz = {loaded.GetTraceData(SParameterEnum.S21, SParameterFormatEnum.MLOG, 1e9):F2} dB, at 1.2 GHz = {loaded.GetTraceData(SParameterEnum.S21, SParameterFormatEnum.MLOG, 1.2e9):F2} dB");
            vna.TermDevice();

            // 4. Switch: the stand-in listens on this machine and echoes each command.
            using (var switchStub = new RfSwitchStub(port))
            {
                var spxt = new Spxt("switch1") { ConfigFilePath = Path.Combine(dir, "switch.xlsx") };
                // Points the client at the loopback listener that this block just opened.
                spxt.SetCommunicator(new TcpClient { RemoteAddress = IPAddress.Loopback, RemotePort = port });
                // The config path is set first because LoadConfigFile reads it, and StartDevice
                // runs only after the file has loaded.
                if (!spxt.LoadConfigFile() || !spxt.StartDevice())
                    return Fail("switch start");
                Console.WriteLine($"Switch channels: {string.Join(", ", spxt.AllChannels.Select(c => c.Key))}");
                if (!spxt.Move("ch2"))
                    return Fail("Move");
                // The server stores and echoes each command, so LastCommand holds the bytes the
                // move sent, shown as dash-separated hex pairs.
                Console.WriteLine($"Moved to {spxt.CurrChannelID}; switch received {BitConverter.ToString(switchStub.LastCommand)}");
                if (!spxt.Home())
                    return Fail("Home");
                Console.WriteLine($"Home: now {spxt.CurrChannelID} (was {spxt.PrevChannelID}); switch received {BitConverter.ToString(switchStub.LastCommand)}");
                spxt.TermDevice();
            }
            return 0;
        }

        /// <summary>
        /// Reports the failed step on standard error and returns the exit code 1, which Main passes
        /// on.
        /// </summary>
        static int Fail(string step)
        {
            Console.Error.WriteLine("Failed: " + step);
            return 1;
        }
    }
}
