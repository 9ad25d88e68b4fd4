// A stand-in for a MongoDB server that cannot be installed here, for the program's runs and tests;
// keeps everything in memory. This file: the TCP listener, the wire protocol (OP_QUERY handshake,
// OP_MSG afterwards) and the command-line entry point.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

/// <summary>An in-memory MongoDB stand-in listening on 127.0.0.1.</summary>
public sealed class StandInServer : IDisposable
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    private readonly TcpListener _listener;
    private readonly Engine _engine;
    private readonly List<TcpClient> _clients = new();
    private volatile bool _stopped;
    private int _nextResponseId;

    private StandInServer(TcpListener listener, Engine engine)
    {
        _listener = listener;
        _engine = engine;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        engine.Port = Port;
    }

    /// <summary>The port it listens on (the one the OS chose when started with port 0).</summary>
    public int Port { get; }

    /// <summary>Starts listening on 127.0.0.1:port (0 = a free port); operations taking slowMs or more are logged as slow.</summary>
    public static StandInServer Start(int port = 0, int slowMs = 100)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var server = new StandInServer(listener, new Engine(slowMs));
        server._engine.Log("I", "NETWORK", 23016, "listener", "Waiting for connections", new BsonDocument { { "port", server.Port }, { "ssl", "off" } });
        new Thread(server.AcceptLoop) { IsBackground = true, Name = "MongoStandIn listener" }.Start();
        return server;
    }

    private void AcceptLoop()
    {
        while (!_stopped)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) when (_stopped) { return; }
            catch (SocketException) { continue; }
            client.NoDelay = true;
            lock (_clients) _clients.Add(client);
            new Thread(() => Serve(client)) { IsBackground = true, Name = "MongoStandIn connection" }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        var conn = _engine.NewConn(client.Client.RemoteEndPoint?.ToString() ?? "unknown");
        try
        {
            using var stream = client.GetStream();
            var header = new byte[16];
            while (!_stopped)
            {
                if (!ReadFully(stream, header, 4)) return;
                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                if (length < 16 || length > 48_000_000) return;
                var message = new byte[length];
                Array.Copy(header, message, 4);
                if (!ReadFully(stream, message, length - 4, 4)) return;
                Interlocked.Add(ref _engine.BytesIn, length);
                Interlocked.Increment(ref _engine.NumRequests);
                var requestId = BinaryPrimitives.ReadInt32LittleEndian(message.AsSpan(4));
                var opCode = BinaryPrimitives.ReadInt32LittleEndian(message.AsSpan(12));
                byte[]? response = opCode switch
                {
                    OpQuery => HandleQuery(message, requestId, conn),
                    OpMsg => HandleMsg(message, requestId, conn),
                    _ => throw new InvalidDataException("unsupported opcode " + opCode),
                };
                if (response is null) continue;
                stream.Write(response);
                Interlocked.Add(ref _engine.BytesOut, response.Length);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidDataException or FormatException or EndOfStreamException) { }
        finally
        {
            _engine.EndConn(conn);
            lock (_clients) _clients.Remove(client);
            client.Dispose();
        }
    }

    private static bool ReadFully(Stream stream, byte[] buffer, int count, int offset = 0)
    {
        var read = 0;
        while (read < count)
        {
            var n = stream.Read(buffer, offset + read, count - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    private static BsonDocument ReadDoc(byte[] buffer, ref int pos)
    {
        var len = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(pos));
        if (len < 5 || pos + len > buffer.Length) throw new InvalidDataException("bad document length");
        using var ms = new MemoryStream(buffer, pos, len, false);
        using var reader = new BsonBinaryReader(ms, new BsonBinaryReaderSettings { MaxDocumentSize = 48_000_000 });
        var doc = BsonSerializer.Deserialize<BsonDocument>(reader);
        pos += len;
        return doc;
    }

    private static string ReadCString(byte[] buffer, ref int pos)
    {
        var end = Array.IndexOf(buffer, (byte)0, pos);
        if (end < 0) throw new InvalidDataException("unterminated string");
        var s = Encoding.UTF8.GetString(buffer, pos, end - pos);
        pos = end + 1;
        return s;
    }

    private static byte[] Bson(BsonDocument doc)
    {
        using var ms = new MemoryStream();
        using (var writer = new BsonBinaryWriter(ms, new BsonBinaryWriterSettings { MaxDocumentSize = 48_000_000 }))
            BsonSerializer.Serialize(writer, doc);
        return ms.ToArray();
    }

    /// <summary>The legacy OP_QUERY the drivers use for the first handshake.</summary>
    private byte[] HandleQuery(byte[] msg, int requestId, Conn conn)
    {
        var pos = 20;
        var fullName = ReadCString(msg, ref pos);
        pos += 8;   // numberToSkip, numberToReturn
        var query = ReadDoc(msg, ref pos);
        if (query.GetValue("$query", BsonNull.Value) is BsonDocument inner) query = inner;
        var db = fullName.Split('.')[0];
        BsonDocument reply;
        if (!fullName.EndsWith(".$cmd", StringComparison.Ordinal))
            reply = new BsonDocument { { "$err", "OP_QUERY is no longer supported" }, { "code", 5739101 }, { "ok", 0.0 } };
        else
        {
            query["$db"] = db;
            reply = _engine.Execute(query, conn);
        }
        var body = Bson(reply);
        var response = new byte[16 + 20 + body.Length];
        WriteHeader(response, requestId, OpReply);
        // responseFlags 0, cursorID 0, startingFrom 0, numberReturned 1
        BinaryPrimitives.WriteInt32LittleEndian(response.AsSpan(32), 1);
        body.CopyTo(response, 36);
        return response;
    }

    /// <summary>OP_MSG: a body section (kind 0) and document sequences (kind 1) folded into it.</summary>
    private byte[]? HandleMsg(byte[] msg, int requestId, Conn conn)
    {
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(msg.AsSpan(16));
        var checksum = (flags & 1) != 0;
        var moreToCome = (flags & 2) != 0;
        // The checksum flag only drops the last four bytes. The checksum itself is never checked,
        // while a real server rejects a message whose checksum does not match. Replies here never
        // carry a checksum.
        var end = msg.Length - (checksum ? 4 : 0);
        var pos = 20;
        BsonDocument? body = null;
        var sequences = new List<(string, BsonArray)>();
        while (pos < end)
        {
            var kind = msg[pos++];
            if (kind == 0) body = ReadDoc(msg, ref pos);
            else if (kind == 1)
            {
                var start = pos;
                var size = BinaryPrimitives.ReadInt32LittleEndian(msg.AsSpan(pos));
                pos += 4;
                var id = ReadCString(msg, ref pos);
                var docs = new BsonArray();
                while (pos < start + size) docs.Add(ReadDoc(msg, ref pos));
                sequences.Add((id, docs));
            }
            else throw new InvalidDataException("unknown section kind " + kind);
        }
        if (body is null) throw new InvalidDataException("OP_MSG without a body");
        foreach (var (id, docs) in sequences) body[id] = docs;
        var reply = _engine.Execute(body, conn);
        if (moreToCome) return null;
        var bytes = Bson(reply);
        var response = new byte[16 + 4 + 1 + bytes.Length];
        WriteHeader(response, requestId, OpMsg);
        response[20] = 0;
        bytes.CopyTo(response, 21);
        return response;
    }

    private void WriteHeader(byte[] response, int responseTo, int opCode)
    {
        BinaryPrimitives.WriteInt32LittleEndian(response, response.Length);
        BinaryPrimitives.WriteInt32LittleEndian(response.AsSpan(4), Interlocked.Increment(ref _nextResponseId));
        BinaryPrimitives.WriteInt32LittleEndian(response.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(response.AsSpan(12), opCode);
    }

    /// <summary>Stops listening and closes every connection.</summary>
    public void Dispose()
    {
        if (_stopped) return;
        _stopped = true;
        _listener.Stop();
        lock (_clients)
        {
            foreach (var c in _clients) c.Dispose();
            _clients.Clear();
        }
    }
}

public static class Program
{
    /// <summary>dotnet run --project stubs/MongoStandIn -- --port 27017 [--slowms 100]</summary>
    public static int Main(string[] args)
    {
        int port = 27017, slowMs = 100;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // Only --port and --slowms are understood. Any other option mongod accepts, such
                // as --dbpath or --bind_ip, prints the usage line and exits with code 2.
                case "--port" when i + 1 < args.Length:
                    port = int.Parse(args[++i]);
                    break;
                case "--slowms" when i + 1 < args.Length:
                    slowMs = int.Parse(args[++i]);
                    break;
                default:
                    Console.Error.WriteLine("usage: MongoStandIn [--port 27017] [--slowms 100]");
                    return 2;
            }
        }
        StandInServer server;
        try { server = StandInServer.Start(port, slowMs); }
        catch (SocketException e)
        {
            Console.Error.WriteLine($"MongoStandIn cannot listen on 127.0.0.1:{port}: {e.Message}");
            return 1;
        }
        Console.WriteLine($"MongoStandIn listening on 127.0.0.1:{server.Port}");
        using var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            done.Set();
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
        done.Wait();
        server.Dispose();
        return 0;
    }
}
