/*
 * Loopback harness for the game's network client: Frames drives ThreadManager's main-thread queue
 * by checking a condition between UpdateOnMain calls, Peer is a TCP listener that accepts the
 * client and decodes its frames on a background task into a queue, and GameLink points
 * OnlineServer.Game at a fresh Peer and waits until both ends are linked. Tests call
 * GameLink.Connect, then use Peer.NextRequest and Reply, which pump frames while they wait so the
 * client's main-thread callbacks keep running. Init must run before any pumping, and Pump and
 * Connect both call it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Gameplay;
using MessagePack;
using Xunit;

namespace Bloom.QuavoTra.Tests
{
    /// <summary>The host's frame loop: ThreadManager inited once, UpdateOnMain per frame.</summary>
    static class Frames
    {
        /// <summary>
        /// Guards Init so the thread pool minimum and ThreadManager's main-thread setup happen once
        /// per test process.
        /// </summary>
        static bool inited;

        public static void Init()
        {
            if (inited) return;
            inited = true;
            // Each connection's send loop blocks a pool thread between sends; with few cores the
            // pool would add threads slowly and delay socket completions by a second or more.
            ThreadPool.SetMinThreads(16, 16);
            ThreadManager.Instance.InitOnMainThread();
        }

        /// <summary>
        /// Checks until on the calling thread and runs one UpdateOnMain between checks. Returns
        /// false once ms have passed without the condition holding. until is checked first, so a
        /// condition that already holds returns true without running a frame.
        /// </summary>
        public static bool Pump(Func<bool> until, int ms = 3000)
        {
            Init();
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!until())
            {
                if (DateTime.UtcNow > end) return false;
                ThreadManager.Instance.UpdateOnMain();
                // The 2 ms sleep keeps the loop from spinning while socket work completes on pool
                // threads.
                Thread.Sleep(2);
            }
            return true;
        }

        /// <summary>
        /// The condition never holds, so this always runs frames for the full ms and Pump's false
        /// result is dropped.
        /// </summary>
        public static void Run(int ms) => Pump(() => false, ms);

        /// <summary>
        /// Takes 002's per-frame time handler off ThreadManager: once any sync_time has run after
        /// UIManager.Init, it moves OnlineServer.Game's time each frame until quitting.
        /// </summary>
        public static void DropSyncTimeHandler()
        {
            // Builds a delegate for the same non-public static method; delegates for the same
            // static method compare equal, so Unregister can find the registered one.
            var handler = typeof(Bloom.QuavoTra.Unity.SyncServerTime).GetMethod("ProcessTimeMessage", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            ThreadManager.Instance.UnregisterUpdateFromMain((Action)Delegate.CreateDelegate(typeof(Action), handler));
        }
    }

    /// <summary>The server end of a loopback link: frames in and out, received bodies queued.</summary>
    sealed class Peer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, which Port reads back after Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Filled by the read task and drained by Next on the test thread, hence the concurrent
        /// queue.
        /// </summary>
        public readonly ConcurrentQueue<byte[]> Received = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Keeps every accepted socket, so Dispose also closes connections from earlier accepts,
        /// not just the latest.
        /// </summary>
        readonly System.Collections.Generic.List<Socket> sockets = new System.Collections.Generic.List<Socket>();
        public Socket Socket;
        /// <summary>
        /// Set by the read task when the client closes or a receive fails; volatile so the test
        /// thread sees it without a lock.
        /// </summary>
        public volatile bool Eof;

        public Peer() { listener.Start(); }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Accepts one client. With pump set, main-thread frames run while waiting; otherwise it
        /// blocks for up to 3 s. Each accept resets Eof and starts its own read task.
        /// </summary>
        public void WaitClient(bool pump = true)
        {
            var accept = listener.AcceptSocketAsync();
            Assert.True(pump ? Frames.Pump(() => accept.IsCompleted) : accept.Wait(3000), "no client");
            Socket = accept.Result;
            sockets.Add(Socket);
            Eof = false;
            // Captured in a local so the read task keeps this socket even if a later WaitClient
            // replaces Socket.
            var s = Socket;
            Task.Run(() => ReadLoop(s));
        }

        void ReadLoop(Socket s)
        {
            // The header matches Frame's layout: a 2-byte big-endian magic, 4 bytes left zero,
            // then a 4-byte big-endian body length at offset 6.
            var head = new byte[10];
            try
            {
                while (ReadExactly(s, head))
                {
                    // Only the length is read; the magic and middle bytes are never checked.
                    // Example: header bytes 6 to 9 of 00 00 00 05 give a 5-byte body.
                    var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(6))];
                    if (!ReadExactly(s, body)) break;
                    Received.Enqueue(body);
                }
            }
            catch (Exception) { }
            // Reached on a clean close, a short read or any exception, including a socket closed
            // by Dispose.
            Eof = true;
        }

        static bool ReadExactly(Socket s, byte[] buf)
        {
            // Loops because Receive may return fewer bytes than asked; a return of 0 means the
            // other end closed, and the method returns false.
            for (int read = 0, n; read < buf.Length; read += n)
                if ((n = s.Receive(buf, read, buf.Length - read, SocketFlags.None)) <= 0) return false;
            return true;
        }

        public static byte[] Msg(string json) => MessagePackSerializer.ConvertFromJson(json);

        public static string Json(ReadOnlyMemory<byte> body) => body.Length == 0 ? "" : MessagePackSerializer.ConvertToJson(body);

        /// <summary>
        /// Builds a 10-byte header followed by the body. length defaults to the body size; passing
        /// another length or magic lets a test send a header that disagrees with its body. Example:
        /// a 3-byte body gives a 13-byte frame with 00 00 00 03 at offsets 6 to 9.
        /// </summary>
        public static byte[] Frame(byte[] body, ushort magic = 0x5A4D, uint? length = null)
        {
            var f = new byte[10 + body.Length];
            BinaryPrimitives.WriteUInt16BigEndian(f, magic);
            BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(6), length ?? (uint)body.Length);
            body.CopyTo(f, 10);
            return f;
        }

        public void Write(byte[] bytes) => Socket.Send(bytes);

        public void Send(string json) => Write(Frame(Msg(json)));

        /// <summary>The next body the client sent, pumping frames while waiting.</summary>
        public byte[] Next(int ms = 3000)
        {
            byte[] body = null;
            Assert.True(Frames.Pump(() => Received.TryDequeue(out body), ms), "nothing received");
            return body;
        }

        /// <summary>The next request: (cookie, cmd, command).</summary>
        public (int cookie, string cmd, object command) NextRequest(int ms = 3000)
        {
            // A request is the MessagePack array ["request", [cookie, cmd, command]]. The cookie
            // goes through Convert because its decoded integer type depends on how it was encoded.
            var msg = (object[])MessagePackSerializer.Deserialize<object>(Next(ms));
            Assert.Equal("request", msg[0]);
            var req = (object[])msg[1];
            return (Convert.ToInt32(req[0]), (string)req[1], req[2]);
        }

        /// <summary>
        /// valueJson is inserted as it stands, so it must already be valid JSON; cmd is quoted but
        /// not escaped.
        /// </summary>
        public void Reply(int cookie, string cmd, string valueJson) => Send($"[\"reply\",[{cookie},\"{cmd}\",{valueJson}]]");

        public void Dispose()
        {
            foreach (var s in sockets) s.Close();
            listener.Stop();
        }
    }

    /// <summary>OnlineServer.Game linked to a fresh peer, and unlinked again.</summary>
    static class GameLink
    {
        /// <summary>
        /// Closes any earlier link first, because OnlineServer.Game is shared across tests. It then
        /// points the client at the new peer and waits for the accept and for Connected.
        /// </summary>
        public static Peer Connect()
        {
            Frames.Init();
            Disconnect();
            var peer = new Peer();
            OnlineServer.Game.Host = "127.0.0.1";
            OnlineServer.Game.Port = peer.Port;
            OnlineServer.Game.Connect();
            peer.WaitClient();
            Assert.True(Frames.Pump(() => OnlineServer.Game.Connected), "not connected");
            return peer;
        }

        public static void Disconnect()
        {
            if (OnlineServer.Game.Connected)
                OnlineServer.Game.Close();
            // Runs a few frames so queued close callbacks reach the main thread before the next
            // connection.
            Frames.Run(30);
        }
    }
}
