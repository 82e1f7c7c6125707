using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DraroVia.Comm.Tcp
{
    /// <summary>
    /// One connected socket as TcpSocketSaeaClient and TcpSocketSaeaSession use it: sends through
    /// the frame builder's encoder, receives whole frames through its decoder (or raw bytes without
    /// one), and closes once.
    /// </summary>
    internal sealed class TcpSocketSaeaConnection
    {
        private readonly Socket _Socket;
        private readonly NetworkStream _Stream;
        private readonly IFrameBuilder _FrameBuilder;
        private byte[] _Pending = new byte[0];
        private int _PendingCount;
        private int _Closed;

        /// <summary>
        /// Buffer sizes and timeouts apply only when above zero.
        /// </summary>
        public TcpSocketSaeaConnection(Socket socket, IFrameBuilder frameBuilder,
            int receiveBufferSize, int sendBufferSize, TimeSpan receiveTimeout, TimeSpan sendTimeout)
        {
            if (receiveBufferSize > 0) socket.ReceiveBufferSize = receiveBufferSize;
            if (sendBufferSize > 0) socket.SendBufferSize = sendBufferSize;
            if (receiveTimeout > TimeSpan.Zero) socket.ReceiveTimeout = (int)receiveTimeout.TotalMilliseconds;
            if (sendTimeout > TimeSpan.Zero) socket.SendTimeout = (int)sendTimeout.TotalMilliseconds;

            this._Socket = socket;
            this._Stream = new NetworkStream(socket, true);
            this._FrameBuilder = frameBuilder;
            this.RemoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
            this.LocalEndPoint = (IPEndPoint)socket.LocalEndPoint;
        }

        public IPEndPoint RemoteEndPoint { get; private set; }

        public IPEndPoint LocalEndPoint { get; private set; }

        /// <summary>
        /// Reads into buffer until the peer closes, an error occurs or Close is called. Each
        /// decoded frame's payload, or each read without a frame builder, goes to onData; bytes of
        /// an unfinished frame are kept for the next read.
        /// </summary>
        public async Task Receive(ArraySegment<byte> buffer, Func<byte[], int, int, Task> onData)
        {
            try
            {
                while (this._Closed == 0)
                {
                    int read = await this._Stream.ReadAsync(buffer.Array, buffer.Offset, buffer.Count).ConfigureAwait(false);
                    if (read <= 0)
                        break;

                    if (this._FrameBuilder == null)
                    {
                        await onData(buffer.Array, buffer.Offset, read).ConfigureAwait(false);
                        continue;
                    }

                    if (this._Pending.Length < this._PendingCount + read)
                        Array.Resize(ref this._Pending, (this._PendingCount + read) * 2);
                    Array.Copy(buffer.Array, buffer.Offset, this._Pending, this._PendingCount, read);
                    this._PendingCount += read;

                    int consumed = 0;
                    while (consumed < this._PendingCount && this._FrameBuilder.Decoder.TryDecodeFrame(this._Pending, consumed, this._PendingCount - consumed,
                        out int frameLength, out byte[] payload, out int payloadOffset, out int payloadCount))
                    {
                        consumed += frameLength;
                        await onData(payload, payloadOffset, payloadCount).ConfigureAwait(false);
                    }

                    this._PendingCount -= consumed;
                    Array.Copy(this._Pending, consumed, this._Pending, 0, this._PendingCount);
                }
            }
            catch (Exception)
            {
                // A reset, or a socket closed under the pending read, ends the connection like a
                // peer close.
            }
        }

        public void Send(byte[] data, int offset, int count)
        {
            this._Encode(ref data, ref offset, ref count);
            this._Stream.Write(data, offset, count);
        }

        public Task SendAsync(byte[] data, int offset, int count)
        {
            this._Encode(ref data, ref offset, ref count);
            return this._Stream.WriteAsync(data, offset, count);
        }

        /// <summary>
        /// Closes the socket; true only for the call that closed it.
        /// </summary>
        public bool Close()
        {
            if (Interlocked.Exchange(ref this._Closed, 1) == 1)
                return false;

            try
            {
                this._Socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception) { }
            this._Stream.Close();
            this._Socket.Close();
            return true;
        }

        private void _Encode(ref byte[] data, ref int offset, ref int count)
        {
            if (this._FrameBuilder == null)
                return;

            this._FrameBuilder.Encoder.EncodeFrame(data, offset, count, out byte[] frame, out int frameOffset, out int frameLength);
            data = frame;
            offset = frameOffset;
            count = frameLength;
        }
    }
}
