/*
 * Covers two consumers of workbook files. VnaState assembles channels, traces, markers and limits
 * from four named Excel tables. Spxt loads channel names and hex commands from a 'TotalHex' sheet
 * and sends them over TCP to RfSwitchStub. Workbooks gives every test in the project unique
 * temporary paths and a header-plus-rows sheet layout. The switch tests walk the device life
 * cycle: load config, set communicator, start, move, terminate and start again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DraroVia.Comm.Tcp;
using DraroVia.Device;
using OfficeOpenXml;
using Stubs;
using Xunit;

namespace DraroVia.Tests
{
    static class Workbooks
    {
        /// <summary>
        /// Each call makes a new directory named by a GUID under the system temp folder, so tests
        /// can reuse names like 'missing.xlsx' without seeing each other's files.
        /// </summary>
        public static string TempPath(string name)
        {
            var dir = Path.Combine(Path.GetTempPath(), "DraroVia.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// A sheet holding headers and rows from A1; with a table name they become an Excel table.
        /// </summary>
        public static ExcelWorksheet AddSheet(ExcelPackage package, string name, string table, string[] headers, params object[][] rows)
        {
            var sheet = package.Workbook.Worksheets.Add(name);
            for (int c = 0; c < headers.Length; c++)
                sheet.Cells[1, c + 1].Value = headers[c];
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    sheet.Cells[r + 2, c + 1].Value = rows[r][c];
            // The table spans the header row and every data row: 2 rows under 3 headers give
            // A1:C3.
            if (table != null)
                sheet.Tables.Add(sheet.Cells[1, 1, rows.Length + 1, headers.Length], table);
            return sheet;
        }
    }

    public class StateAndSwitchTests
    {
        [Fact]
        public void ReadsStateFromExcelTables()
        {
            var path = Workbooks.TempPath("state.xlsx");
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                // Frequencies are in MHz. Channel 2's start is the text 'bad', so only channel 1
                // loads.
                Workbooks.AddSheet(package, "Channels", "ChannelTable",
                    new[] { "Channel", "Start (MHz)", "Stop (MHz)", "Points", "Power (dBm)", "IFBW (Hz)", "Average Enable", "Average Count" },
                    new object[] { 1, 1, 3000, 201, -5, 1000, true, 4 },
                    new object[] { 2, "bad", 3000, 201, 0, 1000, false, 1 });
                // The third trace names channel 3, which never loads, so that trace is left out.
                Workbooks.AddSheet(package, "Traces", "TraceTable",
                    new[] { "Channel", "Trace", "Meas", "Format", "PDiv", "RPos", "RLev" },
                    new object[] { 1, 1, "S21", "MLOG", 10, 5, 0 },
                    new object[] { 1, 2, "S11", "PHAS", 45, 5, 0 },
                    new object[] { 3, 1, "S22", "MLOG", 10, 5, 0 });
                Workbooks.AddSheet(package, "Markers", "MarkerTable",
                    new[] { "Channel", "Trace", "Marker", "Freq (MHz)" },
                    new object[] { 1, 1, 1, 1500 });
                Workbooks.AddSheet(package, "Limits", "LimitTable",
                    new[] { "Channel", "Trace", "Type", "Begin Stimulus (MHz)", "End Stimulus (MHz)", "Begin Response (dB)", "End Response (dB)" },
                    new object[] { 1, 2, "Min", 1000, 2000, -30, -20 });
                package.Save();
            }

            // Stop 3000 MHz reads as 3e9 Hz, Average Enable true maps to DIO.ON, and the Trace
            // column becomes MeasID.
            Assert.True(VnaState.ReadFromStateFile_Excel(path, out var state));
            var channel = state.Channels.Single();
            Assert.Equal(3e9, channel.Stop);
            Assert.Equal(DIO.ON, channel.AverageEnable);
            Assert.Equal(new[] { 1, 2 }, channel.Traces.Select(x => x.MeasID).ToArray());
            Assert.Equal(SParameterFormatEnum.PHAS, channel.Traces[1].Format);
            Assert.Equal(1.5e9, channel.Traces[0].Markers.Single().Freq);
            // The 'Min' limit row lands on trace 2 of channel 1 as a Lower limit, with End
            // Response -20 as YStop.
            var limit = channel.Traces[1].Limits.Single();
            Assert.Equal(VnaLimitMode.Lower, limit.Mode);
            Assert.Equal(-20, limit.YStop);

            var partial = Workbooks.TempPath("partial.xlsx");
            using (var package = new ExcelPackage(new FileInfo(partial)))
            {
                Workbooks.AddSheet(package, "Channels", "ChannelTable", new[] { "Channel" }, new object[] { 1 });
                package.Save();
            }
            // Without the other three tables the whole read fails, just as it does for a file that
            // isn't there.
            Assert.False(VnaState.ReadFromStateFile_Excel(partial, out _));
            Assert.False(VnaState.ReadFromStateFile_Excel(Workbooks.TempPath("missing.xlsx"), out _));
        }

        static string SwitchConfig(params object[][] rows)
        {
            var path = Workbooks.TempPath("switch.xlsx");
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                Workbooks.AddSheet(package, "TotalHex", null, new[] { "No", "Name", "Hex" }, rows);
                package.Save();
            }
            return path;
        }

        [Fact]
        public async Task SwitchMovesOverTcp()
        {
            using (var stub = new RfSwitchStub(47321))
            {
                var spxt = new Spxt("switch") { ConfigFilePath = SwitchConfig(new object[] { 1, "HOME", "00" }, new object[] { 2, "ch1", "0A1B" }, new object[] { 3, "ch2", "FF01" }) };
                spxt.SetCommunicator(new TcpClient { RemoteAddress = IPAddress.Loopback, RemotePort = 47321 });
                Assert.True(spxt.LoadConfigFile());
                // Names are stored upper-cased and in sheet order, whatever case the sheet used.
                Assert.Equal(new[] { "HOME", "CH1", "CH2" }, spxt.AllChannels.Select(x => x.Key).ToArray());

                Assert.True(spxt.StartDevice());
                Assert.True(spxt.TestDeviceConnection());
                // The Hex text is sent as raw bytes: '0A1B' goes out as 0x0A, 0x1B.
                Assert.True(spxt.Move("ch1"));
                Assert.Equal(new byte[] { 0x0A, 0x1B }, stub.LastCommand);
                Assert.Equal("CH1", spxt.CurrChannelID);
                // Lookup ignores case, and each successful move shifts the current channel into
                // PrevChannelID.
                Assert.True(await spxt.MoveAsync("Ch2"));
                Assert.Equal("CH1", spxt.PrevChannelID);
                Assert.True(spxt.Home());
                Assert.Equal("HOME", spxt.CurrChannelID);
                Assert.False(spxt.Move("CH9"));

                await spxt.TermDeviceAsync();
                Assert.False(spxt.DeviceStarted || spxt.IsConnected);
                // After termination a move fails, and CurrChannelID keeps HOME from the last
                // successful move.
                Assert.False(spxt.Move("CH1"));
                Assert.Equal("HOME", spxt.CurrChannelID);

                Assert.True(await spxt.StartDeviceAsync());
                Assert.True(spxt.DeviceStarted && await spxt.TestDeviceConnectionAsync());
                spxt.TermDevice();
            }

            // In simulation mode nothing is loaded or connected, yet start, a move to any name and
            // both connection tests succeed.
            var simulated = new Spxt("simulated") { IsSimulate = true };
            Assert.True(await simulated.StartDeviceAsync());
            Assert.True(simulated.IsConnected);
            Assert.True(simulated.Move("anything"));
            Assert.True(simulated.TestDeviceConnection() && await simulated.TestDeviceConnectionAsync());
            await simulated.TermDeviceAsync();
            Assert.False(simulated.IsConnected);
        }

        [Fact]
        public void SwitchConfigErrorsLeaveNoChannels()
        {
            var spxt = new Spxt("switch") { ConfigFilePath = Workbooks.TempPath("missing.xlsx") };
            Assert.False(spxt.LoadConfigFile());
            Assert.Empty(spxt.AllChannels);

            // An odd-length hex command spoils the whole table.
            spxt.ConfigFilePath = SwitchConfig(new object[] { 1, "HOME", "00" }, new object[] { 2, "CH1", "ABC" });
            Assert.False(spxt.LoadConfigFile());
            // Loading is all or nothing: the valid HOME row is discarded along with the bad one.
            Assert.Empty(spxt.AllChannels);

            // A blank name ends the table.
            spxt.ConfigFilePath = SwitchConfig(new object[] { 1, "HOME", "00" }, new object[] { 2, null, "01" }, new object[] { 3, "CH2", "02" });
            Assert.True(spxt.LoadConfigFile());
            // Only HOME, above the blank name, loads; CH2 below it is never read.
            Assert.Equal("HOME", spxt.AllChannels.Single().Key);

            // With no communicator set, StartDevice returns false even though the config loaded.
            Assert.False(spxt.StartDevice());
        }
    }
}
