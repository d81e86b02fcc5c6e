/*
 * Client TCP connection that exchanges framed messages: a 10-byte big-endian header of 2-byte
 * magic, 4-byte timestamp and 4-byte body length, then a body of at most 256k. Receive completions
 * on I/O threads copy raw bytes into recvCache, and a per-frame main-thread update cuts frames out
 * of it, answers pings and raises OnMessage. Send writes a frame into sendCache on the main
 * thread. One long-running send loop in OnSendCompleted drains sendCache through sendSAEA and
 * parks on sendSignal when idle. Socket failures are handed to the main thread, where HandleError
 * disposes and rebuilds everything; Init must run before ConnectServer.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Common.Endian;

namespace Bloom.QuavoTra.Network
{
    /// <summary>
    /// 对象在多线程情况下会有隐患
    /// </summary>
    public class NetworkConnection
    {
        enum ConnectionState
        {
            None,
            Connecting,
            Connected
        }

        /// <summary>
        /// Holds the frame being read. One 256k buffer is reused, so the Body handed to OnMessage
        /// is overwritten by the next frame and must be copied to be kept.
        /// </summary>
        struct Message
        {
            public readonly static ArraySegment<byte> PING = new ArraySegment<byte>(PingArr, 0, 4);
            public readonly static ArraySegment<byte> PONG = new ArraySegment<byte>(PongArr, 0, 4);
            
            public UInt32 TimeStamp;    // Time Stamp
            /// <summary>
            /// Zero also means no header has been read yet; HandleRecvMessage relies on this.
            /// </summary>
            public UInt32 Length;       // Body length
            private byte[] data;

            public const Int32 HeadSize = 10;   // 2+4+4

            public ArraySegment<byte> Body { get { return new ArraySegment<byte>(data, 0, (Int32)Length); } }

            public Message(byte[] bodyData)
            {
                TimeStamp = 0;
                Length = 0;
                data = bodyData;
            }

            public void Reset()
            {
                TimeStamp = 0;
                Length = 0;
            }

            public Span<byte> GetSpan(Int32 count)
            {
                return new Span<byte>(data, 0, count);
            }

            /// <summary>
            /// Compares the whole body against the ping bytes, so a frame is a ping only if both
            /// its length and its content match.
            /// </summary>
            public bool IsPing()
            {
                return Length == PingArr.Length && Body.AsSpan().SequenceEqual(PingArr);
            }

            public bool IsPong()
            {
                return Length == PongArr.Length && Body.AsSpan().SequenceEqual(PongArr);
            }
        }

        /// <summary>
        /// 环形缓冲区
        /// </summary>
        class RingBuffer : IBufferWriter<byte>
        {
            private const Int32 INIT_BUFFER_SIZE = 65536;   // 64k
            /// <summary>
            /// Cap used by Space: the array may grow, but pending bytes may not exceed 4M.
            /// </summary>
            private const Int32 MAX_BUFFER_SIZE = 4194304;  // 4M

            private byte[] data;
            private Int32 pw;   // 写位置
            private Int32 pr;   // 读位置

            public Int32 Available { get; private set; }

            /// <summary>
            /// Measured against the 4M cap, not the current array size; EnsureCapacity grows the
            /// array when contiguous room is short.
            /// </summary>
            public Int32 Space { get { return MAX_BUFFER_SIZE - Available; } }

            public RingBuffer()
            {
                data = new byte[INIT_BUFFER_SIZE];
                Available = 0;
                pr = 0;
                pw = 0;
            }

            public void Reset()
            {
                Available = 0;
                pr = 0;
                pw = 0;
            }

            /// <summary>
            /// Commits count bytes written into the span last handed out by GetMemory or GetSpan.
            /// </summary>
            public void Advance(Int32 count)
            {
                Available += count;
                var tail = data.Length - pr;
                if (tail < count)
                {
                    pw = count - tail;
                    return;
                }
                pw += count;
            }

            public Memory<byte> GetMemory(Int32 sizeHint = 0)
            {
                EnsureCapacity(sizeHint);
                // Room runs from pw up to pr once writing has wrapped behind the read position,
                // otherwise from pw to the end of the array.
                var length = pr > pw ? pr - pw : data.Length - pw;
                return new Memory<byte>(data, pw, length);
            }

            public Span<byte> GetSpan(Int32 sizeHint = 0)
            {
                return GetMemory(sizeHint).Span;
            }

            /// <summary>
            /// The pending bytes at offset from the read position, in one run.
            /// </summary>
            public Span<byte> Peek(Int32 offset, Int32 count)
            {
                // Assumes the run does not cross the end of the array; Send uses it to reach the
                // length field of a header it wrote while holding the lock.
                return new Span<byte>(data, (pr + offset) % data.Length, count);
            }

            /// <summary>
            /// Copies min(Available, span.Length) bytes in order, in two pieces when they wrap.
            /// Example: 40000 pending into a 16384-byte span moves 16384 bytes and leaves 23616.
            /// </summary>
            public Int32 TransferTo(Span<byte> span)
            {
                var count = Available;
                if (count > span.Length)
                    count = span.Length;

                Available -= count;
                var tail = data.Length - pr;
                if (tail < count)
                {
                    new Span<byte>(data, pr, tail).CopyTo(span);
                    new Span<byte>(data, 0, count - tail).CopyTo(span.Slice(tail));
                    pr = count - tail;
                }
                else
                {
                    new Span<byte>(data, pr, count).CopyTo(span);
                    pr += count;
                }

                // Once the buffer is empty, both positions return to zero, so later writes get the
                // longest contiguous run.
                if (Available <= 0)
                {
                    pr = 0;
                    pw = 0;
                }
                return count;
            }

            private void EnsureCapacity(Int32 count)
            {
                // Throws InternalBufferOverflowException when count would push pending bytes past
                // 4M.
                if (Space < count)
                    throw new InternalBufferOverflowException();

                var writable = pr > pw ? pr - pw : data.Length - pw;
                // Returns unchanged only when strictly more than count contiguous bytes are free.
                if (writable > count)
                    return;

                // 空间足够，整理数据到缓冲区头部
                if (data.Length - Available >= count)
                {
                    // Example: a 64k array with 1000 bytes pending at pr 60000 and a 16k request
                    // has only 4536 bytes free at the tail, so the pending bytes move to the
                    // front, giving pr 0 and pw 1000.
                    Array.Copy(data, pr, data, 0, Available);
                    pr = 0;
                    pw = Available;
                    return;
                }

                // 扩容
                var size = data.Length;
                // Doubles until there is enough free room. Example: with 10 bytes pending, a 256k
                // request grows the array from 64k to 128k, 256k, then 512k, because 256k minus 10
                // is still short.
                while (size - Available < count)
                    size *= 2;

                var newData = new byte[size];
                var tail = data.Length - pr;
                // Pending bytes are copied in read order, the wrapped part placed after the tail,
                // so the new array starts unwrapped.
                Array.Copy(data, pr, newData, 0, tail);
                if (tail < Available)
                    Array.Copy(data, 0, newData, tail, Available - tail);

                data = newData;
                pr = 0;
                pw = Available;
            }
        }

        public string ServerName { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }

        // 状态值
        ConnectionState state;
        /// <summary>
        /// Sized to the largest allowed body; ReadHeader rejects longer frames, so ReadBody always
        /// fits.
        /// </summary>
        private Message currentMessage = new Message(new byte[MAX_MESSAGE_SIZE]);

        // 用于连接、接收和发送的SocketAsyncEventArgs对象
        SocketAsyncEventArgs connSAEA;
        SocketAsyncEventArgs recvSAEA;
        SocketAsyncEventArgs sendSAEA;
        // The receive args whose chunk did not fit the receive buffer; main thread only.
        SocketAsyncEventArgs recvHeld;

        // 接收到的消息的缓冲区
        RingBuffer recvCache;
        RingBuffer sendCache;

        // 消息发送信号
        AutoResetEvent sendSignal;

        public event Action<string> OnOpen;
        public event Action<string> OnClose;
        public event Action<string> OnError;

        /// <summary>
        /// Receives the reused message buffer; it is raised on the main thread from
        /// HandleRecvMessage.
        /// </summary>
        public event Action<Memory<Byte>> OnMessage;
        /// <summary>
        /// Raised once per HandleRecvMessage call, after all complete frames buffered for that call
        /// are handled.
        /// </summary>
        public event Action PostFrameMessages;

        private const Int32 MAX_MESSAGE_SIZE = 262144; // 256k
        private const Int32 SEND_BUFFER_SIZE = 16384; // 16k
        private const Int32 RECV_BUFFER_SIZE = 16384; // 16k

        private static readonly byte[] PingArr = new byte[] { 164, 112, 105, 110, 103 };
        private static readonly byte[] PongArr = new byte[] { 164, 112, 111, 110, 103 };

        /// <summary>
        /// Written as the first two header bytes of every sent frame and required on every received
        /// one.
        /// </summary>
        static UInt16 MAGIC_HEADER = 0x5A4D;
        /// <summary>
        /// Static scratch for one header, shared by every connection; ReadHeader fills it from the
        /// main-thread update.
        /// </summary>
        static byte[] messageHeaderData = new byte[Message.HeadSize];

        public NetworkConnection(string serverName)
        {
            ServerName = serverName;

            // These internal handlers keep the events non-null, so HandleError can raise OnError
            // without a null check.
            OnOpen += (data) => HandleConnectionEvent(ConnectionEvent.Open, data);
            OnClose += (data) => HandleConnectionEvent(ConnectionEvent.Close, data);
            OnError += (data) => HandleConnectionEvent(ConnectionEvent.Error, data);
            OnMessage += HandleConnectionMessage;

            // The ring buffers live as long as the object; Init only resets them.
            recvCache = new RingBuffer();
            sendCache = new RingBuffer();
        }

        // 释放套接字及其资源
        public void Dispose()
        {
            // Nothing more is read from this connection until it connects again.
            StopRecvMessage();
            // The socket is kept in connSAEA.UserToken and stays null until ConnectServer has
            // resolved the host.
            var conn = connSAEA.UserToken as Socket;

            connSAEA.Completed -= OnConnCompleted;
            connSAEA.Dispose();

            recvSAEA.Completed -= OnRecvCompleted;
            recvSAEA.Dispose();

            sendSAEA.Completed -= OnSendCompleted;
            sendSAEA.Dispose();

            // The socket is closed after the args are unhooked, so completions caused by the close
            // no longer reach these handlers.
            conn?.Close();

            // 发送线程可能正在等待
            sendSignal?.Set();
        }

        public override string ToString()
        {
            return $"{ServerName}({Host}:{Port})";
        }

        // 初始化发送和接收用到的SocketAsyncEventArgs对象
        public void Init()
        {
            // Fresh args are made each time because Dispose disposed the old ones; the caches and
            // the partial frame are cleared so nothing from an earlier connection is read.
            state = ConnectionState.None;

            connSAEA = new SocketAsyncEventArgs();
            connSAEA.Completed += OnConnCompleted;

            recvSAEA = new SocketAsyncEventArgs();
            recvSAEA.Completed += OnRecvCompleted;
            recvSAEA.SetBuffer(new Byte[RECV_BUFFER_SIZE], 0, RECV_BUFFER_SIZE);

            sendSAEA = new SocketAsyncEventArgs();
            sendSAEA.Completed += OnSendCompleted;
            sendSAEA.SetBuffer(new Byte[SEND_BUFFER_SIZE], 0, SEND_BUFFER_SIZE);

            lock (recvCache) { recvCache.Reset(); }
            lock (sendCache) { sendCache.Reset(); }
            currentMessage.Reset();
        }

        public void ConnectServer(string host, int port)
        {
            Host = host;
            Port = port;
            // Only a connection in None starts connecting; Host and Port are overwritten above
            // even when the call is ignored.
            if (state != ConnectionState.None)
            {
                Log.Info("Network", "Connecting to server[{0} {1}:{2}], processed", ServerName, Host, Port);
                return;
            }

            Log.Info("Network", "Connecting to server[{0} {1}:{2}], started", ServerName, Host, Port);
            state = ConnectionState.Connecting;
            // The callback runs on the main thread, either at once for a literal IP or queued
            // after the lookup.
            DNS.ResolveHost(Host, () =>
            {
                if (DNS.LastResolvedIPAddress == null)
                {
                    HandleError(SocketError.HostNotFound);
                    return;
                }

                // 创建客户端套接字并连接到远程端点
                IPAddress ip = DNS.LastResolvedIPAddress;
                Socket conn = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Dispose, StartReceive and StartSend all get the socket back from here.
                connSAEA.UserToken = conn;
                connSAEA.RemoteEndPoint = new IPEndPoint(ip, port);

                try
                {
                    // A false return means it finished at once and Completed will not fire, so
                    // the completion is handled here.
                    if (!conn.ConnectAsync(connSAEA))
                        OnConnCompleted(conn, connSAEA);
                }
                catch (Exception e)
                {
                    HandleException(e);
                }
            });
        }

        public void Close(Int32 code = 1000, string reason = "No reason")
        {
            Log.Info("Network", "Socket closed {0} : {1}/{2}", ToString(), code, reason);
            // OnClose runs while the connection is still intact; the NetworkManager handler
            // removes the connection from its table at this point.
            OnClose.SafeInvoke(reason);
            // The state drops to None before Dispose wakes the send thread, so that thread sees it
            // and exits.
            state = ConnectionState.None;
            Dispose();
        }

        // NOTE Writing operation is on main thread, so there is no thread security problem
        public void Send<T>(T data, Action<IBufferWriter<byte>, T> serialize)
        {
            // Frames are dropped without notice unless the connection is Connected.
            if (state != ConnectionState.Connected)
                return;

            // The lock keeps the send loop from draining sendCache while the frame is built, so
            // the read position, and with it the header offset, stays put.
            lock (sendCache)
            {
                // Reserves a full 256k contiguous span for the header and body; serialize may
                // still move the buffer, so the header is found again by its offset.
                var head = sendCache.Available;
                var dataMem = sendCache.GetSpan(MAX_MESSAGE_SIZE);
                EndianBitConverter.BigEndian.ConvertToBytes(dataMem, MAGIC_HEADER);
                // Writes zero at offset 2, the timestamp slot; the length at offset 6 is filled in
                // after serialize.
                EndianBitConverter.BigEndian.ConvertToBytes(dataMem.Slice(2), 0);
                sendCache.Advance(Message.HeadSize);

                var lastLen = sendCache.Available;
                serialize.Invoke(sendCache, data);

                // Body length is how much Available grew while serialize ran; it is written into
                // the header at its current place.
                EndianBitConverter.BigEndian.ConvertToBytes(sendCache.Peek(head + 6, 4), (sendCache.Available - lastLen));
            }

            // Wakes or starts the send loop after the lock is released.
            StartSend();
        }

        void StopRecvMessage()
        {
            ThreadManager.Instance.UnregisterUpdateFromMain(HandleRecvMessage);
        }

        // 从服务端接收数据
        void StartReceive()
        {
            // 套接字是连接服务端的套接字
            var conn = connSAEA.UserToken as Socket;

            // Unregisters first so a reconnect never leaves HandleRecvMessage registered twice.
            StopRecvMessage();
            ThreadManager.Instance.RegisterUpdateOnMain(HandleRecvMessage);

            // 为异步接收设置必要的参数
            recvSAEA.UserToken = conn;

            // 异步从远程主机接收数据
            if (!conn.ReceiveAsync(recvSAEA))
                OnRecvCompleted(conn, recvSAEA);
        }

        // 发送数据到服务端
        void StartSend()
        {
            var conn = connSAEA.UserToken as Socket;
            sendSAEA.UserToken = conn;

            // 已经开始了发送线程
            if (sendSignal != null)
            {
                // An AutoResetEvent stays set when no thread is waiting, so a Send made while a
                // send is in progress is not lost.
                sendSignal.Set();
                return;
            }

            // A non-null sendSignal marks the send loop as running; the loop disposes it and sets
            // the field back to null when it exits.
            sendSignal = new AutoResetEvent(false);
            var buffer = sendSAEA.Buffer;
            lock (sendCache)
            {
                // The first batch is at most the 16k send buffer; the loop takes the rest.
                var written = sendCache.TransferTo(buffer);
                sendSAEA.SetBuffer(0, written);
            }
            // A synchronous completion is moved to the thread pool, because OnSendCompleted can
            // block in WaitOne and must not hold up the main thread.
            if (!conn.SendAsync(sendSAEA))
                ThreadPool.QueueUserWorkItem(_ => OnSendCompleted(conn, sendSAEA));
        }

        void HandleConnectionOpen()
        {
            // Connected is set before OnOpen, so handlers can already Send.
            state = ConnectionState.Connected;
            OnOpen.SafeInvoke(null);
            StartReceive();
        }

        void HandleRecvMessage()
        {
            while (true)
            {
                // A partial body keeps Length, so the next call skips the header and retries only
                // the body. Example: a 300-byte body with 120 bytes buffered waits until all 300
                // have arrived.
                if (currentMessage.Length == 0 && !ReadHeader())
                    break;
                if (!ReadBody())
                    break;
                // Pings are answered here and never reach OnMessage; pongs are consumed the same
                // way.
                if (currentMessage.IsPing())
                {
                    OnPing();
                    currentMessage.Reset();
                }
                else if (currentMessage.IsPong())
                {
                    OnPong();
                    currentMessage.Reset();
                }
                else {
                    OnMessage.SafeInvoke(currentMessage.Body);
                    currentMessage.Reset();
                }
            }
            // A chunk held back by a full buffer goes in now that frames are read, and receiving
            // goes on.
            if (recvHeld == recvSAEA && state == ConnectionState.Connected)
            {
                recvHeld = null;
                OnRecvCompleted(recvSAEA.UserToken, recvSAEA);
            }
            // 一帧一次
            PostFrameMessages?.SafeInvoke();
        }

        /// <summary>
        /// Takes 10 bytes only when a full header is buffered. A bad magic resets the connection,
        /// as an oversized body does.
        /// </summary>
        bool ReadHeader()
        {
            Span<byte> headData = new Span<byte>(messageHeaderData);
            lock (recvCache)
            {
                if (recvCache.Available < Message.HeadSize)
                    return false;

                recvCache.TransferTo(headData);
            }

            // Header layout: magic at offset 0, timestamp at offset 2, body length at offset 6.
            var magic = EndianBitConverter.BigEndian.ToUInt16(headData);
            if (magic != MAGIC_HEADER)
            {
                Log.Warning("Network.Decode", "Magic number wrong: {0}", magic);
                // HandleError resets the state and the buffers, so the loop stops and the rest of
                // the stream is discarded.
                HandleError(SocketError.ProtocolNotSupported);
                return false;
            }
            var length = EndianBitConverter.BigEndian.ToUInt32(headData.Slice(6));
            if (length > MAX_MESSAGE_SIZE)
            {
                Log.Warning("Network.Decode", "Message length too large: {0}", length);
                HandleError(SocketError.MessageSize);
                return false;
            }
            currentMessage.TimeStamp = EndianBitConverter.BigEndian.ToUInt32(headData.Slice(2));
            currentMessage.Length = length;
            return true;
        }

        bool ReadBody()
        {
            lock (recvCache)
            {
                // Waits until the whole body is buffered; nothing is taken from a partial body.
                if (recvCache.Available < currentMessage.Length)
                    return false;

                recvCache.TransferTo(currentMessage.GetSpan((Int32)currentMessage.Length));
            }
            return true;
        }

        void HandleError(SocketError error)
        {
            // A failure tears everything down and rebuilds it, so the connection object can
            // reconnect. As in Close, the state goes first, so a waiting send thread stops.
            state = ConnectionState.None;
            Dispose();
            Init();

            // Raised directly rather than through SafeInvoke; the constructor's own handler keeps
            // it from being null.
            OnError(error.ToString());
        }

        void HandleException(Exception e)
        {
            Log.Warning("Network", "连接[{0}/{1}:{2}]出现异常！\nMessage: {3}\nStackTrace: {4}", ServerName, Host, Port, e.Message, e.StackTrace);
            HandleError(SocketError.SocketError);
        }

        // 当连接完成时，会调用该方法
        void OnConnCompleted(object sender, SocketAsyncEventArgs e)
        {
            var conn = (Socket)e.UserToken;
            // The mismatch is only logged; the result is still acted on.
            if (state != ConnectionState.Connecting)
            {
                Log.Error("连接状态错误！");
            }

            // This may run on an I/O thread, so both outcomes are queued for the main thread.
            if (e.SocketError != SocketError.Success)
            {
                ThreadManager.Instance.EnqueueOnMainThread(() => HandleError(e.SocketError));
                return;
            }

            ThreadManager.Instance.EnqueueOnMainThread(HandleConnectionOpen);
        }

        void OnRecvCompleted(object sender, SocketAsyncEventArgs saea)
        {
            try
            {
                var conn = saea.UserToken as Socket;
                if (saea.SocketError != SocketError.Success)
                {
                    ThreadManager.Instance.EnqueueOnMainThread(() => HandleError(saea.SocketError));
                    return;
                }

                var len = saea.BytesTransferred;
                // Zero bytes means the peer closed the stream, which is handled as a reset.
                if (len <= 0)
                {
                    ThreadManager.Instance.EnqueueOnMainThread(() => HandleError(SocketError.ConnectionReset));
                    return;
                }

                var buf = saea.Buffer;
                lock (recvCache)
                {
                    // When the buffer is full, the chunk stays in the args and nothing more is
                    // received until the main thread has read frames out and takes it again.
                    if (recvCache.Space >= len)
                    {
                        var memory = recvCache.GetSpan(len);
                        new Span<byte>(buf, 0, len).CopyTo(memory);
                        recvCache.Advance(len);
                        // Restores the full receive window for the next ReceiveAsync.
                        saea.SetBuffer(0, buf.Length);
                    }
                    else
                    {
                        Log.Warning("Network", "Receive cache is full, hold received data {0} bytes)", len);
                        ThreadManager.Instance.EnqueueOnMainThread(() => recvHeld = saea);
                        return;
                    }
                }

                // A synchronous completion is handled by recursing on this thread.
                if (!conn.ReceiveAsync(saea))
                    OnRecvCompleted(conn, saea);
            }
            catch (Exception e)
            {
                // May run on an I/O thread, so the teardown is handed to the main thread.
                ThreadManager.Instance.EnqueueOnMainThread(() => HandleException(e));
            }
        }

        void OnSendCompleted(object sender, SocketAsyncEventArgs saea)
        {
            try
            {
                var conn = saea.UserToken as Socket;
                var buf = saea.Buffer;
                var finished = saea.BytesTransferred;
                // Bytes not yet sent move to the front. Example: with 16384 queued and 10000 sent,
                // 6384 bytes stay at the start, and up to 10000 new bytes are appended below.
                var remain = saea.Count - finished;
                if (remain > 0)
                    Array.Copy(buf, finished, buf, 0, remain);

                // Blocks this I/O thread until Send or Dispose signals, unless bytes are still
                // unsent or queued.
                bool more;
                lock (sendCache) more = sendCache.Available > 0;
                // A failed send is handed to the main thread; its Dispose wakes this thread once
                // the state has left Connected, and the thread stops below.
                var error = saea.SocketError;
                if (error != SocketError.Success)
                {
                    ThreadManager.Instance.EnqueueOnMainThread(() => HandleError(error));
                    // Keeps waiting until the main thread's HandleError has left Connected and
                    // Dispose has set the signal.
                    while (state == ConnectionState.Connected)
                        sendSignal.WaitOne();
                }
                else if (remain == 0 && !more)
                    sendSignal.WaitOne();
                if (saea == null)
                    return;
                else if (state != ConnectionState.Connected)
                {
                    // Leaving the loop frees the event and clears the field, so the next StartSend
                    // starts a new loop.
                    sendSignal.Dispose();
                    sendSignal = null;
                    return;
                }

                lock (sendCache)
                {
                    var written = sendCache.TransferTo(new Span<byte>(buf, remain, buf.Length - remain));
                    // Sends the carried-over bytes followed by the newly taken ones.
                    saea.SetBuffer(0, written + remain);
                }

                if (!conn.SendAsync(saea))
                    OnSendCompleted(conn, saea);
            }
            catch (Exception e)
            {
                // May run on an I/O thread, so the teardown is handed to the main thread.
                ThreadManager.Instance.EnqueueOnMainThread(() => HandleException(e));
            }
        }

        void HandleConnectionEvent(ConnectionEvent evt, string data)
        {
        }

        void HandleConnectionMessage(Memory<byte> data)
        {
        }

        void OnPing()
        {
            // Replies with the pong bytes as a frame body, through the same Send path as other
            // messages.
            Send(PongArr, (w, d) => { d.CopyTo(w.GetSpan(d.Length)); w.Advance(d.Length); });
        }

        void OnPong()
        {
        }
    }
}
