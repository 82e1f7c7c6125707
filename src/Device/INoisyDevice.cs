/*
 * Lets a device publish new messages through a NoisyDeviceNewMessageEventHandler event.
 */
namespace DraroVia.Device
{
    public interface INoisyDevice
    {
        event NoisyDeviceNewMessageEventHandler NewMessageEvent;
    }
}
