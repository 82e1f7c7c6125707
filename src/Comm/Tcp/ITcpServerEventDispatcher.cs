/*
 * Asynchronous callbacks a TCP server invokes per client session: on start, on each received byte
 * range, and on close.
 */
using System.Threading.Tasks;

namespace DraroVia.Comm.Tcp
{
    public interface ITcpServerEventDispatcher
    {
        Task OnSessionStarted(TcpClientSession session);
        Task OnSessionDataReceived(TcpClientSession session, byte[] data, int offset, int count);
        Task OnSessionClosed(TcpClientSession session);
    }
}
