/*
 * One limit segment running from (XStart, YStart) to (XStop, YStop), with Mode choosing how it
 * applies. The sheet reader stores X in Hz and Y as read.
 */
#region USING


using System.Xml;
using System.Xml.Serialization;

#endregion

namespace DraroVia.Device
{
  public class VnaLimit
  {
    [XmlAttribute()]
    public VnaLimitMode Mode { get; set; }
    [XmlAttribute()]
    public double XStart { get; set; }
    [XmlAttribute()]
    public double XStop { get; set; }
    [XmlAttribute()]
    public double YStart { get; set; }
    [XmlAttribute()]
    public double YStop { get; set; }
  }
}
