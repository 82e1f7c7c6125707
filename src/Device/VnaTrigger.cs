/*
 * Pairs a trigger source with its scope.
 */
#region USING


using DraroVia.Comm;


#endregion

namespace DraroVia.Device
{
    public class VnaTrigger
    {
        public VnaTriggerSourceEnum Source { get; set; }
        public VnaTriggerScopeEnum Scope { get; set; }
    }
}
