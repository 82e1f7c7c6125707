/*
 * One sweep segment with its own range, point count, power, IFBW and timing. The Enable flags
 * default so that IFBW and power settings are on, while per-port IFBW, sweep delay and dwell time
 * are off.
 */
#region USING


using System.Xml.Serialization;

#endregion

namespace DraroVia.Device
{
  public class VnaSegment
  {
    public double Start { get; set; }
    public double Stop { get; set; }
    public long Points { get; set; }
    public double Power { get; set; }
    public double IFBW { get; set; }
    public double SweepDelayTime { get; set; }
    public double SweepDwellTime { get; set; }

    public double IFBW1 { get; set; }
    public double IFBW2 { get; set; }
    public bool EnableIFBWSetting { get; set; } = true;
    public bool EnableIFBWSettingByPort { get; set; } = false;
    public bool EnablePowerSetting { get; set; } = true;
    public bool EnableSweepDelayTime { get; set; } = false;
    public bool EnableSweepDwellTime { get; set; } = false;
  }
}
