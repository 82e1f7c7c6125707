/*
 * Adapts an event-driven socket client to the TcpClientBase contract. ConnectAsync builds a
 * TcpSocketSaeaClient from the base class's endpoint, buffer and timeout settings and from
 * FrameBuilder, and registers this object as that client's dispatcher. ConnectAsync does not set
 * the connection state itself; it changes only when the socket client calls back through the
 * explicit interface methods. Those methods also pass connect, disconnect and received-data events
 * on to the optional Dispatcher. Blocking Connect and Disconnect wait on their async counterparts,
 * and writes go straight to the socket client once connected.
 */
using System;
using System.Threading.Tasks;

namespace DraroVia.Comm.Tcp
{
    /// <summary>
    /// Provides TCP/IP client communication with non-blocking events.
    /// </summary>
    public class TcpClientAsync : TcpClientBase, ITcpSocketSaeaClientEventDispatcher
    {
        /// <summary>
        /// Creates a new instanec.
        /// </summary>
        public TcpClientAsync()
            : base()
        {
        }

        /// <summary>
        /// Replaced on each ConnectAsync and set to null by DisconnectAsync; the write methods
        /// reach it only after the IsConnected check.
        /// </summary>
        private TcpSocketSaeaClient _Client;

        /// <summary>
        /// Read only when ConnectAsync builds its configuration, so a change takes effect at the
        /// next connect.
        /// </summary>
        public IFrameBuilder FrameBuilder { get; set; }

        public ITcpClientAsyncEventDispatcher Dispatcher { get; set; }

        public override async Task ConnectAsync()
        {
            // Closes any earlier connection first, so reconnecting does not leave the previous
            // socket client open.
            await this.DisconnectAsync();

            this.RemoteEndpoint = new System.Net.IPEndPoint(this.RemoteAddress, this.RemotePort);
            // Null when UseLocalPort is false, and passed on as such to the socket client.
            this.LocalEndpoint = this.UseLocalPort ? new System.Net.IPEndPoint(this.LocalAddress, this.LocalPort) : null;
            var tcpSocketSaeaClientConfiguration = new TcpSocketSaeaClientConfiguration
            {
                ReceiveBufferSize = SocketReceiveBufferSize,
                ReceiveTimeout = SocketReceiveTimeout,
                SendBufferSize = SocketSendBufferSize,
                SendTimeout = SocketSendTimeout,
                FrameBuilder = FrameBuilder,
            };
            this._Client = new TcpSocketSaeaClient(
                this.RemoteEndpoint,
                this.LocalEndpoint,
                this,
                tcpSocketSaeaClientConfiguration);

            // IsConnected is not set here; it becomes true only when the socket client calls
            // OnServerConnected.
            await this._Client.Connect();
        }

        public override void Connect()
        {
#pragma warning disable 4014
            // Blocks the caller until ConnectAsync finishes; Task.Wait wraps any failure in an
            // AggregateException.
            this.ConnectAsync().Wait();
#pragma warning restore 4014
        }

        public override async Task DisconnectAsync()
        {
            // When not connected, _Client is left untouched and nothing is closed.
            if (this.IsConnected == false)
                return;

            await this._Client.Close();
            this._Client = null;
        }
        public override void Disconnect()
        {
#pragma warning disable 4014
            this.DisconnectAsync().Wait();
#pragma warning restore 4014
        }

        public override void ClearBuffer()
        {
            // Nothing to do.
        }

        public void Write(byte[] data) => this.Write(data, 0, data.Length);

        public void Write(byte[] data, int offset, int count)
        {
            if (this.IsConnected == false)
                throw new Exception("Not Connected");

            this._Client.Send(data, offset, count);
        }

        public void Write(ByteBuffer buf) => this.Write(buf.Data, 0, buf.Cursor);

        public async Task WriteAsync(byte[] data) => await this.WriteAsync(data, 0, data.Length);

        public async Task WriteAsync(byte[] data, int offset, int count)
        {
            if (this.IsConnected == false)
                throw new Exception("Not Connected");

            await this._Client.SendAsync(data, offset, count);
        }

        public async Task WriteAsync(ByteBuffer buf) => await this.WriteAsync(buf.Data, 0, buf.Cursor);

        #region ITcpSocketSaeaClientEventDispatcher Methods

        async Task ITcpSocketSaeaClientEventDispatcher.OnServerConnected(TcpSocketSaeaClient client)
        {
            // This callback and OnServerDisconnected are the only places in this class that change
            // IsConnected.
            this.IsConnected = true;
            if (this.Dispatcher != null)
                await this.Dispatcher.OnServerConnected(this);
        }

        async Task ITcpSocketSaeaClientEventDispatcher.OnServerDisconnected(TcpSocketSaeaClient client)
        {
            this.IsConnected = false;
            if (this.Dispatcher != null)
                await this.Dispatcher.OnServerDisconnected(this);
        }

        /// <summary>
        /// The same array, offset and count are handed on unchanged, with no buffering or copying
        /// in this class.
        /// </summary>
        async Task ITcpSocketSaeaClientEventDispatcher.OnServerDataReceived(TcpSocketSaeaClient client, byte[] data, int offset, int count)
        {
            if (this.Dispatcher != null)
                await this.Dispatcher.OnServerDataReceived(this, data, offset, count);
        }

        #endregion ITcpSocketSaeaClientEventDispatcher Methods
    }
}
