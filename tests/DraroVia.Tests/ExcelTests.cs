/*
 * Builds small workbooks with EPPlus in temporary files and checks two things. The ExcelExtensions
 * loaders turn sheets into object arrays and DataTables. MarkerConfig and StatisticsConfig turn
 * sheet rows into typed configs and skip rows they can't parse. Headers sit in row 1 and data
 * starts at row 2, as Workbooks.AddSheet lays them out.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraroVia.Common;
using OfficeOpenXml;
using Xunit;

namespace DraroVia.Tests
{
    public class ExcelTests
    {
        [Fact]
        public void ReadsWorkbooksSheetsAndTables()
        {
            var path = Workbooks.TempPath("book.xlsx");
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                // Sheet rows 2 to 5 hold G1/1, blank/2, an all-blank row and G2/3, and the table
                // 'Values' spans A1:B5.
                var sheet = Workbooks.AddSheet(package, "Data", "Values", new[] { "Group", "Value" },
                    new object[] { "G1", 1.0 }, new object[] { null, 2.0 }, new object[] { null, null }, new object[] { "G2", 3.0 });
                sheet.Cells["A2:A3"].Merge = true;
                package.Workbook.Worksheets.Add("Other").Cells["C3"].Value = "x";
                package.Save();
            }

            // The merged cell's value fills every cell of the range.
            Assert.True(ExcelExtensions.LoadWorksheet(path, "Data", out var data));
            // Indices are zero-based from A1: [2, 0] is A3, which lies inside the merge A2:A3, and
            // [3, 1] is B4 in the blank row.
            Assert.Equal("G1", data[2, 0]);
            Assert.Null(data[3, 1]);
            // LoadWorkbook gives one array per sheet in workbook order, 'Data' then 'Other'.
            Assert.True(ExcelExtensions.LoadWorkbook(path, out var all));
            Assert.Equal(2, all.Length);
            // A sheet with one used cell gives a 1x1 array.
            Assert.Equal(new object[,] { { "x" } }, all[1]);
            // The lowercase name still finds the sheet 'Other'.
            Assert.True(ExcelExtensions.LoadWorksheets(path, new[] { "other" }, out Dictionary<string, object[,]> byName));
            Assert.Equal("x", byName["other"][0, 0]);
            Assert.True(ExcelExtensions.LoadWorksheets(path, new[] { "Other" }, out object[][,] selected));
            Assert.Single(selected);
            Assert.False(ExcelExtensions.LoadWorksheet(path, "Missing", out _));

            // Blank rows are left out of tables.
            var set = ExcelExtensions.LoadExcelWorkbook(path, "Data");
            var table = set.Tables.Cast<System.Data.DataTable>().Single();
            // The header counts as row 0, followed by G1/1, then A3 filled with G1 by the merge,
            // then G2/3; the blank sheet row is dropped, which gives 4.
            Assert.Equal(4, table.Rows.Count);
            Assert.Equal("G1", table.Rows[2][0]);
            Assert.Null(ExcelExtensions.LoadExcelWorkbook(Path.ChangeExtension(path, ".csv")));
            // An old binary workbook can't be opened.
            var xls = Workbooks.TempPath("old.xls");
            File.WriteAllText(xls, "not a package");
            Assert.Null(ExcelExtensions.LoadExcelWorkbook(xls));

            Assert.True(ExcelExtensions.LoadExcelTables(path, out var tables));
            var values = tables.Tables["Values"];
            // Loading by Excel table uses the header as column names and skips the blank row,
            // leaving three rows. The merged A3 is not filled on this path and reads as DBNull.
            Assert.Equal(new object[] { "G1", System.DBNull.Value, "G2" }, values.Rows.Cast<System.Data.DataRow>().Select(x => x["Group"]).ToArray());
            Assert.False(ExcelExtensions.LoadExcelTables(Workbooks.TempPath("missing.xlsx"), out _));
        }

        [Fact]
        public void ReadsMarkerAndStatisticsConfigsSkippingBadRows()
        {
            var path = Workbooks.TempPath("config.xlsx");
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                // In order, the rows carry a valid marker, an unknown parameter S99, a blank Mode,
                // a wholly blank row, and a valid marker after it.
                var markers = Workbooks.AddSheet(package, "Markers", null,
                    new[] { "ID", "Desc", "Param", "Format", "Mode", "Start", "Stop", "Lower", "Upper", "Channel" },
                    new object[] { 1, "Loss", "S21", "MLOG", "Max", 1000, 2000, -3, 0, "CH1" },
                    new object[] { 2, "Bad", "S99", "MLOG", "Max", 1000, 2000, -3, 0, "CH1" },
                    new object[] { 3, "NoMode", "S11", "MLOG", null, 1000, 2000, -3, 0, "CH1" },
                    new object[] { null, null, null, null, null, null, null, null, null, null },
                    new object[] { 4, "Ripple", "S11", "PHAS", "Ripple", 1, 2, -1, 1, "CH2" });
                var statistics = Workbooks.AddSheet(package, "Statistics", null,
                    new[] { "ID", "Param", "Start", "Stop" },
                    new object[] { 1, "S21", 1000, 2000 },
                    new object[] { 2, "S21", 0, 2000 },
                    new object[] { 3, "Bad", 1, 2 });

                Assert.True(MarkerConfig.LoadFromWorksheet(markers, out var ms));
                // The bad rows are skipped, and the blank row does not end the read, because ID 4
                // after it still loads.
                Assert.Equal(new[] { 1, 4 }, ms.Select(x => x.ID).ToArray());
                var first = ms.First();
                // The sheet's 1000 becomes 1e9, a factor of 1e6 from sheet value to StartX.
                Assert.Equal(1e9, first.StartX);
                Assert.Equal(MarkerSearchModeEnum.Max, first.SearchMode);
                Assert.Equal("CH1", first.Channel);

                Assert.True(StatisticsConfig.LoadFromWorksheet(statistics, out var sts));
                // Only one of the three rows is accepted; row 3's parameter 'Bad' is not an
                // S-parameter.
                var st = sts.Single();
                Assert.Equal(SParameterEnum.S21, st.Param);
                Assert.Equal(2e9, st.StopX);
                // With no Channel column, the channel comes back as an empty string rather than
                // null.
                Assert.Equal("", st.Channel);

                // An empty sheet has no used range and fails; no sheet at all gives an empty list.
                var empty = package.Workbook.Worksheets.Add("Empty");
                Assert.False(MarkerConfig.LoadFromWorksheet(empty, out ms));
                Assert.False(StatisticsConfig.LoadFromWorksheet(empty, out sts));
                Assert.True(MarkerConfig.LoadFromWorksheet(null, out ms) && !ms.Any());
            }
        }
    }
}
