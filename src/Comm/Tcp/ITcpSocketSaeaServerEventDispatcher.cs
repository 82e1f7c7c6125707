/*
 * Internal asynchronous callbacks for a TcpSocketSaeaSession: on start, on each received slice
 * given as array, offset and count, and on close.
 */
using System.Threading.Tasks;

namespace DraroVia.Comm.Tcp
{
    interface ITcpSocketSaeaServerEventDispatcher
    {
        Task OnSessionStarted(TcpSocketSaeaSession session);
        Task OnSessionDataReceived(TcpSocketSaeaSession session, byte[] data, int offset, int count);
        Task OnSessionClosed(TcpSocketSaeaSession session);
    }
}
