/*
 * Trace scale settings. PDiv defaults to 5, RPos to 10 and RLev to 0; the sheet reader overwrites
 * all three.
 */
#region USING


using System.Xml;
using System.Xml.Serialization;

#endregion

namespace DraroVia.Device
{
    public class VnaScale
    {
        [XmlAttribute()]
        public double RLev { get; set; }
        [XmlAttribute()]
        public double PDiv { get; set; } = 5;
        [XmlAttribute()]
        public double RPos { get; set; } = 10;
    }
}
