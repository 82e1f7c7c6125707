#region USING

using System.Collections.Generic;

using System.Xml;
using System.Xml.Serialization;

#endregion

namespace DraroVia.Device
{
  /// <summary>
  /// One displayed measurement. Only Param, Format, Scale, Limits and Markers are serialized; the
  /// IDs, Name, Visible and VnaIdentifier are runtime-only.
  /// </summary>
  public class VnaTrace
  {
    [XmlIgnore()]
    public int ChannelID { get; set; }

    [XmlIgnore()]
    public int MeasID { get; set; }

    [XmlIgnore()]
    public int WindowID { get; set; }

    [XmlIgnore()]
    public int TraceID { get; set; }

    [XmlIgnore()]
    public string Name { get; set; }

    [XmlIgnore()]
    public DIO Visible { get; set; } = DIO.ON;

    [XmlAttribute()]
    public SParameterEnum Param { get; set; }

    [XmlAttribute()]
    public SParameterFormatEnum Format { get; set; }
    
    [XmlElement("Scale")]
    public VnaScale Scale { get; set; } = new VnaScale();

    [XmlArray()]
    [XmlArrayItem("Limit")]
    public List<VnaLimit> Limits { get; } = new List<VnaLimit>();

    [XmlArray()]
    [XmlArrayItem("Marker")]
    public List<VnaMarker> Markers { get; } = new List<VnaMarker>();

    [XmlIgnore()]
    public string VnaIdentifier { get; set; }

    /// <summary>
    /// Compares the four IDs, Name, Visible, Param and Format. Scale, Limits, Markers and
    /// VnaIdentifier don't take part.
    /// </summary>
    static bool IsSame(VnaTrace trace1, VnaTrace trace2)
    {
      if (trace1.ChannelID != trace2.ChannelID
        || trace1.MeasID != trace2.MeasID
        || trace1.WindowID != trace2.WindowID
        || trace1.TraceID != trace2.TraceID) { return false; }

      if (trace1.Name != trace2.Name) { return false; }
      if (trace1.Visible != trace2.Visible) { return false; }
      if (trace1.Param != trace2.Param) { return false; }
      if (trace1.Format != trace2.Format) { return false; }

      if (trace1.Format != trace2.Format) { return false; }

      return true;
    }
  }
}
