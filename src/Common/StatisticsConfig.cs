/*
 * Holds one statistics setting (ID, S-parameter, X range, channel) and builds a list of them from
 * a spreadsheet. LoadFromWorksheet takes the first used row as a header. It reads four or five
 * columns starting at the first used column, skips incomplete or unparsable rows, and scales the X
 * bounds by one million. It returns true with the list on success and false with an empty list if
 * reading throws.
 */
using DraroVia;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraroVia.Common
{
    public class StatisticsConfig
    {
        public int ID { get; set; }
        public SParameterEnum Param { get; set; }
        public double StartX { get; set; }
        public double StopX { get; set; }
        public string Channel { get; set; }

        /// <summary>
        /// Gives a shallow copy; every member is a value type or an immutable string, so the copy
        /// shares nothing mutable.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public static bool LoadFromWorksheet(ExcelWorksheet sheet, out IEnumerable<StatisticsConfig> sts)
        {
            // A null sheet logs an error but still returns true, with an empty list.
            if (sheet == null)
            {
                Logger.Error("Can't load Statistics config from empty sheet");
                sts = new List<StatisticsConfig>();
                return true;
            }
            try
            {
                var list = new List<StatisticsConfig>();
                var iStartRow = sheet.Dimension.Start.Row;
                var iEndRow = sheet.Dimension.End.Row;
                var iColFrom = sheet.Dimension.Start.Column;
                // The channel column is read only when the used range spans at least five columns;
                // for example, columns 1 to 5 give 5 - 1 = 4.
                var bChannel = (sheet.Dimension.End.Column - sheet.Dimension.Start.Column) >= 4;

                // Starts one row below the first used row, which is treated as the header.
                for (int iRow = iStartRow + 1; iRow <= iEndRow; iRow++)
                {
                    var id = sheet.GetValue<double>(iRow, iColFrom);
                    var param = sheet.GetValue<string>(iRow, iColFrom + 1);
                    var startf = sheet.GetValue<double>(iRow, iColFrom + 2);
                    var stopf = sheet.GetValue<double>(iRow, iColFrom + 3);
                    var chstr = string.Empty;
                    if (bChannel)
                    {
                        chstr = sheet.GetValue<string>(iRow, iColFrom + 4);
                    }

                    // Rows with a blank parameter, or with a non-positive ID, start or stop value,
                    // are skipped without logging.
                    if (string.IsNullOrWhiteSpace(param) || id <= 0 ||
                        startf <= 0 || stopf <= 0)
                        continue;

                    SParameterEnum msEnum;
                    // Enum.TryParse matches member names case-sensitively, such as S21, and also
                    // accepts numeric text.
                    if (string.IsNullOrWhiteSpace(param) || Enum.TryParse(param, out msEnum) == false)
                    {
                        Logger.Error(string.Format("Failed to load Statistics Config, Measurement is invalid at row=[{0}]", iRow));
                        continue;
                    }
                    // The ID read as a double is truncated, so 3.7 becomes 3. Start and stop are
                    // multiplied by 1,000,000, so 1.5 in the sheet becomes 1,500,000.
                    var s = new StatisticsConfig()
                    {
                        ID = (int)id,
                        Param = msEnum,
                        StartX = startf * 1000 * 1000,
                        StopX = stopf * 1000 * 1000,
                        Channel = chstr
                    };

                    list.Add(s);
                }
                sts = list;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception abandons the whole load; rows already parsed are discarded and an
                // empty list is returned.
                Logger.Error("Failed to load statistics config", ex);
            }
            sts = new List<StatisticsConfig>();
            return false;
        }

    }
}
