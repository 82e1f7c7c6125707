/*
 * One timestamped entry about device traffic, holding source, direction, message text and a
 * description.
 */
using System;

namespace DraroVia.Device
{
    public class DeviceMessage
    {
        public DeviceMessage()
        {
            // Both constructors stamp the local time of day to the millisecond, with no date, such
            // as 14:03:07.251.
            this.Time = DateTime.Now.ToString("HH:mm:ss.fff");
        }

        public DeviceMessage(string source, string dir, string msg, string desc = "")
        {
            this.Time = DateTime.Now.ToString("HH:mm:ss.fff");
            this.Source = source;
            this.Direction = dir;
            this.Message = msg;
            this.Desc = desc;
        }

        public string Time { get; private set; }
        public string Source { get; set; }
        public string Direction { get; set; }
        public string Message { get; set; }
        public string Desc { get; set; }
    }
}
