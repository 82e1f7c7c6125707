/*
 * Holds a device's vendor, model, serial and version as bindable strings and gives the object
 * value equality over those four fields.
 */
namespace DraroVia.Device
{
    public class DeviceInfo : NotifyPropertyChangedObject
    {

        [BralarexProperty]
        public string Vender 
        {
            get => this.GetPropertyValue<string>(nameof(Vender));
            set => SetPropertyValue(value, nameof(Vender));
        }

        [BralarexProperty]
        public string Model
        {
            get => this.GetPropertyValue<string>(nameof(Model));
            set => SetPropertyValue(value, nameof(Model));
        }

        [BralarexProperty]
        public string SN
        {
            get => this.GetPropertyValue<string>(nameof(SN));
            set => SetPropertyValue(value, nameof(SN));
        }

        [BralarexProperty]
        public string Version
        {
            get => this.GetPropertyValue<string>(nameof(Version));
            set => SetPropertyValue(value, nameof(Version));
        }

        public static bool operator==(DeviceInfo info1, DeviceInfo info2)
        {
            // The object casts keep these null checks from calling this operator again. Two nulls
            // are equal; a null and an instance are not.
            if (((object)info1) == null)
            {
                return ((object)info2) == null;
            }
            else
            {
                return info1.Equals(info2);
            }
        }

        public static bool operator !=(DeviceInfo info1, DeviceInfo info2)
        {
            return !(info1 == info2);
        }

        /// <summary>
        /// Compares the four strings ordinally and case-sensitively; a null obj or another type is
        /// not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if ((object)this == obj)
                return true;
            if (!(obj is DeviceInfo info))
                return false;

            if (this.Vender != info.Vender)
                return false;

            if (this.Model != info.Model)
                return false;

            if (this.SN != info.SN)
                return false;

            if (this.Version != info.Version)
                return false;

            return true;

        }

        public override int GetHashCode()
        {
            // Joins the fields with commas, treating null as empty: "A", "B", null, "1" gives
            // "A,B,,1". Equal objects give equal strings, and the hash changes whenever a property
            // is set.
            return (Vender + "," + Model + "," + SN + "," + Version).GetHashCode();
        }
    }
}
