using System;

namespace DraroVia.Comm.Tcp
{
    /// <summary>
    /// Represents TCP/IP client session.
    /// </summary>
    public class TcpClientSession
    {
        internal readonly TcpSocketSaeaSession _Session;

        /// <summary>
        /// Wraps a session for sending replies. The identity fields are copied once here and are
        /// not refreshed afterwards. A null session throws.
        /// </summary>
        internal TcpClientSession(TcpSocketSaeaSession session)
        {
            this._Session = session ?? throw new ArgumentNullException("Session");

            SessionKey = session.SessionKey;
            StartTime = session.StartTime;
            RemoteEndPoint = session.RemoteEndPoint;
            LocalEndPoint = session.LocalEndPoint;
            // The reply buffer starts at 8192 bytes and grows only through EnsureCapacity.
            Buffer = new byte[8192];
        }

        /// <summary>
        /// Gets session key.
        /// </summary>
        public string SessionKey
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets connected time of this client.
        /// </summary>
        public DateTime StartTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets remote endpoint information.
        /// </summary>
        public System.Net.IPEndPoint RemoteEndPoint
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets local endpoint information.
        /// </summary>
        public System.Net.IPEndPoint LocalEndPoint
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the buffer for incoming data.
        /// </summary>
        public byte[] Buffer
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the offset of the buffer for reading next data.
        /// </summary>
        public int BufferOffset
        {
            get;
            set;
        }

        /// <summary>
        /// Sends data to server.
        /// </summary>
        public async System.Threading.Tasks.Task SendAsync()
        {
            await _Session.SendAsync(Buffer, 0, BufferOffset);
        }

        /// <summary>
        /// Sends data to server.
        /// </summary>
        /// <param name="data"></param>
        public async System.Threading.Tasks.Task SendAsync(byte[] data)
        {
            await this._Session.SendAsync(data);
        }

        /// <summary>
        /// Sends data to server with specified offset and count.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        public async System.Threading.Tasks.Task SendAsync(byte[] data, int offset, int count)
        {
            await this._Session.SendAsync(data, offset, count);
        }

        /// <summary>
        /// Close connection with the client.
        /// </summary>
        public async System.Threading.Tasks.Task Close()
        {
            await _Session.Close();
        }

        /// <summary>
        /// Ensures the buffer has the specified capacity.
        /// </summary>
        /// <param name="count"></param>
        public void EnsureCapacity(int count)
        {
            var capacity = count + 4 + 4 + 1;
            if (Buffer.Length < capacity)
                Buffer = new byte[capacity];
            // Always reset, which discards any earlier position.
            BufferOffset = 8;
        }
    }

    /// <summary>
    /// Provides information about Client.Connected event.
    /// </summary>
    public class TcpClientSessionConnectedEventArgs : EventArgs
    {
        internal TcpClientSessionConnectedEventArgs(TcpClientSession session)
        {
            this.Client = session;
        }

        /// <summary>
        /// Gets session.
        /// </summary>
        public TcpClientSession Client
        {
            get;
        }
    }

    /// <summary>
    /// Provides information about Client.Disconnected event.
    /// </summary>
    public class TcpClientSessionDisconnectedEventArgs : EventArgs
    {
        internal TcpClientSessionDisconnectedEventArgs(TcpClientSession session)
        {
            this.Client = session;
        }

        /// <summary>
        /// Gets session.
        /// </summary>
        public TcpClientSession Client
        {
            get;
        }
    }
}
