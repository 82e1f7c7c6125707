/*
 * Settings for one measurement channel, written as XML attributes, with its traces and sweep
 * segments as child lists. Start and Stop hold Hz when filled by VnaState's sheet reader.
 */
#region USING

using System.Collections.Generic;

using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

#endregion

namespace DraroVia.Device
{
  public class VnaChannel
  {
    [XmlAttribute()]
    public int ChannelID { get; set; }
    [XmlAttribute()]
    public string Description { get; set; }
    [XmlAttribute()]
    public double Start { get; set; }
    [XmlAttribute()]
    public double Stop { get; set; }
    [XmlAttribute()]
    public long Points { get; set; }
    [XmlAttribute()]
    public double Power { get; set; }
    [XmlAttribute()]
    public double IFBW { get; set; }
    [XmlAttribute()]
    public DIO AverageEnable { get; set; }
    /// <summary>
    /// Defaults to 1, not 0, when a channel is created without a count.
    /// </summary>
    [XmlAttribute()]
    public int AverageCount { get; set; } = 1;
    [XmlAttribute()]
    public VnaSweepType SweepType { get; set; }
    /// <summary>
    /// Get-only and pre-created, so XmlSerializer fills the existing list, and code can add to it
    /// without a null check.
    /// </summary>
    [XmlArray()]
    [XmlArrayItem("Trace")]
    public List<VnaTrace> Traces { get; } = new List<VnaTrace>();
    [XmlArray()]
    [XmlArrayItem("Segment")]
    public List<VnaSegment> Segments { get; } = new List<VnaSegment>();
  }
}
