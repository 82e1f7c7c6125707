using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DraroVia.Comm.Tcp
{
    /// <summary>
    /// Socket settings of a TcpSocketSaeaServer's sessions; each session borrows its receive buffer
    /// from BufferManager. Sizes and timeouts of zero keep the system's.
    /// </summary>
    public class TcpSocketSaeaServerConfiguration
    {
        public TcpSocketSaeaServerConfiguration(ISegmentBufferManager bufferManager)
        {
            this.BufferManager = bufferManager ?? throw new ArgumentNullException(nameof(bufferManager));
        }

        public ISegmentBufferManager BufferManager { get; private set; }
        public int ReceiveBufferSize { get; set; }
        public int SendBufferSize { get; set; }
        public TimeSpan ReceiveTimeout { get; set; }
        public TimeSpan SendTimeout { get; set; }
        public IFrameBuilder FrameBuilder { get; set; }
    }

    /// <summary>
    /// A TCP listener that turns each accepted client into a TcpSocketSaeaSession.
    /// </summary>
    public class TcpSocketSaeaServer : IDisposable
    {
        private readonly ITcpSocketSaeaServerEventDispatcher _Dispatcher;
        private readonly TcpSocketSaeaServerConfiguration _Configuration;
        private readonly ConcurrentDictionary<string, TcpSocketSaeaSession> _Sessions = new ConcurrentDictionary<string, TcpSocketSaeaSession>();
        private TcpListener _Listener;

        internal TcpSocketSaeaServer(IPEndPoint listenedEndPoint, ITcpSocketSaeaServerEventDispatcher dispatcher, TcpSocketSaeaServerConfiguration configuration)
        {
            this.ListenedEndPoint = listenedEndPoint ?? throw new ArgumentNullException(nameof(listenedEndPoint));
            this._Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this._Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        /// <summary>
        /// The bound endpoint once listening (port 0 becomes the port given); kept after Dispose.
        /// </summary>
        public IPEndPoint ListenedEndPoint { get; private set; }

        public bool IsListening { get; private set; }

        public void Listen()
        {
            if (this.IsListening)
                return;

            this._Listener = new TcpListener(this.ListenedEndPoint);
            this._Listener.Start();
            this.ListenedEndPoint = (IPEndPoint)this._Listener.LocalEndpoint;
            this.IsListening = true;
            Task.Run(() => this._Accept()).Forget();
        }

        /// <summary>
        /// Stops accepting and closes every session, each raising OnSessionClosed.
        /// </summary>
        public void Shutdown()
        {
            if (this.IsListening)
            {
                this.IsListening = false;
                this._Listener.Stop();
            }
            Task.WaitAll(this._Sessions.Values.Select(x => x.Close()).ToArray());
        }

        public void Dispose()
        {
            this.Shutdown();
        }

        internal void RemoveSession(TcpSocketSaeaSession session)
        {
            this._Sessions.TryRemove(session.SessionKey, out _);
        }

        private async Task _Accept()
        {
            var listener = this._Listener;
            while (this.IsListening)
            {
                Socket socket;
                try
                {
                    socket = await listener.AcceptSocketAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Stop() ends a pending accept with an exception.
                    break;
                }

                TcpSocketSaeaSession session;
                try
                {
                    session = new TcpSocketSaeaSession(socket, this._Configuration, this._Dispatcher, this);
                }
                catch (Exception)
                {
                    // A client that reset before its session was set up is dropped; others are
                    // still accepted.
                    socket.Close();
                    continue;
                }
                this._Sessions[session.SessionKey] = session;
                Task.Run(() => session.Run()).Forget();
            }
        }
    }
}
