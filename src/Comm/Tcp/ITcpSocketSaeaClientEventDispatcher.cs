/*
 * Internal asynchronous callbacks for a TcpSocketSaeaClient: on connect, on each received slice
 * given as array, offset and count, and on disconnect.
 */
using System.Threading.Tasks;

namespace DraroVia.Comm.Tcp
{
    interface ITcpSocketSaeaClientEventDispatcher
    {
        Task OnServerConnected(TcpSocketSaeaClient client);
        Task OnServerDataReceived(TcpSocketSaeaClient client, byte[] data, int offset, int count);
        Task OnServerDisconnected(TcpSocketSaeaClient client);
    }
}
