/*
 * A marker placed at Freq. Enable defaults to false, and the sheet reader in VnaState never sets
 * it.
 */
#region USING


using System.Xml;
using System.Xml.Serialization;

#endregion

namespace DraroVia.Device
{
  public class VnaMarker
  {
    [XmlAttribute()]
    public int MarkerID { get; set; }
    [XmlAttribute()]
    public bool Enable { get; set; }
    [XmlAttribute()]
    public double Freq { get; set; }
  }
}
