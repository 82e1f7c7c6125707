/*
 * Describes one measurement marker and builds a list of markers from an Excel worksheet. Each
 * marker holds an S-parameter, display format, search mode, frequency window in Hz, pass limits
 * and an optional channel. LoadFromWorksheet reads one marker per row below a header and logs and
 * skips rows that fail validation. It returns false only when reading throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraroVia
{
    public class MarkerConfig : ICloneable
    {
        public int ID { get; set; }
        public string Desc { get; set; }
        public SParameterEnum Param { get; set; }
        public SParameterFormatEnum Format { get; set; }
        public MarkerSearchModeEnum SearchMode { get; set; }
        public double StartX { get; set; }
        public double StopX { get; set; }
        public double UpperLimit { get; set; }
        public double LowerLimit { get; set; }
        public string Channel { get; set; }


        public object Clone()
        {
            // A shallow copy is a full copy here, because every property is a value type or an
            // immutable string.
            return MemberwiseClone();
        }

        public static bool LoadFromWorksheet(OfficeOpenXml.ExcelWorksheet sheet, out IEnumerable<MarkerConfig> markers)
        {
            // A missing sheet is logged but counts as success with an empty list, so the return
            // value does not tell it apart from a sheet with no markers.
            if (sheet == null)
            {
                Logger.Error($"Can't load marker config from empty sheet");
                markers = new List<MarkerConfig>();
                return true;
            }

            try
            {
                List<MarkerConfig> ms = new List<MarkerConfig>();

                int startRow = sheet.Dimension.Start.Row;
                int endRow = sheet.Dimension.End.Row;
                int startCol = sheet.Dimension.Start.Column;
                // The channel column is read only when the used range spans at least ten columns
                // (last minus first is at least 9); otherwise Channel stays empty.
                bool existChannel = (sheet.Dimension.End.Column - startCol) >= 9;



                // Columns from the first used column are: ID, description, parameter, format,
                // search mode, start MHz, stop MHz, lower limit, upper limit, channel.
                for (int i = startRow + 1; i <= endRow; i++)
                {
                    double id = sheet.GetValue<double>(i, startCol);
                    string desc = sheet.GetValue<string>(i, startCol + 1);
                    string paramText = sheet.GetValue<string>(i, startCol + 2);
                    string formatText = sheet.GetValue<string>(i, startCol + 3);
                    string modeText = sheet.GetValue<string>(i, startCol + 4);
                    double startMHZ = sheet.GetValue<double>(i, startCol + 5);
                    double stopMHZ = sheet.GetValue<double>(i, startCol + 6);
                    double lowerLimit = sheet.GetValue<double>(i, startCol + 7);
                    double upperLimit = sheet.GetValue<double>(i, startCol + 8);
                    string channel = string.Empty;
                    if (existChannel)
                    {
                        channel = sheet.GetValue<string>(i, startCol + 9);
                    }

                    // A row whose description, parameter and search mode are all blank is skipped
                    // silently. Any other row is checked for ID, description, format, parameter
                    // and mode in that order, and the first failure logs the row number and skips
                    // the row.
                    if (!string.IsNullOrWhiteSpace(desc) || !string.IsNullOrWhiteSpace(paramText) || !string.IsNullOrWhiteSpace(modeText))
                    {
                        if (id <= 0.0)
                        {
                            Logger.Error($"Failed to load marker Config, ID is invalid at row=[{i}]");
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(desc))
                        {
                            Logger.Error($"Failed to load marker Config, Description is invalid at row=[{i}]");
                            continue;
                        }
                        // Enum.TryParse here is case-sensitive, so the text must match the member
                        // name's case; it also accepts numeric text.
                        if (string.IsNullOrWhiteSpace(formatText) || !Enum.TryParse<SParameterFormatEnum>(formatText, out SParameterFormatEnum format))
                        {
                            Logger.Error($"Failed to load marker Config, Format is invalid at row=[{i}]");
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(paramText) || !Enum.TryParse<SParameterEnum>(paramText, out SParameterEnum param))
                        {
                            Logger.Error($"Failed to load marker Config, Measurement is invalid at row=[{i}]");
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(modeText) || !Enum.TryParse<MarkerSearchModeEnum>(modeText, out MarkerSearchModeEnum mode))
                        {
                            Logger.Error($"Failed to load marker Config, search mode is invalid at row=[{i}]");
                            continue;
                        }

                        // ID is truncated, so 3.9 becomes 3. Start and stop are converted from MHz
                        // to Hz, so 1500 becomes 1.5e9.
                        MarkerConfig marker = new MarkerConfig()
                        {
                            ID = (int)id,
                            Desc = desc,
                            Param = param,
                            Format = format,
                            SearchMode = mode,
                            StartX = startMHZ * 1000.0 * 1000.0,
                            StopX = stopMHZ * 1000.0 * 1000.0,
                            LowerLimit = lowerLimit,
                            UpperLimit = upperLimit,
                            Channel = channel
                        };

                        ms.Add(marker);
                    }
                }

                markers = ms;
                return true;
            }

            catch (Exception ex)
            {
                // On an exception markers is null, not empty, so callers must check the return
                // value before using it.
                Logger.Error("Failed to load Marker config", ex);
                markers = null;
                return false;
            }

        }
    }
}
