/*
 * Holds the settings that the TCP client classes read when they connect: remote and local address
 * and port, a flag for binding a local port, and socket buffer sizes and timeouts. Each property
 * is stored through the inherited GetPropertyValue and SetPropertyValue calls. The endpoint
 * properties have protected setters because derived classes fill them in from the address and port
 * at connect time.
 */
using System;
using System.Net;

namespace DraroVia.Comm.Tcp
{
    /// <summary>
    /// Base class for the TCP/IP client communication classes.
    /// </summary>
    public abstract class TcpClientBase : CommunicatorBase
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public TcpClientBase()
        {
            // Defaults are no local binding, 8 KiB (8 * 1024 = 8192 bytes) send and receive
            // buffers, and 500 ms timeouts; TcpClient casts TotalMilliseconds to int, which gives
            // the socket 500.
            this.UseLocalPort = false;
            this.SocketSendBufferSize = 8 * 1024;
            this.SocketReceiveBufferSize = 8 * 1024;
            this.SocketSendTimeout = TimeSpan.FromMilliseconds(500);
            this.SocketReceiveTimeout = TimeSpan.FromMilliseconds(500);
        }

        #region Properties

        [BralarexProperty]
        public IPAddress RemoteAddress
        {
            get { return this.GetPropertyValue<IPAddress>(); }
            set { this.SetPropertyValue(value); }
        }

        [BralarexProperty]
        public int RemotePort
        {
            get { return this.GetPropertyValue<int>(); }
            set { this.SetPropertyValue(value); }
        }

        [BralarexProperty]
        public bool UseLocalPort
        {
            get { return this.GetPropertyValue<bool>(); }
            set { this.SetPropertyValue(value); }
        }

        /// <summary>
        /// Used only when UseLocalPort is true, together with LocalPort, to build LocalEndpoint.
        /// </summary>
        [BralarexProperty]
        public IPAddress LocalAddress
        {
            get { return this.GetPropertyValue<IPAddress>(); }
            set { this.SetPropertyValue(value); }
        }

        [BralarexProperty]
        public int LocalPort
        {
            get { return this.GetPropertyValue<int>(); }
            set { this.SetPropertyValue(value); }
        }

        /// <summary>
        /// Set by the derived classes on each connect from RemoteAddress and RemotePort, so
        /// changing those has no effect on it until the next connect.
        /// </summary>
        [BralarexProperty]
        public IPEndPoint RemoteEndpoint
        {
            get { return this.GetPropertyValue<IPEndPoint>(); }
            protected set { this.SetPropertyValue(value); }
        }

        [BralarexProperty]
        public IPEndPoint LocalEndpoint
        {
            get { return this.GetPropertyValue<IPEndPoint>(); }
            protected set { this.SetPropertyValue(value); }
        }

        [BralarexProperty]
        public int SocketSendBufferSize
        {
            get { return this.GetPropertyValue<int>(); }
            set { this.SetPropertyValue(value); }
        }

        [BralarexProperty]
        public int SocketReceiveBufferSize
        {
            get { return this.GetPropertyValue<int>(); }
            set { this.SetPropertyValue(value); }
        }

        [BralarexProperty]
        public TimeSpan SocketSendTimeout
        {
            get { return this.GetPropertyValue<TimeSpan>(); }
            set { this.SetPropertyValue(value); }
        }

        [BralarexProperty]
        public TimeSpan SocketReceiveTimeout
        {
            get { return this.GetPropertyValue<TimeSpan>(); }
            set { this.SetPropertyValue(value); }
        }

        #endregion Properties
    }
}
