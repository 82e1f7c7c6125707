/*
 * Describes a function of kind Function applied over a Start to Stop range.
 */
#region USING


using DraroVia.Comm;


#endregion

namespace DraroVia.Device
{
    public class VnaFunction
    {
        public VnaFunctionEnum Function { get; set; }
        public double Start { get; set; }
        public double Stop { get; set; }
    }
}
