/*
 * Holds a set of channels, each carrying its traces, and those traces carry markers and limits. It
 * can be built from a workbook with four named sheets. ReadFromStateFile_Excel fills the sheets in
 * a fixed order: channels first, then traces attached to channels by ID, then markers and limits
 * attached to traces by channel and trace ID. Because of that order, a row that points at
 * something not yet created is silently dropped.
 */
#region USING

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using System.Xml.Serialization;

#endregion

namespace DraroVia.Device
{
  public class VnaState
  {
    #region STATIC

    /// <summary>
    /// Returns false if the workbook can't be loaded or if any of ChannelTable, TraceTable,
    /// MarkerTable or LimitTable is missing. Once the workbook has loaded, state is already
    /// assigned, so on a later false it holds whatever was parsed up to then. A row whose cells
    /// have the wrong type or are missing throws inside its try and is skipped. Numeric cells are
    /// expected as double.
    /// </summary>
    public static bool ReadFromStateFile_Excel(string path, out VnaState state)
    {
      state = null;

      //
      // 1. read file
      //
      DataSet tables;
      if (ExcelExtensions.LoadExcelTables(path, out tables) == false)
      {
        Logger.Error("[VNA] Failed to read state file");
        return false;
      }

      foreach (DataTable table in tables.Tables)
      {
        foreach (DataColumn col in table.Columns)
        {
          // Normalizes headers so lookups ignore spacing and punctuation. Spaces, tabs, colons,
          // semicolons and parentheses, in both ASCII and full-width forms, are removed and the
          // rest is upper-cased, so "Start (MHz)" becomes STARTMHZ.
          col.ColumnName = string.Join("", col.ColumnName.Split(' ', '\t', '（', '）', '(', ')', '；', ';', '：', ':')).ToUpper();
        }
      }

      //
      // 2. parse
      //
      state = new VnaState();

      // 2.1 channel
      var channels = tables.Tables["ChannelTable"];
      if (channels == null)
      {
        Logger.Error("[VNA] Failed to read state file, ChannelTable doesn't exist");
        return false;
      }
      foreach (DataRow chRow in channels.Rows)
      {
        try
        {
          VnaChannel channel = new VnaChannel();
          channel.ChannelID = (int)(double)chRow["CHANNEL"];
          // MHz cells are scaled to Hz, e.g. 1500 becomes 1.5e9.
          channel.Start = (double)chRow["STARTMHZ"] * 1000 * 1000;
          channel.Stop = (double)chRow["STOPMHZ"] * 1000 * 1000;
          channel.Points = (int)(double)chRow["POINTS"];
          channel.Power = (double)chRow["POWERDBM"];
          channel.IFBW = (double)chRow["IFBWHZ"];
          channel.AverageEnable = ((bool)chRow["AVERAGEENABLE"]).ToDIO();
          channel.AverageCount = (int)(double)chRow["AVERAGECOUNT"];
          state.Channels.Add(channel);
        }
        catch (Exception) { continue; }
      }

      // 2.2 trace
      var traces = tables.Tables["TraceTable"];
      if (traces == null)
      {
        Logger.Error("[VNA] Failed to read state file, TraceTable doesn't exist");
        return false;
      }
      // MeasID counts rows that get past the CHANNEL cast. A row that fails later still uses up a
      // number, so the IDs can have gaps.
      int i = 1;
      foreach (DataRow tRow in traces.Rows)
      {
        try
        {
          VnaTrace trace = new VnaTrace();
          trace.ChannelID = (int)(double)tRow["CHANNEL"];
          trace.MeasID = i++;
          trace.TraceID = (int)(double)tRow["TRACE"];
          // Each trace goes into the window numbered like its channel, and its name comes from
          // MeasID, e.g. MeasID 3 gives "Tr3".
          trace.WindowID = trace.ChannelID;
          trace.Visible = DIO.ON;
          trace.Name = $"Tr{trace.MeasID}";
          // Enum.Parse needs the cell text to match a member name exactly in case; anything else
          // throws and skips the row.
          trace.Param = (SParameterEnum)Enum.Parse(typeof(SParameterEnum), (string)tRow["MEAS"]);
          trace.Format = (SParameterFormatEnum)Enum.Parse(typeof(SParameterFormatEnum), (string)tRow["FORMAT"]);
          trace.Scale.PDiv = (double)tRow["PDIV"];
          trace.Scale.RPos = (double)tRow["RPOS"];
          trace.Scale.RLev = (double)tRow["RLEV"];
          // Goes to the first channel with that ID. If no channel matches, the trace is discarded.
          state.Channels.FirstOrDefault(x => x.ChannelID == trace.ChannelID)?.Traces.Add(trace);
        }
        catch (Exception) { continue; }
      }

      // 2.3 marker
      var rsTraces = state.Channels.SelectMany(x => x.Traces);
      var markers = tables.Tables["MarkerTable"];
      if (markers == null)
      {
        Logger.Error("[VNA] Failed to read state file, MarkerTable doesn't exist");
        return false;
      }
      foreach (DataRow mRow in markers.Rows)
      {
        try
        {
          VnaMarker marker = new VnaMarker();
          int ChannelID = (int)(double)mRow["CHANNEL"];
          int TraceID = (int)(double)mRow["TRACE"];
          marker.MarkerID = (int)(double)mRow["MARKER"];
          marker.Freq = (double)mRow["FREQMHZ"] * 1000 * 1000;
          rsTraces.FirstOrDefault(x => x.ChannelID == ChannelID && x.TraceID == TraceID)?.Markers.Add(marker);
        }
        catch (Exception) { continue; }
      }

      // 2.4 limit
      var limits = tables.Tables["LimitTable"];
      if (limits == null)
      {
        Logger.Error("[VNA] Failed to read state file, LimitTable doesn't exist");
        return false;
      }
      foreach (DataRow lRow in limits.Rows)
      {
        try
        {
          VnaLimit limit = new VnaLimit();
          int ChannelID = (int)(double)lRow["CHANNEL"];
          int TraceID = (int)(double)lRow["TRACE"];

          // Types other than OFF, Max and Min leave Mode at its default value and still add the
          // limit.
          if ("OFF".Equals((string)lRow["TYPE"], StringComparison.OrdinalIgnoreCase))
          {
            limit.Mode = VnaLimitMode.None;
          }
          else if ("Max".Equals((string)lRow["TYPE"], StringComparison.OrdinalIgnoreCase))
          {
            limit.Mode = VnaLimitMode.Upper;
          }
          else if ("Min".Equals((string)lRow["TYPE"], StringComparison.OrdinalIgnoreCase))
          {
            limit.Mode = VnaLimitMode.Lower;
          }

          limit.XStart = (double)lRow["BEGINSTIMULUSMHZ"] * 1000 * 1000;
          limit.XStop = (double)lRow["ENDSTIMULUSMHZ"] * 1000 * 1000;
          limit.YStart = (double)lRow["BEGINRESPONSEDB"];
          limit.YStop = (double)lRow["ENDRESPONSEDB"];
          rsTraces.FirstOrDefault(x => x.ChannelID == ChannelID && x.TraceID == TraceID)?.Limits.Add(limit);
        }
        catch (Exception) { continue; }
      }

      return true;
    }

    #endregion

    [XmlArray()]
    [XmlArrayItem("Channel")]
    public List<VnaChannel> Channels { get; set; } = new List<VnaChannel>();
  }
}
