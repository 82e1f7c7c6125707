/*
 * A switch device that takes all its behaviour unchanged from SwitchBase.
 */
namespace DraroVia.Device
{
    public class Spxt : SwitchBase
    {
        public Spxt(string name) :base(name)
        {
        }
    }
}
