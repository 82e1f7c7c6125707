/*
 * Defines a link that can connect, disconnect and clear its buffer, each either synchronously or
 * as a task, and that raises property-change notifications.
 */
using System.Threading.Tasks;
using System.ComponentModel;

namespace DraroVia.Comm
{
    public interface ICommunicator : INotifyPropertyChanged
    {
        bool IsConnected { get; }
        void Connect();
        Task ConnectAsync();
        void Disconnect();
        Task DisconnectAsync();
        void ClearBuffer();
        Task ClearBufferAsync();
    }
}
