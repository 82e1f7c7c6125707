// STAND-IN: replaces the RF switch that SwitchBase drives over TCP, which can't be had here. It
// listens on 127.0.0.1 through the library's own TcpServer and acknowledges every command by sending
// the same bytes back. Not a defect; see the README.
using System;
using System.Net;
using System.Threading.Tasks;
using DraroVia.Comm.Tcp;

namespace Stubs
{
    public class RfSwitchStub : ITcpServerEventDispatcher, IDisposable
    {
        private readonly TcpServer _Server;

        /// <summary>
        /// Starts listening on 127.0.0.1:port.
        /// </summary>
        public RfSwitchStub(int port)
        {
            this._Server = new TcpServer("RfSwitchStub")
            {
                ListenAddress = IPAddress.Loopback,
                ListenPort = port,
                ServerBufferSegmentChunkCount = 8,
                ServerBufferSegmentChunkSize = 1024,
                Dispatcher = this,
            };
            this._Server.Listen();
        }

        public bool IsListening => this._Server.IsListening;

        /// <summary>
        /// The bytes of the last command received, null before the first.
        /// </summary>
        public byte[] LastCommand { get; private set; }

        public Task OnSessionStarted(TcpClientSession session) => Task.CompletedTask;

        public Task OnSessionClosed(TcpClientSession session) => Task.CompletedTask;

        public async Task OnSessionDataReceived(TcpClientSession session, byte[] data, int offset, int count)
        {
            var command = new byte[count];
            Array.Copy(data, offset, command, 0, count);
            this.LastCommand = command;
            await session.SendAsync(command);
        }

        public void Dispose()
        {
            this._Server.Shutdown();
        }
    }
}
