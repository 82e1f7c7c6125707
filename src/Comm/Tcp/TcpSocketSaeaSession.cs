using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DraroVia.Comm.Tcp
{
    /// <summary>
    /// One client accepted by a TcpSocketSaeaServer.
    /// </summary>
    public class TcpSocketSaeaSession
    {
        private readonly TcpSocketSaeaConnection _Connection;
        private readonly TcpSocketSaeaServerConfiguration _Configuration;
        private readonly ITcpSocketSaeaServerEventDispatcher _Dispatcher;
        private readonly TcpSocketSaeaServer _Server;

        internal TcpSocketSaeaSession(Socket socket, TcpSocketSaeaServerConfiguration configuration, ITcpSocketSaeaServerEventDispatcher dispatcher, TcpSocketSaeaServer server)
        {
            this._Configuration = configuration;
            this._Dispatcher = dispatcher;
            this._Server = server;
            this._Connection = new TcpSocketSaeaConnection(socket, configuration.FrameBuilder,
                configuration.ReceiveBufferSize, configuration.SendBufferSize, configuration.ReceiveTimeout, configuration.SendTimeout);
            this.SessionKey = Guid.NewGuid().ToString("N");
            this.StartTime = DateTime.Now;
            this.RemoteEndPoint = this._Connection.RemoteEndPoint;
            this.LocalEndPoint = this._Connection.LocalEndPoint;
        }

        public string SessionKey { get; private set; }

        public DateTime StartTime { get; private set; }

        public IPEndPoint RemoteEndPoint { get; private set; }

        public IPEndPoint LocalEndPoint { get; private set; }

        public Task SendAsync(byte[] data)
        {
            return this.SendAsync(data, 0, data.Length);
        }

        /// <summary>
        /// Sends through the server's frame builder when it has one.
        /// </summary>
        public Task SendAsync(byte[] data, int offset, int count)
        {
            return this._Connection.SendAsync(data, offset, count);
        }

        /// <summary>
        /// Closes the link; OnSessionClosed is raised once, by whichever close comes first.
        /// </summary>
        public async Task Close()
        {
            if (this._Connection.Close())
            {
                this._Server.RemoveSession(this);
                await this._Dispatcher.OnSessionClosed(this).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Raises OnSessionStarted, then receives until the link closes, with a receive buffer
        /// borrowed from the server's buffer manager and returned at the end.
        /// </summary>
        internal async Task Run()
        {
            var buffer = this._Configuration.BufferManager.BorrowBuffer();
            try
            {
                await this._Dispatcher.OnSessionStarted(this).ConfigureAwait(false);
                await this._Connection.Receive(buffer,
                    (data, offset, count) => this._Dispatcher.OnSessionDataReceived(this, data, offset, count)).ConfigureAwait(false);
            }
            finally
            {
                await this.Close().ConfigureAwait(false);
                this._Configuration.BufferManager.ReturnBuffer(buffer);
            }
        }
    }
}
