// Stand-in for a MongoDB server (none runs here): speaks the wire protocol that MongoDB.Driver 3.14
// uses. The handshake comes as OP_QUERY (answered with OP_REPLY), every later command as OP_MSG.
// It answers hello/isMaster, ping, buildInfo, insert, find (top-level equality filter, limit),
// delete (the same filter, limit 0 or 1) and endSessions, keeping documents in memory by database
// and collection; any other command answers ok: 0.
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace Stubs.Hosts;

public sealed class MongoStandIn : IDisposable
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    private readonly TcpListener listener;
    private readonly Dictionary<string, List<BsonDocument>> collections = new();
    private int lastId;

    public MongoStandIn(string host, int port)
    {
        listener = new TcpListener(IPAddress.Parse(host), port);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public MongoStandIn Start()
    {
        listener.Start();
        _ = Accept();
        return this;
    }

    public void Dispose() => listener.Stop();

    private async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Serve(client, Interlocked.Increment(ref lastId));
        }
    }

    private async Task Serve(TcpClient client, int connectionId)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            var header = new byte[16];
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                await stream.ReadExactlyAsync(body);
                int requestId = BitConverter.ToInt32(header, 4), opCode = BitConverter.ToInt32(header, 12);
                var reply = opCode switch
                {
                    OpQuery => Reply(requestId, OpReply, [.. new byte[4], .. BitConverter.GetBytes(0L), .. new byte[4], .. BitConverter.GetBytes(1), .. Run(ReadQuery(body), connectionId).ToBson()]),
                    OpMsg => Reply(requestId, OpMsg, [.. new byte[4], 0, .. Run(ReadMsg(body), connectionId).ToBson()]),
                    _ => throw new NotSupportedException($"opCode {opCode}")
                };
                await stream.WriteAsync(reply);
            }
        }
        catch (Exception)
        {
            // The client closed the connection or sent what this stand-in does not speak.
        }
    }

    private byte[] Reply(int responseTo, int opCode, byte[] body) =>
        [.. BitConverter.GetBytes(body.Length + 16), .. BitConverter.GetBytes(Interlocked.Increment(ref lastId)), .. BitConverter.GetBytes(responseTo), .. BitConverter.GetBytes(opCode), .. body];

    /// <summary>
    /// OP_QUERY: flags, full collection name, skip, return count, then the command document.
    /// </summary>
    private static BsonDocument ReadQuery(byte[] body)
    {
        var position = Array.IndexOf(body, (byte)0, 4) + 1 + 8;
        var command = ReadDocument(body, ref position);
        command["$db"] = System.Text.Encoding.UTF8.GetString(body, 4, Array.IndexOf(body, (byte)'.', 4) - 4);
        return command;
    }

    /// <summary>
    /// OP_MSG: flags, then sections: kind 0 is the command, kind 1 a named sequence of documents
    /// that joins the command as an array.
    /// </summary>
    private static BsonDocument ReadMsg(byte[] body)
    {
        var end = body.Length - ((BitConverter.ToInt32(body, 0) & 1) == 1 ? 4 : 0);
        var position = 4;
        BsonDocument command = null;
        var sequences = new Dictionary<string, BsonArray>();
        while (position < end)
        {
            if (body[position++] == 0)
            {
                command = ReadDocument(body, ref position);
                continue;
            }
            var sectionEnd = position + BitConverter.ToInt32(body, position);
            var nameEnd = Array.IndexOf(body, (byte)0, position + 4);
            var name = System.Text.Encoding.UTF8.GetString(body, position + 4, nameEnd - position - 4);
            position = nameEnd + 1;
            var documents = new BsonArray();
            while (position < sectionEnd) documents.Add(ReadDocument(body, ref position));
            sequences[name] = documents;
        }
        foreach (var sequence in sequences) command![sequence.Key] = sequence.Value;
        return command!;
    }

    private static BsonDocument ReadDocument(byte[] body, ref int position)
    {
        var length = BitConverter.ToInt32(body, position);
        var document = BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(position, length).ToArray());
        position += length;
        return document;
    }

    private BsonDocument Run(BsonDocument command, int connectionId)
    {
        var name = command.GetElement(0).Name;
        var ok = new BsonDocument("ok", 1.0);
        switch (name.ToLowerInvariant())
        {
            case "hello":
            case "ismaster":
                return new BsonDocument
                {
                    { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                    { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connectionId },
                    { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "ok", 1.0 }
                };
            case "ping":
            case "endsessions":
                return ok;
            case "buildinfo":
                return new BsonDocument { { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } }, { "ok", 1.0 } };
        }
        var key = $"{command["$db"]}.{command[0]}";
        lock (collections)
        {
            if (!collections.TryGetValue(key, out var collection)) collections[key] = collection = new List<BsonDocument>();
            switch (name)
            {
                case "insert":
                    var documents = command["documents"].AsBsonArray.Select(d => d.AsBsonDocument).ToList();
                    // Documents are kept as sent: no _id is added and a repeated _id is accepted,
                    // where MongoDB adds a missing _id and rejects a duplicate key.
                    collection.AddRange(documents);
                    return ok.Add("n", documents.Count);
                case "find":
                    // Sort, skip and projection are ignored here, and every match comes in
                    // firstBatch with cursor id 0. MongoDB applies them and can hand out later
                    // batches through getMore.
                    var found = collection.Where(d => Matches(d, command.GetValue("filter", new BsonDocument()).AsBsonDocument));
                    var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
                    return new BsonDocument
                    {
                        { "cursor", new BsonDocument { { "firstBatch", new BsonArray(limit > 0 ? found.Take(limit) : found) }, { "id", 0L }, { "ns", key } } },
                        { "ok", 1.0 }
                    };
                case "delete":
                    var deleted = 0;
                    foreach (var delete in command["deletes"].AsBsonArray.Select(d => d.AsBsonDocument))
                    {
                        var matching = collection.Where(d => Matches(d, delete["q"].AsBsonDocument));
                        foreach (var document in (delete.GetValue("limit", 0).ToInt32() == 1 ? matching.Take(1) : matching).ToList())
                        {
                            collection.Remove(document);
                            deleted++;
                        }
                    }
                    return ok.Add("n", deleted);
            }
        }
        return new BsonDocument { { "ok", 0.0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 }, { "codeName", "CommandNotFound" } };
    }

    /// <summary>
    /// Only exact top-level equality: a filter value such as { $gt: 5 } is compared as a literal
    /// document, and an array field does not match one of its elements. MongoDB evaluates operators
    /// and matches array elements.
    /// </summary>
    private static bool Matches(BsonDocument document, BsonDocument filter) =>
        filter.All(condition => document.TryGetValue(condition.Name, out var value) && value.Equals(condition.Value));
}
