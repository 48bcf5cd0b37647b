// Stand-in for the MongoDB server: a small wire-protocol server on 127.0.0.1 that keeps its
// documents in memory, per database and collection. It answers the handshake (OP_QUERY) and the
// OP_MSG commands hello/isMaster, insert, find (flat filter of equality and $ne, sort, limit),
// update (replace, upsert) and delete; any other command gets an error.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn
{
    public static class MongoServer
    {
        private static readonly Dictionary<string, List<BsonDocument>> collections = new Dictionary<string, List<BsonDocument>>();
        private static TcpListener listener;
        private static int connectionId;

        /// <summary>Starts the server on the port of a mongodb:// connection string, once per process.</summary>
        public static void Start(string connectionString)
        {
            lock (collections)
            {
                if (listener != null) return;
                listener = new TcpListener(IPAddress.Loopback, new System.Uri(connectionString).Port);
                listener.Start();
            }
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => serve(client));
                }
            });
        }

        private static void serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new BinaryReader(stream);
                var writer = new BinaryWriter(stream);
                while (true)
                {
                    int length;
                    try { length = reader.ReadInt32(); }
                    catch (EndOfStreamException) { return; }
                    var requestId = reader.ReadInt32();
                    reader.ReadInt32();
                    var opCode = reader.ReadInt32();
                    var body = new BinaryReader(new MemoryStream(reader.ReadBytes(length - 16)));
                    var reply = new MemoryStream();
                    var replyWriter = new BinaryWriter(reply);
                    if (opCode == 2004)
                    {
                        body.ReadInt32();
                        readCString(body);
                        body.ReadInt32();
                        body.ReadInt32();
                        replyWriter.Write(0);
                        replyWriter.Write(0L);
                        replyWriter.Write(0);
                        replyWriter.Write(1);
                        replyWriter.Write(run(readDocument(body), new Dictionary<string, BsonArray>()).ToBson());
                    }
                    else
                    {
                        var moreToCome = (body.ReadInt32() & 2) != 0;
                        BsonDocument command = null;
                        var sequences = new Dictionary<string, BsonArray>();
                        while (body.BaseStream.Position < body.BaseStream.Length)
                        {
                            if (body.ReadByte() == 0) { command = readDocument(body); continue; }
                            var end = body.BaseStream.Position + body.ReadInt32();
                            var documents = sequences[readCString(body)] = new BsonArray();
                            while (body.BaseStream.Position < end) documents.Add(readDocument(body));
                        }
                        var result = run(command, sequences);
                        if (moreToCome) continue;
                        replyWriter.Write(0);
                        replyWriter.Write((byte)0);
                        replyWriter.Write(result.ToBson());
                    }
                    writer.Write((int)reply.Length + 16);
                    writer.Write(requestId);
                    writer.Write(requestId);
                    writer.Write(opCode == 2004 ? 1 : 2013);
                    writer.Write(reply.ToArray());
                    writer.Flush();
                }
            }
        }

        private static string readCString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            for (var b = reader.ReadByte(); b != 0; b = reader.ReadByte()) bytes.Add(b);
            return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static BsonDocument readDocument(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            reader.BaseStream.Position -= 4;
            return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(length));
        }

        private static BsonDocument run(BsonDocument command, Dictionary<string, BsonArray> sequences)
        {
            var name = command.GetElement(0).Name;
            foreach (var sequence in sequences) command[sequence.Key] = sequence.Value;
            lock (collections)
            {
                if (name == "hello" || name == "isMaster" || name == "ismaster")
                    return new BsonDocument
                    {
                        { "ok", 1 }, { "ismaster", true }, { "helloOk", true }, { "maxWireVersion", 17 }, { "minWireVersion", 0 },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                        { "localTime", System.DateTime.UtcNow }, { "connectionId", ++connectionId }
                    };
                var ns = command["$db"].AsString + "." + command[0];
                if (!collections.TryGetValue(ns, out var documents)) documents = collections[ns] = new List<BsonDocument>();
                switch (name)
                {
                    case "insert":
                        documents.AddRange(command["documents"].AsBsonArray.Select(p => p.AsBsonDocument));
                        return new BsonDocument { { "n", command["documents"].AsBsonArray.Count }, { "ok", 1 } };
                    case "find":
                        // An array field is compared as a whole here, whereas MongoDB also matches
                        // a filter value that equals one of the array's elements.
                        IEnumerable<BsonDocument> found = documents.Where(p => matches(p, command.GetValue("filter", new BsonDocument()).AsBsonDocument));
                        if (command.Contains("sort"))
                            foreach (var key in command["sort"].AsBsonDocument.Reverse())
                                found = found.OrderBy(p => p.GetValue(key.Name, BsonNull.Value), Comparer<BsonValue>.Create((a, b) => a.CompareTo(b) * key.Value.ToInt32()));
                        if (command.GetValue("limit", 0).ToInt32() > 0) found = found.Take(command["limit"].ToInt32());
                        // Every match is sent in the first batch with cursor id 0, so no getMore
                        // follows; MongoDB caps a first batch at 101 documents by default and
                        // keeps a cursor open for the rest.
                        return new BsonDocument
                        {
                            { "cursor", new BsonDocument { { "firstBatch", new BsonArray(found.ToList()) }, { "id", 0L }, { "ns", ns } } }, { "ok", 1 }
                        };
                    case "update":
                        int matched = 0, modified = 0;
                        var upserted = new BsonArray();
                        foreach (var update in command["updates"].AsBsonArray.Select(p => p.AsBsonDocument))
                        {
                            // Only the first match of each update is changed, even with multi set,
                            // where MongoDB changes every match.
                            var index = documents.FindIndex(p => matches(p, update["q"].AsBsonDocument));
                            if (index >= 0)
                            {
                                matched++;
                                // nModified counts every match, while MongoDB leaves out matches
                                // whose content was already equal.
                                modified++;
                                // u is stored as the new document as it stands; MongoDB would
                                // instead apply update operators such as $set when u holds them.
                                documents[index] = update["u"].AsBsonDocument;
                            }
                            else if (update.GetValue("upsert", false).ToBoolean())
                            {
                                var document = update["u"].AsBsonDocument;
                                if (!document.Contains("_id")) document.InsertAt(0, new BsonElement("_id", update["q"]["_id"]));
                                documents.Add(document);
                                upserted.Add(new BsonDocument { { "index", upserted.Count + matched }, { "_id", document["_id"] } });
                            }
                        }
                        var result = new BsonDocument { { "n", matched + upserted.Count }, { "nModified", modified }, { "ok", 1 } };
                        if (upserted.Count > 0) result["upserted"] = upserted;
                        return result;
                    case "delete":
                        var removed = 0;
                        foreach (var delete in command["deletes"].AsBsonArray.Select(p => p.AsBsonDocument))
                        {
                            var matching = documents.Where(p => matches(p, delete["q"].AsBsonDocument)).ToList();
                            foreach (var document in delete["limit"].ToInt32() == 1 ? matching.Take(1) : matching)
                            {
                                documents.Remove(document);
                                removed++;
                            }
                        }
                        return new BsonDocument { { "n", removed }, { "ok", 1 } };
                    default:
                        return new BsonDocument { { "ok", 0 }, { "errmsg", "no such command: " + name }, { "code", 59 } };
                }
            }
        }

        private static bool matches(BsonDocument document, BsonDocument filter)
        {
            return filter.All(condition =>
            {
                var value = document.GetValue(condition.Name, BsonNull.Value);
                return condition.Value is BsonDocument operators && operators.Contains("$ne")
                    ? value.CompareTo(operators["$ne"]) != 0
                    : value.CompareTo(condition.Value) == 0;
            });
        }
    }
}
