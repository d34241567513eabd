// Stand-in for MongoDB, written for this project's tests: a console server on 127.0.0.1 that speaks the
// MongoDB wire protocol (OP_QUERY commands answered with OP_REPLY, OP_MSG with document sequences) and
// keeps its data in memory. Usage: MongoDB.StandIn [port [trace]]; port 27017 by default, "trace"
// prints every command received.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoDB.StandIn
{
    /// <summary>
    /// Accepts connections and turns wire messages into commands for the store.
    /// </summary>
    public static class Program
    {
        const int OpReply = 1;
        const int OpQuery = 2004;
        const int OpMsg = 2013;

        static readonly Store Store = new Store();
        static int _connections;
        static int _nextRequestId;
        static bool _trace;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
            _trace = args.Length > 1 && args[1] == "trace";
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("MongoDB stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                int id = Interlocked.Increment(ref _connections);
                new Thread(() => Serve(client, id)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client, int connectionId)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var header = new byte[16];
                    while (ReadExactly(stream, header))
                    {
                        int length = BitConverter.ToInt32(header, 0);
                        int requestId = BitConverter.ToInt32(header, 4);
                        int opCode = BitConverter.ToInt32(header, 12);
                        var body = new byte[length - 16];
                        if (!ReadExactly(stream, body)) break;
                        byte[] reply;
                        if (opCode == OpMsg) reply = Msg(body, requestId, connectionId);
                        else if (opCode == OpQuery) reply = Query(body, requestId, connectionId);
                        else
                        {
                            Console.WriteLine("Unsupported opcode " + opCode + "; closing connection " + connectionId);
                            break;
                        }
                        if (reply != null) stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (Exception e)
            {
                // An IOException means the client went away; anything else is reported and ends
                // only this connection.
                if (!(e is IOException)) Console.WriteLine("Connection " + connectionId + ": " + e);
            }
        }

        static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        /// <summary>
        /// OP_MSG: flag bits, then sections (kind 0: the command; kind 1: a named sequence of
        /// documents such as "documents" or "updates", added to the command as an array).
        /// </summary>
        static byte[] Msg(byte[] body, int requestId, int connectionId)
        {
            uint flags = BitConverter.ToUInt32(body, 0);
            int end = (flags & 1) != 0 ? body.Length - 4 : body.Length;
            int pos = 4;
            BsonDocument command = null;
            var sequences = new BsonDocument();
            while (pos < end)
            {
                byte kind = body[pos++];
                if (kind == 0)
                {
                    command = ReadDocument(body, ref pos);
                }
                else
                {
                    int sectionEnd = pos + BitConverter.ToInt32(body, pos);
                    pos += 4;
                    string identifier = ReadCString(body, ref pos);
                    var docs = new BsonArray();
                    while (pos < sectionEnd) docs.Add(ReadDocument(body, ref pos));
                    sequences[identifier] = docs;
                }
            }
            foreach (var e in sequences) command[e.Name] = e.Value;
            string db = command.GetValue("$db", "admin").AsString;
            if (_trace) Console.WriteLine("OP_MSG " + (sequences.ElementCount > 0 ? "(sequence " + string.Join(",", sequences.Names) + ") " : "") + command.ToJson());
            var reply = Store.Run(command, db, connectionId);
            if ((flags & 2) != 0) return null;
            var doc = reply.ToBson();
            var message = new MemoryStream();
            WriteHeader(message, 16 + 4 + 1 + doc.Length, requestId, OpMsg);
            message.Write(BitConverter.GetBytes(0), 0, 4);
            message.WriteByte(0);
            message.Write(doc, 0, doc.Length);
            return message.ToArray();
        }

        /// <summary>
        /// OP_QUERY, used by drivers for the first handshake: only commands on "db.$cmd" are
        /// served; the reply is an OP_REPLY holding one document.
        /// </summary>
        static byte[] Query(byte[] body, int requestId, int connectionId)
        {
            int pos = 4;
            string ns = ReadCString(body, ref pos);
            pos += 8;
            var query = ReadDocument(body, ref pos);
            BsonDocument reply;
            int responseFlags = 0;
            if (_trace) Console.WriteLine("OP_QUERY " + ns + " " + query.ToJson());
            if (ns.EndsWith(".$cmd"))
            {
                if (query.Contains("$query")) query = query["$query"].AsBsonDocument;
                reply = Store.Run(query, ns.Substring(0, ns.Length - 5), connectionId);
            }
            else
            {
                responseFlags = 2;
                reply = new BsonDocument { { "$err", "OP_QUERY on collections is not implemented by this stand-in; use commands" }, { "code", 352 } };
            }
            var doc = reply.ToBson();
            var message = new MemoryStream();
            WriteHeader(message, 16 + 20 + doc.Length, requestId, OpReply);
            message.Write(BitConverter.GetBytes(responseFlags), 0, 4);
            message.Write(BitConverter.GetBytes(0L), 0, 8);
            message.Write(BitConverter.GetBytes(0), 0, 4);
            message.Write(BitConverter.GetBytes(1), 0, 4);
            message.Write(doc, 0, doc.Length);
            return message.ToArray();
        }

        static void WriteHeader(Stream stream, int length, int responseTo, int opCode)
        {
            stream.Write(BitConverter.GetBytes(length), 0, 4);
            stream.Write(BitConverter.GetBytes(Interlocked.Increment(ref _nextRequestId)), 0, 4);
            stream.Write(BitConverter.GetBytes(responseTo), 0, 4);
            stream.Write(BitConverter.GetBytes(opCode), 0, 4);
        }

        static BsonDocument ReadDocument(byte[] buffer, ref int pos)
        {
            int length = BitConverter.ToInt32(buffer, pos);
            var doc = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(buffer, pos, length));
            pos += length;
            return doc;
        }

        static string ReadCString(byte[] buffer, ref int pos)
        {
            int zero = Array.IndexOf(buffer, (byte)0, pos);
            string s = Encoding.UTF8.GetString(buffer, pos, zero - pos);
            pos = zero + 1;
            return s;
        }
    }
}
