/*
 * Exercises NetworkConnection against a Peer on loopback. It covers framing in both directions,
 * reconnection, protocol errors, ping handling, large bodies and socket cleanup after refused
 * connects. Client wraps one connection: it counts opens and post-frame callbacks, stores
 * delivered messages as JSON, and records error strings. Its Send writes a raw body through the
 * connection's writer callback. Open connects to the peer, waits for the accept and pumps frames
 * until OnOpen has fired once. Each test then drives bytes from the peer and pumps frames until
 * the client's lists reach the expected state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime;
using Bloom.QuavoTra.Network;
using Xunit;

namespace Bloom.QuavoTra.Tests
{
    public class ConnectionTests
    {
        sealed class Client
        {
            public readonly NetworkConnection C = new NetworkConnection("test");
            public readonly List<string> Got = new List<string>();
            public readonly List<string> Errors = new List<string>();
            public int Opens, PostFrames;

            public Client()
            {
                // Initializes the frame driver that Frames.Pump and Frames.Run use later in the
                // test.
                Bloom.QuavoTra.Tests.Frames.Init();
                C.Init();
                C.OnOpen += _ => Opens++;
                C.OnError += e => Errors.Add(e);
                C.OnMessage += m => Got.Add(Peer.Json(m));
                C.PostFrameMessages += () => PostFrames++;
            }

            /// <summary>
            /// The callback copies the body into a span from the writer and advances by its length,
            /// so the bytes go out unchanged.
            /// </summary>
            public void Send(byte[] body) => C.Send(body, (w, d) => { d.CopyTo(w.GetSpan(d.Length)); w.Advance(d.Length); });
        }

        static Client Open(Peer peer, string host = "127.0.0.1")
        {
            var c = new Client();
            c.C.ConnectServer(host, peer.Port);
            peer.WaitClient();
            // Opens counts every OnOpen call, so later reconnects on the same Client expect 2.
            Assert.True(Frames.Pump(() => c.Opens == 1));
            return c;
        }

        [Fact]
        public void ExchangesFramesBothWaysByHostName()
        {
            using var peer = new Peer();
            var c = Open(peer, "localhost");
            var a = Peer.Frame(Peer.Msg("[\"a\",1]"));
            var bc = Peer.Frame(Peer.Msg("[\"b\",2]")).Concat(Peer.Frame(Peer.Msg("[\"c\",3]"))).ToArray();
            // The first frame is split at byte 4 and at byte 12, with frames running in between,
            // so the client must hold partial headers and bodies. The rest of the frame then
            // arrives joined to two whole frames.
            peer.Write(a[..4]);
            Frames.Run(20);
            peer.Write(a[4..12]);
            Frames.Run(20);
            peer.Write(a[12..].Concat(bc).ToArray());
            Assert.True(Frames.Pump(() => c.Got.Count == 3));
            Assert.Equal(new[] { "[\"a\",1]", "[\"b\",2]", "[\"c\",3]" }, c.Got);

            c.Send(Peer.Msg("[\"up\",1]"));
            c.Send(Peer.Msg("[\"up\",2]"));
            Assert.Equal("[\"up\",1]", Peer.Json(peer.Next()));
            Assert.Equal("[\"up\",2]", Peer.Json(peer.Next()));
            // Over 4 MB arrives while no frame runs: the client stops reading until frames run.
            var big = new string('q', 60000);
            // 80 messages of about 60000 bytes each are written from another task while this
            // thread runs no frames.
            var burst = System.Threading.Tasks.Task.Run(() => { for (int i = 0; i < 80; i++) peer.Send($"[{i},\"{big}\"]"); });
            System.Threading.Thread.Sleep(500);
            // Stops at 83 messages (3 earlier ones plus 80) or at any error, within 10 seconds.
            Assert.True(Frames.Pump(() => c.Got.Count == 83 || c.Errors.Count > 0, 10000));
            Assert.True(burst.Wait(3000));
            // Order and content must be intact after the pause.
            Assert.Equal(Enumerable.Range(0, 80).Select(i => $"[{i},\"{big}\"]"), c.Got.Skip(3));
            Assert.Empty(c.Errors);
            c.C.Close();
            // Close must make the peer see the end of the stream.
            Assert.True(Frames.Pump(() => peer.Eof));
        }

        [Fact]
        public void ReconnectsAfterADropWithNothingCarriedOver()
        {
            using var peer = new Peer();
            var c = Open(peer);
            c.Send(Peer.Msg("[\"up\",1]"));
            Assert.Equal("[\"up\",1]", Peer.Json(peer.Next()));
            // A frame, then a header for 100 bytes and half the body, then the link drops.
            peer.Write(Peer.Frame(Peer.Msg("1")).Concat(Peer.Frame(new byte[50], length: 100)).ToArray());
            // Only the whole frame is delivered; the partial one is held back.
            Assert.True(Frames.Pump(() => c.Got.Count == 1));
            peer.Socket.Close();
            // Closing the peer's socket must give exactly one error. If the assertion fails, its
            // message lists the errors.
            Assert.True(Frames.Pump(() => c.Errors.Count == 1), string.Join(",", c.Errors));

            // The same connection object reconnects. The intact hello shows that the 50 bytes
            // buffered from the old link do not prefix the new data.
            c.C.ConnectServer("127.0.0.1", peer.Port);
            // Accepted without running a frame, so "hello" is there before the client receives.
            peer.WaitClient(pump: false);
            peer.Send("\"hello\"");
            System.Threading.Thread.Sleep(50);
            Assert.True(Frames.Pump(() => c.Opens == 2 && c.Got.Count == 2));
            Assert.Equal("\"hello\"", c.Got[1]);
            var frames = c.PostFrames;
            // One UpdateOnMain call raises PostFrameMessages exactly once.
            Bloom.QuavoTra.Common.ThreadManager.Instance.UpdateOnMain();
            Assert.Equal(frames + 1, c.PostFrames);
            c.Send(Peer.Msg("[\"up\",2]"));
            Assert.Equal("[\"up\",2]", Peer.Json(peer.Next()));
            // The reconnect added no error.
            Assert.Single(c.Errors);
            // A frame received before Close is not delivered after it, and no frame reads on.
            peer.Send("\"late\"");
            System.Threading.Thread.Sleep(50);
            frames = c.PostFrames;
            c.C.Close();
            Frames.Run(30);
            // Got stays at 2 and PostFrames is unchanged, so nothing was delivered after Close.
            Assert.Equal((2, frames), (c.Got.Count, c.PostFrames));
        }

        [Fact]
        public void BadMagicOrOversizedBodyResetsTheConnection()
        {
            using var peer = new Peer();
            var c = Open(peer);
            // A frame built with magic 0x1234 is followed by a valid one. The error is
            // ProtocolNotSupported, and the final check on Got shows that neither message was
            // delivered.
            peer.Write(Peer.Frame(Peer.Msg("[\"x\",0]"), magic: 0x1234).Concat(Peer.Frame(Peer.Msg("[\"y\",1]"))).ToArray());
            Assert.True(Frames.Pump(() => c.Errors.Count == 1));
            Assert.Equal("ProtocolNotSupported", c.Errors[0]);

            c.C.ConnectServer("127.0.0.1", peer.Port);
            peer.WaitClient();
            Assert.True(Frames.Pump(() => c.Opens == 2));
            // A header declaring 300000 bytes, with no body, is enough to raise MessageSize.
            peer.Write(Peer.Frame(new byte[0], length: 300000));
            Assert.True(Frames.Pump(() => c.Errors.Count == 2));
            Assert.Equal("MessageSize", c.Errors[1]);
            Assert.Empty(c.Got);
        }

        [Fact]
        public void PingIsAnsweredWithPongAndAnEmptyBodyAfterItIsDelivered()
        {
            using var peer = new Peer();
            var c = Open(peer);
            // ping is answered with pong and is not delivered itself. The empty-body frame that
            // follows is the single delivered message, seen as an empty string.
            peer.Write(Peer.Frame(Peer.Msg("\"ping\"")).Concat(Peer.Frame(new byte[0])).ToArray());
            Assert.Equal("\"pong\"", Peer.Json(peer.Next()));
            Assert.True(Frames.Pump(() => c.Got.Count == 1));
            Assert.Equal("", c.Got[0]);
            c.C.Close();
        }

        [Fact]
        public void SendsABodyOver16KBAtOnce()
        {
            using var peer = new Peer();
            var c = Open(peer);
            // 20000 bytes, more than 16 KB, cycling through 0 to 255.
            var body = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
            c.Send(body);
            Assert.Equal(body, peer.Next());
            // A body that outgrows the span reserved before serializing moves the buffer.
            var text = new string('q', 100000);
            c.C.Send(text, (w, d) => MessagePack.MessagePackSerializer.Serialize(w, d));
            // This small send must still arrive whole and in order after the large one.
            c.Send(Peer.Msg("[\"up\",1]"));
            Assert.Equal(text, MessagePack.MessagePackSerializer.Deserialize<string>(peer.Next()));
            Assert.Equal("[\"up\",1]", Peer.Json(peer.Next()));
            c.C.Close();
        }

        /// <summary>
        /// Counts this process's descriptors that link to a socket, using the Linux /proc file
        /// system.
        /// </summary>
        static int Sockets() => Directory.GetFiles("/proc/self/fd").Count(f => new FileInfo(f).LinkTarget?.StartsWith("socket:") == true);

        [Fact]
        public void ARefusedConnectClosesItsSocket()
        {
            // Binding to port 0 and then stopping the listener yields a loopback port with nothing
            // listening, so every connect is refused.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var c = new Client();
            // No collection can run inside the loop, so a socket left open cannot be closed by a
            // finalizer before the counts are compared.
            Assert.True(GC.TryStartNoGCRegion(32 * 1024 * 1024));
            try
            {
                var before = Sockets();
                for (int i = 1; i <= 5; i++)
                {
                    c.C.ConnectServer("127.0.0.1", port);
                    // Each refused connect must add exactly one error.
                    Assert.True(Frames.Pump(() => c.Errors.Count == i));
                }
                Assert.Equal(before, Sockets());
            }
            finally
            {
                // Ends the region only if it is still active, because allocating past the budget
                // would already have ended it.
                if (GCSettings.LatencyMode == GCLatencyMode.NoGCRegion) GC.EndNoGCRegion();
            }
        }
    }
}
