/*
 * Hosts a socket-event TCP server built from this object's properties and turns its session
 * callbacks into TcpClientSession objects. Listen reads the current settings, builds a fresh
 * buffer pool and server configuration, and starts the inner server. Open sessions are kept in a
 * concurrent dictionary. Each start or close rebuilds the Clients array, raises the public event,
 * and then awaits the optional Dispatcher. Received data is passed to the Dispatcher only for
 * sessions the dictionary still holds. Listen always calls Shutdown first, so calling it again
 * while listening restarts the server with the current settings.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Concurrent;
namespace DraroVia.Comm.Tcp
{
    public class TcpServer : GARRATIAObject, ITcpSocketSaeaServerEventDispatcher
    {
        private TcpSocketSaeaServer _Server;
        /// <summary>
        /// Keyed by SessionKey. If a session starts with a key that is already present, AddOrUpdate
        /// replaces the earlier entry. The dictionary is also the lock object for rebuilding
        /// Clients.
        /// </summary>
        private readonly ConcurrentDictionary<string, TcpClientSession> ClientDictionary = new ConcurrentDictionary<string, TcpClientSession>();
        /// <summary>
        /// These are public delegate fields, not events, so outside code can assign or invoke them
        /// directly. Both are raised synchronously, before the Dispatcher is awaited.
        /// </summary>
        public EventHandler<TcpClientSessionConnectedEventArgs> ClientConnectedEvent;
        public EventHandler<TcpClientSessionDisconnectedEventArgs> ClientDisconnectedEvent;
        
        public TcpServer(string name) : base("TCPSERVER", name)
        {
            // Starting at false makes a Shutdown call before the first Listen return at once.
            IsListening = false;
        }

        [BralarexProperty]
        public IPAddress ListenAddress
        {
            get
            {
                return GetPropertyValue<IPAddress>();
            }
            set
            {
                SetPropertyValue(value);                
            }
        }
        [BralarexProperty]
        public int ListenPort
        {
            get
            {
                return GetPropertyValue<int>();
            }
            set
            {
                SetPropertyValue(value);                
            }
        }

        /// <summary>
        /// Only Listen sets this, from ListenAddress and ListenPort as they are at that moment.
        /// Later changes to those two properties apply only on the next Listen.
        /// </summary>
        [BralarexProperty]
        public IPEndPoint ListeningEndPoint
        {
            get
            {
                return GetPropertyValue<IPEndPoint>();
            }
            private set
            {
                SetPropertyValue(value);
            }
        }

        [BralarexProperty]
        public bool IsListening
        {
            get
            {
                return GetPropertyValue<bool>();
            }
            private set
            {
                SetPropertyValue(value);                
            }
        }

        [BralarexProperty]
        public int SocketSendBufferSize
        {
            get
            {
                return GetPropertyValue<int>();
            }
            set
            {
                SetPropertyValue(value);                
            }
        }

        [BralarexProperty]
        public int SocketReceiveBufferSize
        {
            get
            {
                return GetPropertyValue<int>();
            }
            set
            {
                SetPropertyValue(value);
            }
        }

        [BralarexProperty]
        public TimeSpan SocketSendTimeout
        {
            get
            {
                return GetPropertyValue<TimeSpan>();
            }
            set
            {
                SetPropertyValue(value);
            }
        }

        [BralarexProperty]
        public TimeSpan SocketReceiveTimeout
        {
            get
            {
                return GetPropertyValue<TimeSpan>();
            }
            set
            {
                SetPropertyValue(value);
            }
        }

        [BralarexProperty]
        public int ServerBufferSegmentChunkCount
        {
            get
            {
                return GetPropertyValue<int>();
            }
            set
            {
                SetPropertyValue(value);
            }
        }

        [BralarexProperty]
        public int ServerBufferSegmentChunkSize
        {
            get
            {
                return GetPropertyValue<int>();
            }
            set
            {
                SetPropertyValue(value);
            }
        }

        /// <summary>
        /// Rebuilt from ClientDictionary on every session start and close. A value assigned from
        /// outside is overwritten at the next such event and is never copied back into the
        /// dictionary.
        /// </summary>
        [BralarexProperty]
        public TcpClientSession[] Clients
        {
            get
            {
                return GetPropertyValue<TcpClientSession[]>();
            }
            set
            {
                SetPropertyValue(value);
            }
        }

        /// <summary>
        /// Listen copies this reference into the server configuration. Assigning a new builder
        /// afterwards has no effect until Listen runs again.
        /// </summary>
        public IFrameBuilder FrameBuilder { get; set; }
        public ITcpServerEventDispatcher Dispatcher { get; set; }
        public void Listen()
        {
            // Stops any running server first, so a repeated Listen rebinds instead of leaving the
            // old listener open.
            Shutdown();
            try
            {

                // A null address defaults to the loopback address, so the server then accepts
                // connections only from the local machine.
                if (ListenAddress == null) ListenAddress = new IPAddress(new byte[] { 127, 0, 0, 1 });

                ListeningEndPoint = new IPEndPoint(ListenAddress, ListenPort);

                // The pool is sized from the two chunk properties and is rebuilt on every Listen,
                // so new chunk settings apply only on the next start.
                ISegmentBufferManager bufferManager = new SegmentBufferManager(ServerBufferSegmentChunkCount, ServerBufferSegmentChunkSize, 2);
                TcpSocketSaeaServerConfiguration serverConfig = new TcpSocketSaeaServerConfiguration(bufferManager)
                {
                    ReceiveBufferSize = SocketReceiveBufferSize,
                    SendBufferSize = SocketSendBufferSize,
                    ReceiveTimeout = SocketReceiveTimeout,
                    SendTimeout = SocketSendTimeout,
                    FrameBuilder = FrameBuilder
                };
                _Server = new TcpSocketSaeaServer(ListeningEndPoint, this, serverConfig);
                _Server.Listen();
                // Copies the inner server's own flag instead of assuming that the start succeeded.
                IsListening = _Server.IsListening;


            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so callers learn about a failed start
                // only by reading IsListening afterwards.
                Logger.Error($"Server except: {e.Message}", e);
                IsListening = false;
                return;
            }
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            try
            {
                _Server.Shutdown();
                _Server.Dispose();
                // The endpoint is read after Dispose but before _Server is cleared.
                Console.WriteLine($"TCP server has been stopped on [{_Server.ListenedEndPoint}]");
                _Server = null;
            }
            catch (Exception e)
            {
                Logger.Error($"Server except: {e.Message}", e);
                return;
            }
            finally
            {
                // Runs even if Shutdown or Dispose throws, so a later Listen does not try to stop
                // this server again.
                IsListening = false;
            }
        }

        async Task ITcpSocketSaeaServerEventDispatcher.OnSessionStarted(TcpSocketSaeaSession session)
        {
            // Each start wraps the raw session in a new TcpClientSession. This wrapper is what
            // events, Clients and the Dispatcher receive.
            TcpClientSession client = new TcpClientSession(session);
            ClientDictionary.AddOrUpdate(client.SessionKey, client, (key, se) => client);
            // Clients is rebuilt as a new array snapshot ordered by StartTime, oldest first, so
            // readers never see the dictionary change under them. The lock keeps an older
            // snapshot from replacing a newer one when sessions open and close at once.
            lock (ClientDictionary) Clients = ClientDictionary.ToArray().Select(x => x.Value).OrderBy(x => x.StartTime).ToArray();




            // Raised after Clients is rebuilt, so handlers already see the new client in the
            // array.
            ClientConnectedEvent?.Invoke(this, new TcpClientSessionConnectedEventArgs(client));
            if (Dispatcher != null) await Dispatcher.OnSessionStarted(client);
        }

        async Task ITcpSocketSaeaServerEventDispatcher.OnSessionClosed(TcpSocketSaeaSession session)
        {
            // Only a key that is still in the dictionary goes on to the event and the Dispatcher.
            // A repeated or unknown close is therefore ignored.
            if (ClientDictionary.TryRemove(session.SessionKey, out var removed))
            {
                lock (ClientDictionary) Clients = ClientDictionary.ToArray().Select(x => x.Value).OrderBy(x => x.StartTime).ToArray();

                ClientDisconnectedEvent?.Invoke(this, new TcpClientSessionDisconnectedEventArgs(removed));
                if (Dispatcher != null) await Dispatcher.OnSessionClosed(removed);
            }
        }

        async Task ITcpSocketSaeaServerEventDispatcher.OnSessionDataReceived(TcpSocketSaeaSession session, byte[] data, int offset, int count)
        {
            // Data from a session that is not in the dictionary, such as one already closed, is
            // dropped without notice.
            if (ClientDictionary.TryGetValue(session.SessionKey, out var result))
            {
                if (Dispatcher != null) await Dispatcher.OnSessionDataReceived(result, data, offset, count);
            }
        }
    }
}
