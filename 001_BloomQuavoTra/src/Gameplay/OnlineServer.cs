/*
 * Client side of a MessagePack message protocol over a named network connection. Each incoming
 * frame is an array that starts with a message name, and OnMessageProcess routes the remaining
 * bytes to the handlers registered for that name or to an override. The built-in 'batch_msg',
 * 'time_msg' and 'reply' handlers unpack nested frames, hold frame-stamped messages until
 * ProcessTimeMessage reaches their time, and match replies to requests by cookie. Outgoing
 * commands are written as [name, payload], and requests are written as ['request', [cookie, cmd,
 * command]] with a pending entry that runs success on a reply or timeout after four seconds.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.Text;
using MessagePack;
using Bloom.QuavoTra.Common;
using Bloom.QuavoTra.Network;

namespace Bloom.QuavoTra.Gameplay
{
    public class OnlineServer
    {
        /// <summary>
        /// Lets a command value supply its message name at run time instead of through a
        /// MessageNameAttribute on its type; GetMessageName(command) checks for this interface
        /// first.
        /// </summary>
        public interface INamedCommand
        {
            string Name { get; }
        }

        /// <summary>
        /// Envelope for a request. SerializeRequest writes its fields by hand as [cookie, cmd,
        /// command], and the attribute supplies the outer message name.
        /// </summary>
        [MessageName("request")]
        public struct Request<T>
        {
            public int cookie;
            public string cmd;
            public T command;
        }

        /// <summary>
        /// Tracks requests that are waiting for a reply. Entries are appended in creation order,
        /// each with a deadline four seconds after creation. OnReply relies on cookies rising along
        /// the list, and Update relies on deadlines rising along it.
        /// </summary>
        private class RequestManager
        {
            /// <summary>
            /// Pending entry for a request whose reply value is not needed: Process skips whatever
            /// the reply holds and calls Success. Instances are pooled per class to avoid an
            /// allocation for each request.
            /// </summary>
            private class RequestInfo
            {
                /// <summary>
                /// Static per class, so the generic subclass keeps a separate pool for each T.
                /// </summary>
                private static Queue<RequestInfo> POOL = new Queue<RequestInfo>();

                public static RequestInfo Obtain(DateTime endTime, int cookie, Action success, Action timeout) {
                    RequestInfo info = POOL.Count > 0 ? POOL.Dequeue() : new RequestInfo();
                    info.EndTime = endTime;
                    info.Cookie = cookie;
                    info.Timeout = timeout;
                    info.Success = success;
                    return info;
                }

                /// <summary>
                /// Clears the entry and puts it back in this class's pool. Call it only after the
                /// entry has left the manager's list, as OnReply does after Process.
                /// </summary>
                public virtual void Retain() {
                    EndTime = DateTime.MinValue;
                    Cookie = -1;
                    Timeout = null;
                    Success = null;
                    POOL.Enqueue(this);
                }

                public DateTime EndTime { get; protected set; }

                public int Cookie { get; protected set; }

                public Action Timeout { get; protected set; }

                public Action Success { get; protected set; }

                public virtual void Process(MessagePackReader reader, string cmd) {
                    reader.Skip();
                    Success();
                }
            }

            /// <summary>
            /// Entry for a request that expects a reply value of type T. Its Success property hides
            /// the base one, so the base property stays null for these entries, and Process is
            /// overridden to call the typed callback.
            /// </summary>
            private class RequestInfo<T> : RequestInfo
            {
                private static Queue<RequestInfo<T>> POOL = new Queue<RequestInfo<T>>();

                public static RequestInfo<T> Obtain(DateTime endTime, int cookie, Action<T> success, Action timeout) {
                    RequestInfo<T> info = POOL.Count > 0 ? POOL.Dequeue() : new RequestInfo<T>();
                    info.EndTime = endTime;
                    info.Cookie = cookie;
                    info.Timeout = timeout;
                    info.Success = success;
                    return info;
                }

                public override void Retain() {
                    EndTime = DateTime.MinValue;
                    Cookie = -1;
                    Timeout = null;
                    Success = null;
                    POOL.Enqueue(this);
                }

                public new Action<T> Success { get; protected set; }

                /// <summary>
                /// If the value is missing or nil, only an error is logged, and neither Success nor
                /// Timeout runs. If deserialization throws, the exception is logged and Success
                /// still runs, with default(T).
                /// </summary>
                public override void Process(MessagePackReader reader, string cmd) {
                    if (reader.End) {
                        Log.Error("Reply msg {0} doesn't contain any return value, but the request need it.", cmd);
                    }
                    else if (reader.NextMessagePackType == MessagePackType.Nil) {
                        Log.Error("Reply msg {0} contains a nil value, usually it means an error has occurred on server", cmd);
                    }
                    else {
                        var result = default(T);
                        try {
                            result = MessagePackSerializer.Deserialize<T>(ref reader);
                        }
                        catch(Exception e)
                        {
                            Log.Exception(e);
                            Log.Error("Reply msg {0} doesn't contain an valid value.", cmd);
                        }
                        Success(result);
                    }
                }
            }

            /// <summary>
            /// Shared by every manager. Interlocked.Increment wraps from int.MaxValue to
            /// int.MinValue, and the range check in OnReply accounts for that.
            /// </summary>
            private static int sequenceNo = 0;
            private List<RequestInfo> requests;

            public RequestManager(OnlineServer server)
            {
                server.RegisterMessageHandle("reply", OnReply);
                ThreadManager.Instance.RegisterUpdateOnMain(Update);
                requests = new List<RequestInfo>();
            }

            /// <summary>
            /// The cookie ties the later reply to this entry, whose deadline is creation time plus
            /// four seconds. Nothing is sent here; the caller sends the returned envelope.
            /// </summary>
            public Request<T> CreateRequest<T>(T command, Action success, Action timeout)
            {
                DateTime endTime = DateTime.Now;
                int cookie = System.Threading.Interlocked.Increment(ref sequenceNo);
                var request = new Request<T>
                {
                    cookie = cookie,
                    cmd = OnlineServer.GetMessageName(command),
                    command = command
                };
                requests.Add(RequestInfo.Obtain(endTime + new TimeSpan(0, 0, 0, 4), cookie, success, timeout));
                return request;
            }

            /// <summary>
            /// Same as the overload above, except that the entry deserializes the reply value as U
            /// before passing it to success.
            /// </summary>
            public Request<T> CreateRequest<T, U>(T command, Action<U> success, Action timeout)
            {
                DateTime endTime = DateTime.Now;
                int cookie = System.Threading.Interlocked.Increment(ref sequenceNo);
                var request = new Request<T>
                {
                    cookie = cookie,
                    cmd = OnlineServer.GetMessageName(command),
                    command = command
                };
                requests.Add(RequestInfo<U>.Obtain(endTime + new TimeSpan(0, 0, 0, 4), cookie, success, timeout));
                return request;
            }

            /// <summary>
            /// Reply layout: [cookie, cmd, value]. The first and last entries are checked directly;
            /// any other cookie must lie between the oldest and newest pending cookies before the
            /// middle entries are searched one by one. After wrap-around, with min 2147483647 and
            /// max -2147483647, cookie 5 is below min and above max, so it is dropped. A reply that
            /// matches no entry, such as one arriving after its timeout, is ignored.
            /// </summary>
            private void OnReply(Memory<byte> data) {
                if (requests.Count <= 0)
                    return;
                var reader = new MessagePackReader(data);
                reader.ReadArrayHeader();
                var cookie = reader.ReadInt32();
                int foundIndex = -1;
                // count is the index of the last entry, so with a single pending request it is 0
                // and only index 0 is compared.
                int count = requests.Count - 1;
                if (cookie == requests[0].Cookie) {
                    foundIndex = 0;
                }
                else if (count > 0) {
                    int maxCookie = requests[count].Cookie;
                    int minCookie = requests[0].Cookie;
                    // 最大cookie对应的请求
                    if (cookie == maxCookie)
                        foundIndex = count;
                    else {
                        // 判断此回应的cookie是否属于目前的管理器
                        if (maxCookie > minCookie) {
                            if (cookie < minCookie || cookie > maxCookie)
                                return;
                        }
                        else if (cookie < minCookie && cookie > maxCookie)
                            return;
                        // 搜寻匹配的请求
                        for (int i = 1; i < count; ++i) {
                            if (requests[i].Cookie == cookie) {
                                foundIndex = i;
                                break;
                            }
                        }
                    }
                }
                if (foundIndex < 0)
                    return;
                // cmd is read only after a match is found, which leaves the reader positioned at
                // the reply value for Process.
                var cmd = reader.ReadString();
                var request = requests[foundIndex];
                requests.RemoveAt(foundIndex);
                request.Process(reader, cmd);
                // The entry goes back to the pool only after Process returns. If Process throws,
                // the entry has already left the list and is not pooled.
                request.Retain();
            }

            /// <summary>
            /// Runs every frame on the main thread. Only the front of the list is checked: expired
            /// entries are removed and their timeouts run until the first entry whose deadline is
            /// still ahead.
            /// </summary>
            private void Update() {
                if (requests.Count <= 0)
                    return;
                var time = DateTime.Now;
                do {
                    var request = requests[0];
                    if (request.EndTime > time) break;
                    requests.RemoveAt(0);
                    // SafeInvoke keeps a null or failing timeout callback from stopping the loop.
                    request.Timeout.SafeInvoke();
                } while (requests.Count > 0);
            }
        }
        
        /// <summary>
        /// Maps each message name to its handler. One name may hold several handlers, combined into
        /// a multicast delegate.
        /// </summary>
        private readonly Dictionary<string, Action<Memory<byte>>> messageHandles = new Dictionary<string, Action<Memory<byte>>>();
        private NetworkConnection connection;
        /// <summary>
        /// Frame-stamped messages waiting for ProcessTimeMessage, keyed by frame time and kept in
        /// ascending order by the SortedList. Each byte buffer is rented from MemoryPool and
        /// disposed once it has run.
        /// </summary>
        private SortedList<float, List<IMemoryOwner<byte>>> timeMessages = new SortedList<float, List<IMemoryOwner<byte>>>();
        private RequestManager requestManager;
        /// <summary>
        /// When set, this receives every message that has a registered name, in place of that
        /// name's handlers.
        /// </summary>
        private Action<string, Memory<byte>> messageHandleOverride;
        private Action postFrameMessagesCallback;
        /// <summary>
        /// Time of the last ProcessTimeMessage call. A time message stamped with exactly this time
        /// runs at once instead of being buffered.
        /// </summary>
        private float processedTime = 0;

        public event Action OnOpen;
        public event Action OnClose;
        public event Action OnError;

        public string Host { get; set; }
        public int Port { get; set; }
        public string LastError { get; private set; }
        public bool Connected { get; private set; }
        
        /// <summary>
        /// Built once by the static initializer, with the game connection and its handlers already
        /// registered.
        /// </summary>
        public static OnlineServer Game { get; } = CreateGameServer();

        private static OnlineServer CreateGameServer() {
            var server = new OnlineServer();
            server.InitConnection("game");
            server.RegisterMessageHandle("entity_init", EntityInit.Process);
            server.RegisterMessageHandle("field_update", FieldUpdate.Process);
            server.RegisterMessageHandle("show_tip_code", TipManager.Process);
            server.RegisterMessageHandle("dbase_keys", DbaseKeyIndex.Process);
            server.RegisterMessageHandle("dbase_update", DBaseValue.ProcessSet);
            server.RegisterMessageHandle("dbase_link", DBaseValue.ProcessLink);
            server.RegisterMessageType<SyncServerTime>();
            server.RegisterMessageType<LoginOk>();
            server.RegisterMessageType<DropEntity>();
            server.RegisterPostFrameMessages(DBaseValue.PostFrameMessageProcessed);
            return server;
        }

        /// <summary>
        /// Every server gets the request manager, which registers the 'reply' handler and a
        /// main-thread update, plus the batch and time handlers. A connection is attached
        /// separately by InitConnection, as CreateGameServer does right after construction.
        /// </summary>
        public OnlineServer() {
            Connected = false;
            requestManager = new OnlineServer.RequestManager(this);
            RegisterMessageHandle("batch_msg", OnBatchMessageProcess);
            RegisterMessageHandle("time_msg", OnTimeMessageProcess);
        }

        public void Connect() {
            if (Connected)
                return;
            connection.ConnectServer(Host, Port);
        }

        /// <summary>
        /// Closes with code 1000 and a reason text, then fetches the connection of the same name
        /// again and resubscribes to it, which leaves Connected false.
        /// </summary>
        public void Close() {
            string name = connection.ServerName;
            connection.Close(1000, "No reason");
            InitConnection(name);
        }

        /// <summary>
        /// The name comes from the type's MessageNameAttribute. Incoming data is deserialized into
        /// T, and then its Process method is called.
        /// </summary>
        public void RegisterMessageType<T>() where T : IAutoProcessMessage {
            RegisterMessageHandle(GetMessageName<T>(), DeserializeHandle<T>);
        }

        public void RegisterMessageType<T>(string name) where T : IAutoProcessMessage {
            RegisterMessageHandle(name, DeserializeHandle<T>);
        }

        public void SetMessageHandleOverride(Action<string, Memory<byte>> action) {
            messageHandleOverride = action;
        }
        
        public void RemoveMessageHandleOverride() {
            messageHandleOverride = null;
        }
        
        public void RegisterMessageHandle<T>(Action<Memory<byte>> handle) {
            RegisterMessageHandle(GetMessageName<T>(), handle);
        }

        /// <summary>
        /// Removing and then re-adding keeps one handler from being registered twice under a name.
        /// Different handlers for the same name are combined, and all of them run.
        /// </summary>
        public void RegisterMessageHandle(string name, Action<Memory<byte>> handle) {
            if (messageHandles.ContainsKey(name))
            {
                messageHandles[name] -= handle;
                messageHandles[name] += handle;
            }
            else
                messageHandles.Add(name, handle);
        }

        public void RegisterPostFrameMessages(Action callback) {
            postFrameMessagesCallback += callback;
        }

        /// <summary>
        /// Subscribes this server to the connection's events; every later open, close, error and
        /// message arrives through these handlers.
        /// </summary>
        private void InitConnection(string name)
        {
            connection = NetworkManager.Instance.GetConnection(name);
            connection.OnOpen += OnOpenProcess;
            connection.OnClose += OnCloseProcess;
            connection.OnError += OnErrorProcess;
            connection.OnMessage += OnMessageProcess;
            connection.PostFrameMessages += PostFrameMessages;
            Connected = false;
        }

        private void DeserializeHandle<T>(Memory<byte> data) where T : IAutoProcessMessage
        {
            var reader = new MessagePackReader(data);
            MessagePackSerializer.Deserialize<T>(ref reader).Process();
        }

        private void OnOpenProcess(string data) {
            Connected = true;
            OnOpen?.Invoke();
        }

        private void OnCloseProcess(string reason) {
            Connected = false;
            LastError = string.Empty;
            OnClose?.Invoke();
        }

        private void OnErrorProcess(string error) {
            Connected = false;
            LastError = error;
            OnError?.Invoke();
        }

        /// <summary>
        /// Layout: float frame time followed by one message. If the time equals the last processed
        /// frame, the message runs now and is not buffered.
        /// </summary>
        private void OnTimeMessageProcess(Memory<byte> data) {
            var reader = new MessagePackReader(data);
            float time = reader.ReadSingle();
            // offset marks where the wrapped message starts, just after the float.
            int offset = (int)reader.Consumed;
            // 游戏帧已经超过了msg帧测量，将时戳后的信息直接解包
            if (Math.Abs(time - processedTime) < float.Epsilon)
            {
                OnMessageProcess(data.Slice(offset));
                return;
            }
            // Skip moves past exactly one message, so size - offset is that message's byte length.
            // For example, a 5-byte float32 followed by a 20-byte message gives offset 5, size 25,
            // and 20 bytes copied.
            reader.Skip();
            int size = (int)reader.Consumed;
            // The incoming memory is not kept. The message is copied into a rented buffer, which
            // ProcessTimeMessage disposes after running it.
            var copy = MemoryPool<byte>.Shared.Rent(size - offset);
            data.Slice(offset, size - offset).CopyTo(copy.Memory);
            // Messages with the same time share one list and keep their arrival order.
            if (!timeMessages.ContainsKey(time))
                timeMessages.Add(time, new List<IMemoryOwner<byte>>());
            timeMessages[time].Add(copy);
        }

        /// <summary>
        /// Layout: an array of complete messages. Each nested message is passed on as the slice
        /// from its start to the end of the data, and reader.Skip then moves past it. An exception
        /// from one message is logged, and the loop goes on to the next.
        /// </summary>
        private void OnBatchMessageProcess(Memory<byte> data) {
            var reader = new MessagePackReader(data);
            int count = reader.ReadArrayHeader();
            for (int i = 0; i < count; i++) {
                try
                {
                    OnMessageProcess(data.Slice((int)reader.Consumed));
                }
                catch(Exception e)
                {
                    Log.Exception(e);
                }
                reader.Skip();
            }
        }

        /// <summary>
        /// Frame layout: [name, ...]. Handlers receive the bytes that follow the name, so a
        /// handler's reader starts at the first argument. Unknown names are only logged.
        /// </summary>
        private void OnMessageProcess(Memory<byte> data) {
            var reader = new MessagePackReader(data);
            reader.ReadArrayHeader();
            string msgName = reader.ReadString();
            if (!messageHandles.ContainsKey(msgName))
                Log.Warning(nameof(OnlineServer), "Recieved an unknown message : {0}", msgName);
            else if (messageHandleOverride != null)
                messageHandleOverride(msgName, data.Slice((int)reader.Consumed));
            else
                ProcessMessage(msgName, data.Slice((int)reader.Consumed));
        }

        private void PostFrameMessages() {
            postFrameMessagesCallback?.Invoke();
        }

        /// <summary>
        /// Runs every buffered message whose time is at or before time, in ascending time order,
        /// and then drops those time slots.
        /// </summary>
        public void ProcessTimeMessage(float time) {
            int lastIndex = 0;
            foreach (var timeMessage in timeMessages) {
                if (timeMessage.Key > time)
                    break;
                ++lastIndex;
                // A message that throws is logged, and the rest of that time slot still runs;
                // every buffer is disposed.
                foreach (var message in timeMessage.Value) {
                    try {
                        OnMessageProcess(message.Memory);
                    }
                    catch(Exception e)
                    {
                        Log.Exception(e);
                    }
                    message.Dispose();
                }
            }
            // The handled slots are the first lastIndex entries, removed from the back so the
            // indices stay valid. With keys 1, 2 and 3 and time 2, lastIndex is 2, so index 1 and
            // then index 0 are removed.
            while (lastIndex-- > 0)
                timeMessages.RemoveAt(lastIndex);
            processedTime = time;
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an unregistered name;
        /// OnMessageProcess checks the name before calling this.
        /// </summary>
        public void ProcessMessage(string msgName, Memory<byte> data) {
            messageHandles[msgName](data);
        }

        public void SendRequest<T, U>(T request, Action<U> success, Action timeout) {
            // When not connected, timeout runs at once and nothing is queued.
            if (!Connected) {
                timeout.SafeInvoke();
                return;
            }
            // The pending entry is queued before the send, so its timeout runs if no reply comes
            // within four seconds.
            SendRequest(requestManager.CreateRequest(request, success, timeout));
        }

        public void SendRequest<T>(T request, Action success, Action timeout) {
            if (!Connected) {
                timeout.SafeInvoke();
                return;
            }
            SendRequest(requestManager.CreateRequest(request, success, timeout));
        }

        /// <summary>
        /// Writes [name, command], taking the name from INamedCommand or from the type's attribute.
        /// </summary>
        public void SendCommand<T>(T command) {
            connection.Send(command, Serialize);
        }

        public void SendRequest<T>(Request<T> request) {
            connection.Send(request, SerializeRequest);
        }

        /// <summary>
        /// Scratch space for UTF-8 message names, shared by both serializers. A name longer than
        /// 128 UTF-8 bytes makes GetBytes throw ArgumentException.
        /// </summary>
        private static readonly byte[] MessageNameBuffer = new byte[128];

        /// <summary>
        /// The name is written as raw UTF-8 string bytes. The writer is flushed before
        /// MessagePackSerializer appends the value to the same IBufferWriter, so the value lands
        /// after the header and name.
        /// </summary>
        private static void Serialize<T>(IBufferWriter<byte> writer, T value) {
            string msgName = GetMessageName(value);
            int length = Encoding.UTF8.GetBytes(msgName, 0, msgName.Length, MessageNameBuffer, 0);
            var msgpackWriter = new MessagePackWriter(writer);
            msgpackWriter.WriteArrayHeader(2);
            msgpackWriter.WriteString(new ReadOnlySpan<byte>(MessageNameBuffer, 0, length));
            msgpackWriter.Flush();
            MessagePackSerializer.Serialize(writer, value);
        }

        /// <summary>
        /// Writes ['request', [cookie, cmd, command]]. As in Serialize, the headers are flushed
        /// before the command value is appended to the same writer.
        /// </summary>
        private static void SerializeRequest<T>(IBufferWriter<byte> writer, Request<T> request) {
            string msgName = GetMessageName(request);
            int length = Encoding.UTF8.GetBytes(msgName, 0, msgName.Length, MessageNameBuffer, 0);
            var msgpackWriter = new MessagePackWriter(writer);
            msgpackWriter.WriteArrayHeader(2);
            msgpackWriter.WriteString(new ReadOnlySpan<byte>(MessageNameBuffer, 0, length));
            msgpackWriter.WriteArrayHeader(3);
            msgpackWriter.Write(request.cookie);
            length = Encoding.UTF8.GetBytes(request.cmd, 0, request.cmd.Length, MessageNameBuffer, 0);
            msgpackWriter.WriteString(new ReadOnlySpan<byte>(MessageNameBuffer, 0, length));
            msgpackWriter.Flush();
            MessagePackSerializer.Serialize(writer, request.command);
        }

        /// <summary>
        /// Per-type cache of attribute names, created on first use. A type without the attribute is
        /// not cached, and its lookup returns null.
        /// </summary>
        private static Dictionary<Type, string> RequestNames;

        private static string GetMessageName<T>()
        {
            if (RequestNames == null)
                RequestNames = new Dictionary<Type, string>();
            var t = typeof(T);
            if (!RequestNames.ContainsKey(t))
            {
                var attribute = Attribute.GetCustomAttribute(t, typeof(MessageNameAttribute));
                if (attribute == null)
                    return null;
                RequestNames.Add(t, (attribute as MessageNameAttribute).Name);
            }
            return RequestNames[t];
        }

        private static string GetMessageName<T>(T command) {
            // a named command carries its own name
            if (command is INamedCommand request)
                return request.Name;
            return GetMessageName<T>();
        }
    }

    /// <summary>
    /// Attribute read by GetMessageName to give a message type its wire name.
    /// </summary>
    public class MessageNameAttribute : Attribute
    {
        public string Name;

        public MessageNameAttribute(string name) {
            Name = name;
        }
    }
}
