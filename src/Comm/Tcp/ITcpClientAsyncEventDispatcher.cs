/*
 * Asynchronous callbacks a TCP client raises when it connects, when it receives a byte range, and
 * when it disconnects.
 */
using System.Threading.Tasks;

namespace DraroVia.Comm.Tcp
{
    public interface ITcpClientAsyncEventDispatcher
    {
        Task OnServerConnected(object session);
        Task OnServerDataReceived(object session, byte[] data, int offset, int count);
        Task OnServerDisconnected(object session);
    }
}
