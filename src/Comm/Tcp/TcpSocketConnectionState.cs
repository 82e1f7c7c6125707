/*
 * Connection lifecycle states; Closed is pinned to 5, so the values 3 and 4 have no member.
 */
namespace DraroVia.Comm.Tcp
{
    public enum TcpSocketConnectionState
    {
        None = 0,
        Connecting,
        Connected,
        Closed = 5,
    }
}
