/*
 * Describes a device with a model name, a connection state, an Init that reports success, and a
 * Term.
 */
namespace DraroVia.Device
{
    public interface IDevice
    {
        string Model { get; }
        bool IsConnected { get; }
        bool Init();
        void Term();
    }
}
