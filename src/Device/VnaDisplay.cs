/*
 * Four DIO display switches that all default to DIO.ON.
 */
#region USING


using System.Xml.Serialization;

#endregion

namespace DraroVia.Device
{
  public class VnaDisplay
  {
    public DIO Visible { get; set; } = DIO.ON;
    public DIO Enable { get; set; } = DIO.ON;
    public DIO Update { get; set; } = DIO.ON;
    public DIO Touchable { get; set; } = DIO.ON;
  }
}
