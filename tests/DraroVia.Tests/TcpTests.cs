/*
 * Drives the TCP layer over loopback: a TcpServer, the blocking TcpClient, the event-driven
 * TcpClientAsync and the line codec. Recorder stands in for both dispatcher interfaces and turns
 * every callback into a string in a blocking queue. The test thread then waits for network-side
 * events with a timeout instead of sleeping. Each test listens on its own port.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraroVia.Comm;
using DraroVia.Comm.Tcp;
using Xunit;

namespace DraroVia.Tests
{
    /// <summary>
    /// Records what a TcpServer or TcpClientAsync hands its dispatcher.
    /// </summary>
    class Recorder : ITcpServerEventDispatcher, ITcpClientAsyncEventDispatcher
    {
        public readonly BlockingCollection<string> Frames = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
        /// <summary>
        /// Set on each session start; tests use it to send from the server side of the latest
        /// connection.
        /// </summary>
        public TcpClientSession LastSession;

        /// <summary>
        /// Decodes only the slice from offset for count bytes of the buffer it is handed.
        /// </summary>
        Task Add(byte[] data, int offset, int count)
        {
            Frames.Add(Encoding.ASCII.GetString(data, offset, count));
            return Task.CompletedTask;
        }

        public Task OnSessionStarted(TcpClientSession session) { LastSession = session; Events.Add("started"); return Task.CompletedTask; }
        public Task OnSessionDataReceived(TcpClientSession session, byte[] data, int offset, int count) => Add(data, offset, count);
        public Task OnSessionClosed(TcpClientSession session) { Events.Add("closed"); return Task.CompletedTask; }
        public Task OnServerConnected(object session) { Events.Add("connected"); return Task.CompletedTask; }
        public Task OnServerDataReceived(object session, byte[] data, int offset, int count) => Add(data, offset, count);
        public Task OnServerDisconnected(object session) { Events.Add("disconnected"); return Task.CompletedTask; }

        public string Next(BlockingCollection<string> from)
        {
            // Blocks for up to 5000 ms; on timeout the assertion fails with 'nothing arrived'
            // instead of the test hanging.
            Assert.True(from.TryTake(out var item, 5000), "nothing arrived");
            return item;
        }
    }

    public class TcpTests
    {
        static TcpServer StartServer(int port, Recorder recorder, IFrameBuilder builder = null)
        {
            // Four chunks of 256 bytes make up a buffer segment. ListenWithoutBufferSizesFails
            // shows that a server left without these sizes never starts listening. With no
            // FrameBuilder, 'ping' reaches the dispatcher as written, with no delimiter needed.
            var server = new TcpServer("test" + port)
            {
                ListenPort = port,
                ServerBufferSegmentChunkCount = 4,
                ServerBufferSegmentChunkSize = 256,
                Dispatcher = recorder,
                FrameBuilder = builder,
            };
            server.Listen();
            Assert.True(server.IsListening);
            return server;
        }

        static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

        /// <summary>
        /// The count of this process's open descriptors, sockets among them (Linux).
        /// </summary>
        static int OpenDescriptors() => Directory.GetFiles("/proc/self/fd").Length;

        [Fact]
        public async Task BlockingClientWritesReadsWithTimeoutClearsAndDisconnects()
        {
            var recorder = new Recorder();
            var server = StartServer(47311, recorder);
            var client = new TcpClient { RemoteAddress = IPAddress.Loopback, RemotePort = 47311 };
            try
            {
                client.Connect();
                Assert.True(client.IsConnected);
                Assert.Equal("started", recorder.Next(recorder.Events));
                client.Write(Ascii("ping"));
                Assert.Equal("ping", recorder.Next(recorder.Frames));

                // Fewer bytes than asked for: the read keeps trying until the deadline, then gives
                // what it has.
                await recorder.LastSession.SendAsync(Ascii("po"));
                var buffer = new byte[4];
                // The server sent 2 bytes against a 4-byte buffer. After the 100 ms deadline, Read
                // returns 2 instead of waiting for the rest or throwing.
                Assert.Equal(2, client.Read(buffer, TimeSpan.FromMilliseconds(100)));
                Assert.Equal("po", Encoding.ASCII.GetString(buffer, 0, 2));

                await recorder.LastSession.SendAsync(Ascii("stale"));
                // ClearBuffer only matters once the bytes are in, so the test first waits up to
                // 2000 ms for IsDataAvailable.
                Assert.True(SpinWait.SpinUntil(() => client.IsDataAvailable, 2000));
                client.ClearBuffer();
                Assert.False(client.IsDataAvailable);

                // With nothing sent, the asynchronous read fails at its timeout, as Read does.
                var pending = client.ReadAsync(buffer, TimeSpan.FromMilliseconds(100));
                // Racing against a 5000 ms delay shows that the read finishes on its own; only
                // then is it awaited for its exception.
                Assert.Same(pending, await Task.WhenAny(pending, Task.Delay(5000)));
                await Assert.ThrowsAnyAsync<Exception>(() => pending);

                client.Disconnect();
                Assert.False(client.IsConnected);
                // The server sees the disconnect as its session closing, and a later write on the
                // closed client throws TcpSocketException.
                Assert.Equal("closed", recorder.Next(recorder.Events));
                Assert.Throws<TcpSocketException>(() => client.Write(new byte[1]));

                // A refused connect, blocking or not, closes the socket it made.
                var before = OpenDescriptors();
                client.RemotePort = 47316;
                // Nothing listens on 47316, so each of the 40 connects below is refused. If each
                // refused attempt kept its socket, the descriptor count would rise by about 40.
                // The bound of 9 leaves room for unrelated descriptors the runtime opens
                // meanwhile.
                for (int i = 0; i < 20; i++)
                {
                    Assert.ThrowsAny<Exception>(() => client.Connect());
                    await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectAsync());
                }
                Assert.InRange(OpenDescriptors() - before, int.MinValue, 9);
            }
            finally
            {
                server.Shutdown();
            }
        }

        [Fact]
        public async Task EventClientSendsAndReceivesLineFrames()
        {
            var serverSide = new Recorder();
            // Both ends use LineBasedFrameBuilder: writes gain a CRLF, and reads are split at CRLF
            // into frames without it.
            var server = StartServer(47312, serverSide, new LineBasedFrameBuilder());
            var clientSide = new Recorder();
            var client = new TcpClientAsync
            {
                RemoteAddress = IPAddress.Loopback,
                RemotePort = 47312,
                FrameBuilder = new LineBasedFrameBuilder(),
                Dispatcher = clientSide,
            };
            try
            {
                await client.ConnectAsync();
                Assert.True(client.IsConnected);
                Assert.Equal("connected", clientSide.Next(clientSide.Events));

                // Two lines in one write arrive as two frames; the encoder adds each CRLF.
                client.Write(Ascii("ONE\r\nTWO"));
                // 'ONE\r\nTWO' goes out as 'ONE\r\nTWO\r\n', and the server decoder yields 'ONE'
                // and then 'TWO'.
                Assert.Equal("ONE", serverSide.Next(serverSide.Frames));
                Assert.Equal("TWO", serverSide.Next(serverSide.Frames));

                // The client's line decoder only yields a frame after a CRLF, so 'REPLY' arriving
                // whole shows that the server session framed its send too.
                await server.Clients.Single().SendAsync(Ascii("REPLY"));
                Assert.Equal("REPLY", clientSide.Next(clientSide.Frames));

                await client.DisconnectAsync();
                Assert.False(client.IsConnected);
                Assert.Equal("disconnected", clientSide.Next(clientSide.Events));
                // ThrowsAsync demands exactly Exception, not a subclass, from a write after
                // disconnect.
                await Assert.ThrowsAsync<Exception>(() => client.WriteAsync(Ascii("late")));
            }
            finally
            {
                server.Shutdown();
            }
        }

        [Fact]
        public void ServerTracksSessionsAndShutsDown()
        {
            var recorder = new Recorder();
            var server = StartServer(47313, recorder);
            var connected = new BlockingCollection<string>();
            var disconnected = new BlockingCollection<string>();
            server.ClientConnectedEvent += (s, e) => connected.Add(e.Client.SessionKey);
            server.ClientDisconnectedEvent += (s, e) => disconnected.Add(e.Client.SessionKey);

            var first = new TcpClient { RemoteAddress = IPAddress.Loopback, RemotePort = 47313 };
            var second = new TcpClient { RemoteAddress = IPAddress.Loopback, RemotePort = 47313 };
            first.Connect();
            // Each connect raises ClientConnectedEvent with a session key, and the two keys
            // differ.
            Assert.True(connected.TryTake(out var firstKey, 5000));
            second.Connect();
            Assert.True(connected.TryTake(out var secondKey, 5000));
            Assert.NotEqual(firstKey, secondKey);
            // Clients lists sessions in connect order.
            Assert.Equal(new[] { firstKey, secondKey }, server.Clients.Select(x => x.SessionKey));

            first.Disconnect();
            // A client disconnect raises ClientDisconnectedEvent with that client's key and
            // removes only its session.
            Assert.True(disconnected.TryTake(out var gone, 5000));
            Assert.Equal(firstKey, gone);
            Assert.Equal(secondKey, server.Clients.Single().SessionKey);

            server.Shutdown();
            Assert.False(server.IsListening);
            // Shutdown stops listening, raises a disconnect for the remaining session and empties
            // Clients, after which a new connect to the port is refused.
            Assert.True(disconnected.TryTake(out gone, 5000));
            Assert.Equal(secondKey, gone);
            Assert.Empty(server.Clients);
            Assert.ThrowsAny<Exception>(() => new TcpClient { RemoteAddress = IPAddress.Loopback, RemotePort = 47313 }.Connect());
            second.Disconnect();

            // A client that resets before its session is set up leaves the server accepting.
            server = StartServer(47315, recorder);
            // LingerOption(true, 0) makes closing the socket send a TCP reset instead of a normal
            // FIN.
            using (var reset = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp) { LingerState = new System.Net.Sockets.LingerOption(true, 0) })
                reset.Connect(IPAddress.Loopback, 47315);
            var third = new TcpClient { RemoteAddress = IPAddress.Loopback, RemotePort = 47315 };
            third.Connect();
            third.Write(Ascii("still"));
            // Data from a normal client still reaches the dispatcher afterwards, so the accept
            // loop survived the reset.
            Assert.Equal("still", recorder.Next(recorder.Frames));
            third.Disconnect();
            server.Shutdown();
        }

        [Fact]
        public void ListenWithoutBufferSizesFails()
        {
            var server = new TcpServer("unset") { ListenPort = 47314 };
            server.Listen();
            Assert.False(server.IsListening);
        }

        [Fact]
        public void LineCodecEncodesAndDecodesFrames()
        {
            var builder = new LineBasedFrameBuilder();
            // Only bytes 1 to 3 of 'xABCx' are framed, and the encoder appends CRLF, giving
            // 'ABC\r\n'.
            builder.Encoder.EncodeFrame(Ascii("xABCx"), 1, 3, out var frame, out var frameOffset, out var frameLength);
            Assert.Equal("ABC\r\n", Encoding.ASCII.GetString(frame, frameOffset, frameLength));

            var stream = Ascii("A\r\nBC\r\nD\r");
            // The nine bytes 'A\r\nBC\r\nD\r' hold two full frames. length counts the bytes
            // consumed including the delimiter, 3 for 'A\r\n'. payload, offset and count give 'A'
            // without it.
            Assert.True(builder.Decoder.TryDecodeFrame(stream, 0, stream.Length, out var length, out var payload, out var offset, out var count));
            Assert.Equal("A", Encoding.ASCII.GetString(payload, offset, count));
            // Decoding resumes at offset 3 over the remaining 6 bytes and consumes 4 for 'BC\r\n'.
            Assert.True(builder.Decoder.TryDecodeFrame(stream, length, stream.Length - length, out var length2, out payload, out offset, out count));
            Assert.Equal("BC", Encoding.ASCII.GetString(payload, offset, count));
            // A frame whose delimiter is cut off waits for more bytes.
            var rest = length + length2;
            // At offset 7 only 'D\r' is left; a CR without an LF is not a delimiter, so the
            // decoder returns false.
            Assert.False(builder.Decoder.TryDecodeFrame(stream, rest, stream.Length - rest, out _, out _, out _, out _));
        }
    }
}
