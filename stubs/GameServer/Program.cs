// Stand-in for the game server, which can't be had. It speaks the client's frame protocol
// (NetworkConnection: magic 0x5A4D, 4-byte timestamp, 4-byte body length, big-endian; body is
// MessagePack [name, payload]) on 127.0.0.1. It answers "request" frames with
// ["reply", [cookie, cmd, value]] (auth gives a token made from the account; login succeeds only
// with that account's token), prints every frame it receives as one JSON line on stdout, and after a successful login sends the messages of a
// JSON-lines file (each line [name, payload]) as MessagePack.
// Usage: GameServer <port> [messages.jsonl]   (port 0 picks a free one; the port goes to stderr)
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MessagePack;

static class GameServer
{
    const ushort Magic = 0x5A4D;
    const int MaxBody = 262144;
    static readonly object StdoutLock = new object();
    static string messagesFile;

    static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: GameServer <port> [messages.jsonl]");
            return 2;
        }
        messagesFile = args.Length > 1 ? args[1] : null;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.Error.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    public static string TokenFor(string account)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("token:" + account));
        return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    static void Serve(TcpClient client)
    {
        Console.Error.WriteLine("client connected " + client.Client.RemoteEndPoint);
        var stream = client.GetStream();
        var head = new byte[10];
        try
        {
            while (true)
            {
                if (!ReadExactly(stream, head)) break;
                if (BinaryPrimitives.ReadUInt16BigEndian(head) != Magic)
                {
                    Console.Error.WriteLine("bad magic, closing");
                    break;
                }
                var length = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(6));
                if (length > MaxBody)
                {
                    Console.Error.WriteLine("body too large (" + length + "), closing");
                    break;
                }
                var body = new byte[length];
                if (!ReadExactly(stream, body)) break;
                Handle(stream, body);
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("client error: " + e.Message);
        }
        client.Close();
        Console.Error.WriteLine("client closed");
    }

    static bool ReadExactly(Stream stream, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    static void Handle(Stream stream, byte[] body)
    {
        if (body.Length == 0)
        {
            Print("null");
            return;
        }
        Print(MessagePackSerializer.ConvertToJson(body));
        if (MessagePackSerializer.Deserialize<object>(body) is not object[] msg || msg.Length < 2
            || !"request".Equals(msg[0]) || msg[1] is not object[] req || req.Length < 3)
            return;
        var cookie = Convert.ToInt32(req[0]);
        var cmd = req[1] as string;
        var command = req[2];
        bool loggedIn = false;
        var writer = new ArrayBufferWriter<byte>();
        var w = new MessagePackWriter(writer);
        w.WriteArrayHeader(2);
        w.Write("reply");
        w.WriteArrayHeader(3);
        w.Write(cookie);
        w.Write(cmd);
        switch (cmd?.ToLowerInvariant())
        {
            case "auth":
                var account = Field(command, 0) as string;
                if (account == null) w.WriteNil();
                else w.Write(TokenFor(account));
                break;
            case "login":
                var acc = Field(command, 0) as string;
                var token = Field(command, 4) as string;
                loggedIn = acc != null && token == TokenFor(acc);
                var reason = loggedIn ? null : (acc == null ? "no account" : "bad token");
                w.WriteArrayHeader(3);
                w.Write(loggedIn); w.Write(reason); w.Write(loggedIn ? acc : null);
                break;
            default:
                // An unknown request gets a nil value: the client's sign of a server-side error.
                w.WriteNil();
                break;
        }
        w.Flush();
        SendFrame(stream, writer.WrittenSpan.ToArray());
        if (loggedIn && messagesFile != null)
            SendMessagesFile(stream);
    }

    // Reads a field of a command, sent as an array, by position.
    static object Field(object command, int index)
    {
        if (command is object[] arr && arr.Length > index)
            return arr[index];
        return null;
    }

    static void SendMessagesFile(Stream stream)
    {
        foreach (var line in File.ReadLines(messagesFile))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            SendFrame(stream, MessagePackSerializer.ConvertFromJson(line));
        }
        Console.Error.WriteLine("sent " + messagesFile);
    }

    static readonly DateTime Started = DateTime.UtcNow;

    static void SendFrame(Stream stream, byte[] body)
    {
        var frame = new byte[10 + body.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, Magic);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(2), (uint)(DateTime.UtcNow - Started).TotalMilliseconds);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(6), (uint)body.Length);
        body.CopyTo(frame, 10);
        lock (stream)
            stream.Write(frame, 0, frame.Length);
    }

    static void Print(string json)
    {
        lock (StdoutLock)
        {
            Console.Out.WriteLine(json);
            Console.Out.Flush();
        }
    }
}
