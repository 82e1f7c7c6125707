using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DraroVia.Comm.Tcp
{
    /// <summary>
    /// Provides TCP/IP client communication with synchronous events.
    /// </summary>
    public class TcpClient : TcpClientBase
    {
        #region Fields

        /// <summary>
        /// Both are null while disconnected. They are set together on connect and cleared together
        /// in Disconnect.
        /// </summary>
        System.Net.Sockets.TcpClient _Client;
        NetworkStream _Stream;

        #endregion Fields

        /// <summary>
        /// Gets the number of bytes readily available for reading.
        /// </summary>
        public int Available
        {
            get
            {
                // Avoids touching _Client, which is null while disconnected.
                if (this.IsConnected)
                    return this._Client.Available;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Gets value that indicates data is available for reading.
        /// </summary>
        public bool IsDataAvailable
        {
            // The short-circuit keeps _Stream, which is null while disconnected, from being read.
            get { return this.IsConnected && this._Stream.DataAvailable; }
        }

        /// <summary>
        /// Connects to server.
        /// </summary>
        public override void Connect()
        {
            // Any existing connection is closed first, so calling Connect again reconnects.
            Disconnect();

            // With UseLocalPort, the socket is bound to LocalAddress:LocalPort before connecting.
            // Otherwise the system picks the local endpoint.
            if (this.UseLocalPort)
            {
                this.LocalEndpoint = new IPEndPoint(this.LocalAddress, this.LocalPort);
                this._Client = new System.Net.Sockets.TcpClient(this.LocalEndpoint);
            }
            else
                this._Client = new System.Net.Sockets.TcpClient();

            // Options are applied before connecting, and timeouts are truncated to whole
            // milliseconds. A zero TimeSpan gives 0, which a Socket treats as no timeout.
            this._Client.SendTimeout = (int)this.SocketSendTimeout.TotalMilliseconds;
            this._Client.SendBufferSize = this.SocketSendBufferSize;
            this._Client.ReceiveTimeout = (int)this.SocketReceiveTimeout.TotalMilliseconds;
            this._Client.ReceiveBufferSize = this.SocketReceiveBufferSize;

            this.RemoteEndpoint = new IPEndPoint(this.RemoteAddress, this.RemotePort);
            try
            {
                this._Client.Connect(this.RemoteEndpoint);
            }
            catch (Exception)
            {
                this._Client.Close();
                this._Client = null;
                throw;
            }

            // The client is closed and released before throwing, so a failed attempt leaves the
            // instance disconnected.
            if (this._Client.Connected == false)
            {
                this._Client.Close();
                this._Client = null;
                throw new TcpSocketException("Failed to connect");
            }

            // IsConnected becomes true only after the stream exists. Members that check it then
            // never see a null stream.
            this._Stream = this._Client.GetStream();
            this.IsConnected = true;
        }

        /// <summary>
        /// Connects to server asynchronously.
        /// </summary>
        public override async Task ConnectAsync()
        {
            // Follows the same sequence as Connect, with an awaited disconnect and connect.
            await this.DisconnectAsync();

            if (this.UseLocalPort)
            {
                this.LocalEndpoint = new IPEndPoint(this.LocalAddress, this.LocalPort);
                this._Client = new System.Net.Sockets.TcpClient(this.LocalEndpoint);
            }
            else
                this._Client = new System.Net.Sockets.TcpClient();

            this._Client.SendTimeout = (int)this.SocketSendTimeout.TotalMilliseconds;
            this._Client.SendBufferSize = this.SocketSendBufferSize;
            this._Client.ReceiveTimeout = (int)this.SocketReceiveTimeout.TotalMilliseconds;
            this._Client.ReceiveBufferSize = this.SocketReceiveBufferSize;

            this.RemoteEndpoint = new IPEndPoint(this.RemoteAddress, this.RemotePort);

            try
            {
                await this._Client.ConnectAsync(this.RemoteEndpoint.Address, this.RemoteEndpoint.Port);
            }
            catch (Exception)
            {
                this._Client.Close();
                this._Client = null;
                throw;
            }
            if (this._Client.Connected == false)
            {
                this._Client.Close();
                this._Client = null;
                throw new TcpSocketException("Failed to connect");
            }
            this._Stream = this._Client.GetStream();
            this.IsConnected = true;
        }

        /// <summary>
        /// Disconnects from server.
        /// </summary>
        public override void Disconnect()
        {
            if (this.IsConnected == false)
                return;
            try
            {
                // Close errors are ignored. The finally block clears the state regardless, so a
                // reconnect is always possible.
                this._Client.Close();
            }
            catch (Exception)
            {
            }
            finally
            {
                this._Client = null;
                this._Stream = null;
                this.IsConnected = false;
            }
        }

        /// <summary>
        /// Disconnects from server asynchronously.
        /// </summary>
        public override Task DisconnectAsync()
        {
            // Runs the synchronous Disconnect on a thread-pool thread.
            return Task.Run(() => Disconnect());
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", RemoteAddress, RemotePort);
        }

        /// <summary>
        /// Clears incoming data buffer.
        /// </summary>
        public override void ClearBuffer()
        {
            // Runs only when data is already waiting, so it does not block. Only one read of at
            // most SocketReceiveBufferSize bytes is made, so anything beyond that, or arriving
            // later, remains. Errors are ignored.
            if (this._Stream != null && this._Stream.CanRead && this._Stream.DataAvailable)
            {
                try
                {
                    var buffer = new byte[this.SocketReceiveBufferSize];
                    this._Stream.Read(buffer, 0, this.SocketReceiveBufferSize);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Clears incoming data buffer asynchronously.
        /// </summary>
        public override async Task ClearBufferAsync()
        {
            // Same as ClearBuffer, with a single awaited read.
            if (this._Stream != null && this._Stream.CanRead && this._Stream.DataAvailable)
            {
                try
                {
                    var buffer = new byte[this.SocketReceiveBufferSize];
                    await this._Stream.ReadAsync(buffer, 0, this.SocketReceiveBufferSize);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Writes data.
        /// </summary>
        /// <param name="buffer"></param>
        public void Write(byte[] buffer)
        {
            this.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes data asynchronously.
        /// </summary>
        /// <param name="buffer"></param>
        public Task WriteAsync(byte[] buffer)
        {
            return this.WriteAsync(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes data.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        public void Write(byte[] buffer, int offset, int count)
        {
            // A blocking write, bounded by SendTimeout as set on connect.
            if (this.IsConnected == false)
                throw new TcpSocketException("Not connected");

            this._Stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Writes data asynchronously.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        public Task WriteAsync(byte[] buffer, int offset, int count)
        {
            // The not-connected check throws before a task exists, so the caller gets the
            // exception directly rather than as a faulted task.
            if (this.IsConnected == false)
                throw new TcpSocketException("Not connected");

            return this._Stream.WriteAsync(buffer, offset, count);
        }

        /// <summary>
        /// Writes data in buffer.
        /// </summary>
        /// <param name="buf"></param>
        public void Write(ByteBuffer buf) => this.Write(buf.Data, 0, buf.Cursor);

        /// <summary>
        /// Writes data in buffer asynchronously.
        /// </summary>
        /// <param name="buf"></param>
        public Task WriteAsync(ByteBuffer buf) => this.WriteAsync(buf.Data, 0, buf.Cursor);

        /// <summary>
        /// Reads data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int Read(byte[] data)
        {
            return this.Read(data, 0, data.Length);
        }

        /// <summary>
        /// Reads data asynchronously.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Task<int> ReadAsync(byte[] data)
        {
            return this.ReadAsync(data, 0, data.Length);
        }

        /// <summary>
        /// Reads data.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public int Read(byte[] data, TimeSpan timeout)
        {
            return this.Read(data, 0, data.Length, timeout);
        }

        /// <summary>
        /// Reads data asynchronously.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public Task<int> ReadAsync(byte[] data, TimeSpan timeout)
        {
            return this.ReadAsync(data, 0, data.Length, timeout);
        }

        /// <summary>
        /// Reads data.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public int Read(byte[] data, int offset, int count)
        {
            // _Stream is used without a connection check, so this must be called while connected.
            // The first Read returns as soon as any bytes arrive, so the loop keeps reading until
            // count is reached or the deadline passes. Fewer than count bytes may be returned.
            var read = this._Stream.Read(data, offset, count);
            if (read < count)
            {
                // The deadline is always SocketReceiveTimeout measured from now, even when called
                // from the timeout overload. That overload changes only the per-receive socket
                // timeout.
                var exitTime = DateTime.Now + this.SocketReceiveTimeout;
                while (read < count && DateTime.Now < exitTime)
                {
                    try
                    {
                        // Exceptions inside the loop are swallowed and the read is retried until
                        // the deadline.
                        read += this._Stream.Read(data, read + offset, count - read);
                    }
                    catch (Exception) { }
                }
            }
            return read;
        }

        /// <summary>
        /// Reads data asynchronously.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public Task<int> ReadAsync(byte[] data, int offset, int count)
        {
            // A single read that may return fewer bytes than count. A result of 0 from
            // NetworkStream means the remote side closed.
            return this._Stream.ReadAsync(data, offset, count);
        }

        /// <summary>
        /// Reads data.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public int Read(byte[] data, int offset, int count, TimeSpan timeout)
        {
            try
            {
                // Temporarily overrides the socket receive timeout. The finally block restores
                // SocketReceiveTimeout even when the read throws.
                this._Client.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
                var read = this.Read(data, offset, count);
                this._Client.Client.ReceiveTimeout = (int)this.SocketReceiveTimeout.TotalMilliseconds;

                return read;
            }
            finally
            {
                this._Client.Client.ReceiveTimeout = (int)this.SocketReceiveTimeout.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Reads data asynchronously.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public async Task<int> ReadAsync(byte[] data, int offset, int count, TimeSpan timeout)
        {
            // Set before awaiting and restored in finally once the read completes or fails. An
            // asynchronous stream read ignores the receive timeout, so the read blocks on a pool
            // thread instead and fails, as Read does, when nothing arrives in time.
            this._Client.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;
            try
            {
                return await Task.Run(() => this._Stream.Read(data, offset, count));
            }
            finally
            {
                this._Client.Client.ReceiveTimeout = (int)this.SocketReceiveTimeout.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Reads data.
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public int Read(ByteBuffer buf, int count)
        {
            // Reads at Cursor and advances it by the bytes actually read. Data must have room for
            // count bytes after Cursor.
            int r = Read(buf.Data, buf.Cursor, count);
            buf.Cursor += r;
            return r;
        }

        /// <summary>
        /// Reads data asynchronously.
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public async Task<int> ReadAsync(ByteBuffer buf, int count)
        {
            int r = await ReadAsync(buf.Data, buf.Cursor, count);
            buf.Cursor += r;
            return r;
        }

        /// <summary>
        /// Reads data.
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="count"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public int Read(ByteBuffer buf, int count, TimeSpan timeout)
        {
            this._Client.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;

            try
            {
                return this.Read(buf, count);
            }
            finally
            {
                // The restore has its own try, so a failure there does not replace an exception
                // coming from the read.
                try
                {
                    this._Client.Client.ReceiveTimeout = (int)this.SocketReceiveTimeout.TotalMilliseconds;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Reads data asynchronously.
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="count"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public async Task<int> ReadAsync(ByteBuffer buf, int count, TimeSpan timeout)
        {
            this._Client.Client.ReceiveTimeout = (int)timeout.TotalMilliseconds;

            try
            {
                return await this.ReadAsync(buf, count);
            }
            finally
            {
                // Kept in its own try for the same reason as the synchronous overload.
                try
                {
                    this._Client.Client.ReceiveTimeout = (int)this.SocketReceiveTimeout.TotalMilliseconds;
                }
                catch (Exception) { }
            }
        }
    }
}
