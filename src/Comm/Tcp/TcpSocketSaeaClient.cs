/*
 * Connects a TCP socket, optionally bound to a local endpoint, and wraps it in a
 * TcpSocketSaeaConnection built from the configuration's sizes, timeouts and frame builder. The
 * dispatcher is told of the connection, then a background loop forwards each received payload to
 * OnServerDataReceived. When that loop ends it calls Close, which raises OnServerDisconnected at
 * most once. Send and SendAsync go through the same connection and throw before Connect has
 * succeeded.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DraroVia.Comm.Tcp
{
    /// <summary>
    /// Socket settings of a TcpSocketSaeaClient; sizes and timeouts of zero keep the system's.
    /// </summary>
    public class TcpSocketSaeaClientConfiguration
    {
        /// <summary>
        /// This also sizes the receive loop's own buffer, where 0 means 8192 bytes.
        /// </summary>
        public int ReceiveBufferSize { get; set; }
        public int SendBufferSize { get; set; }
        /// <summary>
        /// Applied to the socket in whole milliseconds, and only when above zero.
        /// </summary>
        public TimeSpan ReceiveTimeout { get; set; }
        public TimeSpan SendTimeout { get; set; }
        /// <summary>
        /// Without a frame builder, every read's bytes go to the dispatcher as they arrive; with
        /// one, only whole decoded frames do.
        /// </summary>
        public IFrameBuilder FrameBuilder { get; set; }
    }

    /// <summary>
    /// A TCP client that reports connection, data and disconnection to its dispatcher.
    /// </summary>
    public class TcpSocketSaeaClient
    {
        private readonly IPEndPoint _RemoteEndPoint;
        private readonly IPEndPoint _LocalEndPoint;
        private readonly ITcpSocketSaeaClientEventDispatcher _Dispatcher;
        private readonly TcpSocketSaeaClientConfiguration _Configuration;
        /// <summary>
        /// Null until Connect succeeds, so Send and SendAsync throw TcpSocketException before then.
        /// </summary>
        private TcpSocketSaeaConnection _Connection;

        /// <summary>
        /// A null local endpoint lets the system choose one.
        /// </summary>
        internal TcpSocketSaeaClient(IPEndPoint remoteEndPoint, IPEndPoint localEndPoint,
            ITcpSocketSaeaClientEventDispatcher dispatcher, TcpSocketSaeaClientConfiguration configuration)
        {
            this._RemoteEndPoint = remoteEndPoint ?? throw new ArgumentNullException(nameof(remoteEndPoint));
            this._LocalEndPoint = localEndPoint;
            this._Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            // A null configuration means all defaults: system sizes and timeouts, and no frame
            // builder.
            this._Configuration = configuration ?? new TcpSocketSaeaClientConfiguration();
        }

        /// <summary>
        /// Connects, raises OnServerConnected, then receives in the background until the link
        /// closes. A failed connect throws.
        /// </summary>
        public async Task Connect()
        {
            // The address family follows the remote endpoint, so an IPv6 endpoint gets an IPv6
            // socket.
            var socket = new Socket(this._RemoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Binding has to happen before the connect.
                if (this._LocalEndPoint != null)
                    socket.Bind(this._LocalEndPoint);
                // Wraps the Begin/End connect pair in a Task.
                await Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, (EndPoint)this._RemoteEndPoint, null).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The socket is closed before rethrowing, so a failed connect leaves no open
                // handle and _Connection stays null.
                socket.Close();
                throw;
            }

            var config = this._Configuration;
            this._Connection = new TcpSocketSaeaConnection(socket, config.FrameBuilder,
                config.ReceiveBufferSize, config.SendBufferSize, config.ReceiveTimeout, config.SendTimeout);
            // Awaited before the receive loop starts, so no data event can come before the
            // connected event.
            await this._Dispatcher.OnServerConnected(this).ConfigureAwait(false);
            // Connect returns without waiting for the receive loop.
            Task.Run(() => this._Receive()).Forget();
        }

        public void Send(byte[] data, int offset, int count)
        {
            this._GetConnection().Send(data, offset, count);
        }

        public Task SendAsync(byte[] data, int offset, int count)
        {
            return this._GetConnection().SendAsync(data, offset, count);
        }

        /// <summary>
        /// Closes the link; OnServerDisconnected is raised once, by whichever close comes first.
        /// </summary>
        public async Task Close()
        {
            var connection = this._Connection;
            // Connection.Close returns true only for its first call, so the receive loop's close
            // and a caller's close raise OnServerDisconnected once between them; before Connect
            // nothing happens.
            if (connection != null && connection.Close())
                await this._Dispatcher.OnServerDisconnected(this).ConfigureAwait(false);
        }

        private async Task _Receive()
        {
            var buffer = new byte[this._Configuration.ReceiveBufferSize > 0 ? this._Configuration.ReceiveBufferSize : 8192];
            // Each payload's handler is awaited before the next read, so data events arrive one at
            // a time and in order.
            await this._Connection.Receive(new ArraySegment<byte>(buffer),
                (data, offset, count) => this._Dispatcher.OnServerDataReceived(this, data, offset, count)).ConfigureAwait(false);
            // The loop ends on a peer close, a socket error or Close; this call closes and reports
            // the disconnect unless that has already happened.
            await this.Close().ConfigureAwait(false);
        }

        private TcpSocketSaeaConnection _GetConnection()
        {
            return this._Connection ?? throw new TcpSocketException("Not connected");
        }
    }
}
