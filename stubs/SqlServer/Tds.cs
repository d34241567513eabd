// Stand-in for SQL Server written for this project's tests: the TDS side. It listens on 127.0.0.1,
// answers prelogin (no encryption) and login7, and takes SQL batches, RPC calls (sp_executesql and
// stored procedures), transaction requests, bulk loads and MARS (SMUX) sessions. The statements
// themselves run in Engine.cs on SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>Column types the stand-in sends.</summary>
    public enum Kind { Int, BigInt, Bit, Float, Decimal, DateTime, Guid, NVarChar, NVarCharMax, VarBinary, VarBinaryMax }

    /// <summary>A result-set column.</summary>
    public class Col
    {
        public string Name;
        public Kind Kind;
        public byte Scale;
        public bool Identity;
    }

    /// <summary>A result set, fully read.</summary>
    public class ResultSet
    {
        public List<Col> Cols = new List<Col>();
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>An error raised by a statement, sent as an ERROR token.</summary>
    public class SqlError : Exception
    {
        public int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    /// <summary>A typed value read from the wire (RPC parameter, bulk row).</summary>
    public class TypeInfo
    {
        public byte Type;
        public int MaxLen;
        public byte Prec, Scale;
        public bool Plp, Long;
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            Engine.SqlDir = args.Length > 1 ? args[1] : FindSqlDir();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", schema from " + Engine.SqlDir);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Connection(client).Run()) { IsBackground = true }.Start();
            }
        }

        static string FindSqlDir()
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "Ixretix.DataAccess", "sql");
                if (Directory.Exists(p)) return p;
            }
            return Path.Combine(Directory.GetCurrentDirectory(), "Ixretix.DataAccess", "sql");
        }
    }

    /// <summary>One client connection: framing, MARS channels and message dispatch.</summary>
    public class Connection
    {
        class Channel { public MemoryStream Buf = new MemoryStream(); public byte Type; public bool Reset; public uint SendSeq, Received; }

        readonly TcpClient client;
        readonly Stream stream;
        readonly Session session = new Session();
        readonly Dictionary<ushort, Channel> channels = new Dictionary<ushort, Channel>();
        readonly Channel physical = new Channel();
        int packetSize = 4096;

        public Connection(TcpClient c) { client = c; stream = c.GetStream(); }

        public void Run()
        {
            try
            {
                while (true)
                {
                    int first = stream.ReadByte();
                    if (first < 0) break;
                    if (first == 0x53)
                    {
                        byte[] h = ReadExact(15);
                        byte flags = h[0];
                        ushort sid = BitConverter.ToUInt16(h, 1);
                        int len = BitConverter.ToInt32(h, 3);
                        byte[] data = ReadExact(len - 16);
                        if (flags == 0x01) channels[sid] = new Channel();
                        else if (flags == 0x04) channels.Remove(sid);
                        else if (flags == 0x08 && channels.TryGetValue(sid, out Channel ch))
                        {
                            ch.Received++;
                            SendSmux(sid, ch, 0x02, Array.Empty<byte>());
                            Packet(ch, sid, data);
                        }
                    }
                    else
                    {
                        byte[] rest = ReadExact(7);
                        byte[] all = new byte[(rest[1] << 8) | rest[2]];
                        all[0] = (byte)first;
                        Array.Copy(rest, 0, all, 1, 7);
                        Array.Copy(ReadExact(all.Length - 8), 0, all, 8, all.Length - 8);
                        Packet(physical, null, all);
                    }
                }
            }
            catch (IOException) { }
            catch (Exception e) { Console.WriteLine("connection: " + e); }
            finally
            {
                session.Close();
                client.Close();
            }
        }

        byte[] ReadExact(int n)
        {
            byte[] b = new byte[n];
            int o = 0;
            while (o < n)
            {
                int r = stream.Read(b, o, n - o);
                if (r <= 0) throw new IOException("closed");
                o += r;
            }
            return b;
        }

        void Packet(Channel ch, ushort? sid, byte[] p)
        {
            if (ch.Buf.Length == 0) { ch.Type = p[0]; ch.Reset = (p[1] & 0x18) != 0; }
            ch.Buf.Write(p, 8, p.Length - 8);
            if ((p[1] & 0x01) == 0) return;
            byte[] msg = ch.Buf.ToArray();
            ch.Buf.SetLength(0);
            var w = new TokenWriter();
            if (ch.Reset)
            {
                session.Reset();
                w.EnvChange(18, new byte[0], new byte[0]);
            }
            try
            {
                Dispatch(ch.Type, msg, w);
            }
            catch (Exception e)
            {
                SqlError se = Engine.Map(e);
                w.Error(se.Number, se.Message);
                w.Done(0xFD, 0x02, 0);
            }
            Send(ch, sid, w.ToArray());
        }

        void Dispatch(byte type, byte[] msg, TokenWriter w)
        {
            switch (type)
            {
                case 18: PreLogin(msg, w); break;
                case 16: Login(msg, w); break;
                case 1:
                    {
                        int skip = BitConverter.ToInt32(msg, 0);
                        string sql = Encoding.Unicode.GetString(msg, skip, msg.Length - skip);
                        session.RunBatch(sql, null, w, false);
                        break;
                    }
                case 3: Rpc(msg, w); break;
                case 7: BulkLoad(msg, w); break;
                case 14: Transaction(msg, w); break;
                case 6: w.Done(0xFD, 0x20, 0); break;
                default: throw new SqlError(50000, "Unsupported TDS message " + type);
            }
        }

        void PreLogin(byte[] msg, TokenWriter w)
        {
            byte mars = 0;
            for (int i = 0; msg[i] != 0xFF; i += 5)
                if (msg[i] == 4) mars = msg[(msg[i + 1] << 8) | msg[i + 2]];
            byte[][] opts = { new byte[] { 13, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { mars } };
            int offset = opts.Length * 5 + 1;
            var head = new MemoryStream();
            var body = new MemoryStream();
            for (int i = 0; i < opts.Length; i++)
            {
                head.WriteByte((byte)i);
                head.WriteByte((byte)(offset >> 8)); head.WriteByte((byte)offset);
                head.WriteByte((byte)(opts[i].Length >> 8)); head.WriteByte((byte)opts[i].Length);
                body.Write(opts[i], 0, opts[i].Length);
                offset += opts[i].Length;
            }
            head.WriteByte(0xFF);
            w.Raw(head.ToArray());
            w.Raw(body.ToArray());
        }

        void Login(byte[] msg, TokenWriter w)
        {
            packetSize = Math.Max(512, BitConverter.ToInt32(msg, 8));
            int dbOff = BitConverter.ToUInt16(msg, 68), dbLen = BitConverter.ToUInt16(msg, 70);
            string db = dbLen > 0 ? Encoding.Unicode.GetString(msg, dbOff, dbLen * 2) : "master";
            session.Use(db);
            w.EnvChange(1, db, "master");
            w.EnvChange(7, TokenWriter.Collation, new byte[0]);
            w.EnvChange(2, "us_english", "");
            var ack = new MemoryStream();
            ack.WriteByte(1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            byte[] name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            ack.WriteByte((byte)(name.Length / 2));
            ack.Write(name, 0, name.Length);
            ack.Write(new byte[] { 13, 0, 0x07, 0xD0 }, 0, 4);
            w.Token(0xAD, ack.ToArray());
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.Done(0xFD, 0, 0);
        }

        void Rpc(byte[] msg, TokenWriter w)
        {
            var r = new BinaryReader(new MemoryStream(msg));
            r.ReadBytes(r.ReadInt32() - 4);
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                ushort nameLen = r.ReadUInt16();
                string proc = nameLen == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLen * 2));
                r.ReadUInt16();
                var pars = new List<Param>();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    byte b = r.ReadByte();
                    if (b == 0x80 || b == 0xFF) break;
                    r.BaseStream.Position--;
                    string pname = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    byte status = r.ReadByte();
                    TypeInfo ti = Wire.ReadTypeInfo(r);
                    pars.Add(new Param { Name = pname, Output = (status & 1) != 0, Type = ti, Value = Wire.ReadValue(r, ti) });
                }
                session.RunRpc(proc, pars, w);
            }
        }

        void BulkLoad(byte[] msg, TokenWriter w)
        {
            var r = new BinaryReader(new MemoryStream(msg));
            if (r.ReadByte() != 0x81) throw new SqlError(4804, "Bulk load: no column metadata");
            int n = r.ReadUInt16();
            var types = new TypeInfo[n];
            var names = new string[n];
            for (int i = 0; i < n; i++)
            {
                r.ReadUInt32(); r.ReadUInt16();
                types[i] = Wire.ReadTypeInfo(r);
                if (types[i].Long) r.ReadBytes(r.ReadByte() * 2);
                names[i] = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            }
            var rows = new List<object[]>();
            while (r.BaseStream.Position < r.BaseStream.Length && r.ReadByte() == 0xD1)
            {
                var row = new object[n];
                for (int i = 0; i < n; i++) row[i] = Wire.ReadValue(r, types[i]);
                rows.Add(row);
            }
            session.BulkInsert(names, rows, w);
        }

        void Transaction(byte[] msg, TokenWriter w)
        {
            int skip = BitConverter.ToInt32(msg, 0);
            ushort req = BitConverter.ToUInt16(msg, skip);
            byte[] id = BitConverter.GetBytes((long)session.Id);
            if (req == 5) { session.Transaction("BEGIN"); w.EnvChange(8, id, new byte[0]); }
            else if (req == 7) { session.Transaction("COMMIT"); w.EnvChange(9, new byte[0], id); }
            else if (req == 8) { session.Transaction("ROLLBACK"); w.EnvChange(10, new byte[0], id); }
            w.Done(0xFD, 0, 0);
        }

        void Send(Channel ch, ushort? sid, byte[] data)
        {
            int max = packetSize - 8, id = 1, o = 0;
            do
            {
                int n = Math.Min(max, data.Length - o);
                byte[] p = new byte[n + 8];
                p[0] = 4;
                p[1] = (byte)(o + n >= data.Length ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
                p[4] = 0; p[5] = 0x34; p[6] = (byte)id++; p[7] = 0;
                Array.Copy(data, o, p, 8, n);
                o += n;
                if (sid == null) stream.Write(p, 0, p.Length);
                else SendSmux(sid.Value, ch, 0x08, p);
            } while (o < data.Length);
            stream.Flush();
        }

        void SendSmux(ushort sid, Channel ch, byte flags, byte[] payload)
        {
            byte[] h = new byte[16 + payload.Length];
            h[0] = 0x53; h[1] = flags;
            BitConverter.GetBytes(sid).CopyTo(h, 2);
            BitConverter.GetBytes(h.Length).CopyTo(h, 4);
            BitConverter.GetBytes(flags == 0x08 ? ch.SendSeq++ : ch.SendSeq).CopyTo(h, 8);
            BitConverter.GetBytes(ch.Received + 4).CopyTo(h, 12);
            payload.CopyTo(h, 16);
            stream.Write(h, 0, h.Length);
        }
    }

    /// <summary>An RPC parameter.</summary>
    public class Param
    {
        public string Name;
        public bool Output;
        public TypeInfo Type;
        public object Value;
    }

    /// <summary>Builds a token stream.</summary>
    public class TokenWriter
    {
        readonly MemoryStream m = new MemoryStream();
        readonly BinaryWriter w;
        public TokenWriter() { w = new BinaryWriter(m); }
        public byte[] ToArray() { w.Flush(); return m.ToArray(); }
        public void Raw(byte[] b) { w.Write(b); }

        public void Token(byte token, byte[] body) { w.Write(token); w.Write((ushort)body.Length); w.Write(body); }

        static byte[] BVar(string s) { byte[] b = Encoding.Unicode.GetBytes(s); var r = new byte[b.Length + 1]; r[0] = (byte)s.Length; b.CopyTo(r, 1); return r; }

        public void EnvChange(byte type, string nv, string ov) => EnvChange(type, BVar(nv), BVar(ov), true);
        public void EnvChange(byte type, byte[] nv, byte[] ov) => EnvChange(type, Len(nv), Len(ov), true);
        static byte[] Len(byte[] b) { var r = new byte[b.Length + 1]; r[0] = (byte)b.Length; b.CopyTo(r, 1); return r; }
        void EnvChange(byte type, byte[] nv, byte[] ov, bool _)
        {
            var b = new byte[1 + nv.Length + ov.Length];
            b[0] = type; nv.CopyTo(b, 1); ov.CopyTo(b, 1 + nv.Length);
            Token(0xE3, b);
        }

        public void Done(byte token, ushort status, long count, ushort cmd = 0xC1)
        {
            w.Write(token); w.Write(status); w.Write(cmd); w.Write(count);
        }

        public void Error(int number, string message)
        {
            var b = new MemoryStream();
            var bw = new BinaryWriter(b);
            bw.Write(number); bw.Write((byte)1); bw.Write((byte)16);
            bw.Write((ushort)message.Length); bw.Write(Encoding.Unicode.GetBytes(message));
            bw.Write(BVar("SQLSTANDIN")); bw.Write(BVar("")); bw.Write(1);
            bw.Flush();
            Token(0xAA, b.ToArray());
        }

        public void ReturnStatus(int v) { w.Write((byte)0x79); w.Write(v); }

        public void ReturnValue(int ordinal, string name, object value)
        {
            var col = new Col { Name = name, Kind = Wire.KindOf(value) };
            w.Write((byte)0xAC); w.Write((ushort)ordinal);
            byte[] n = BVar(name); w.Write(n);
            w.Write((byte)1); w.Write(0u); w.Write((ushort)1);
            TypeInfoOut(col);
            Value(col, value);
        }

        public void Result(ResultSet rs)
        {
            w.Write((byte)0x81); w.Write((ushort)rs.Cols.Count);
            foreach (Col c in rs.Cols)
            {
                w.Write(0u);
                w.Write((ushort)(0x0001 | 0x0008 | (c.Identity ? 0x0010 : 0)));
                TypeInfoOut(c);
                w.Write(BVar(c.Name ?? ""));
            }
            foreach (object[] row in rs.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < rs.Cols.Count; i++) Value(rs.Cols[i], row[i]);
            }
        }

        /// <summary>Latin1_General CI_AS (code page 1252), the server and column collation.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        void TypeInfoOut(Col c)
        {
            switch (c.Kind)
            {
                case Kind.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                case Kind.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                case Kind.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                case Kind.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                case Kind.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                case Kind.Guid: w.Write((byte)0x24); w.Write((byte)16); break;
                case Kind.Decimal: w.Write((byte)0x6A); w.Write((byte)17); w.Write((byte)38); w.Write(c.Scale); break;
                case Kind.NVarChar: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
                case Kind.NVarCharMax: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
                case Kind.VarBinary: w.Write((byte)0xA5); w.Write((ushort)8000); break;
                case Kind.VarBinaryMax: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
            }
        }

        void Value(Col c, object v)
        {
            if (v == null || v is DBNull)
            {
                switch (c.Kind)
                {
                    case Kind.NVarChar: case Kind.VarBinary: w.Write((ushort)0xFFFF); break;
                    case Kind.NVarCharMax: case Kind.VarBinaryMax: w.Write(ulong.MaxValue); break;
                    default: w.Write((byte)0); break;
                }
                return;
            }
            switch (c.Kind)
            {
                case Kind.Int: w.Write((byte)4); w.Write((int)v); break;
                case Kind.BigInt: w.Write((byte)8); w.Write((long)v); break;
                case Kind.Bit: w.Write((byte)1); w.Write((bool)v ? (byte)1 : (byte)0); break;
                case Kind.Float: w.Write((byte)8); w.Write((double)v); break;
                case Kind.Guid: w.Write((byte)16); w.Write(((Guid)v).ToByteArray()); break;
                case Kind.DateTime:
                    {
                        DateTime d = (DateTime)v;
                        w.Write((byte)8);
                        w.Write((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays);
                        w.Write((uint)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                        break;
                    }
                case Kind.Decimal:
                    {
                        decimal d = Math.Round((decimal)v, c.Scale);
                        var big = new BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, c.Scale));
                        byte[] mag = new byte[16];
                        big.ToByteArray().AsSpan(0, Math.Min(16, big.ToByteArray().Length)).CopyTo(mag);
                        w.Write((byte)17); w.Write(d < 0 ? (byte)0 : (byte)1); w.Write(mag);
                        break;
                    }
                case Kind.NVarChar: { byte[] b = Encoding.Unicode.GetBytes((string)v); w.Write((ushort)b.Length); w.Write(b); break; }
                case Kind.VarBinary: { byte[] b = (byte[])v; w.Write((ushort)b.Length); w.Write(b); break; }
                case Kind.NVarCharMax: case Kind.VarBinaryMax:
                    {
                        byte[] b = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                        w.Write((ulong)b.Length);
                        if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                        w.Write(0);
                        break;
                    }
            }
        }
    }

    /// <summary>Reads TYPE_INFO and values that the client sends (RPC parameters, bulk rows).</summary>
    public static class Wire
    {
        public static Kind KindOf(object v)
        {
            switch (v)
            {
                case int _: return Kind.Int;
                case long _: return Kind.BigInt;
                case bool _: return Kind.Bit;
                case double _: return Kind.Float;
                case decimal _: return Kind.Decimal;
                case DateTime _: return Kind.DateTime;
                case Guid _: return Kind.Guid;
                case byte[] b: return b.Length > 8000 ? Kind.VarBinaryMax : Kind.VarBinary;
                case string s: return s.Length > 4000 ? Kind.NVarCharMax : Kind.NVarChar;
                default: return Kind.NVarChar;
            }
        }

        public static TypeInfo ReadTypeInfo(BinaryReader r)
        {
            var t = new TypeInfo { Type = r.ReadByte() };
            switch (t.Type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    t.MaxLen = r.ReadByte(); break;
                case 0x6A: case 0x6C:
                    t.MaxLen = r.ReadByte(); t.Prec = r.ReadByte(); t.Scale = r.ReadByte(); break;
                case 0x29: case 0x2A: case 0x2B:
                    t.Scale = r.ReadByte(); break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    t.MaxLen = r.ReadUInt16(); r.ReadBytes(5); t.Plp = t.MaxLen == 0xFFFF; break;
                case 0xA5: case 0xAD:
                    t.MaxLen = r.ReadUInt16(); t.Plp = t.MaxLen == 0xFFFF; break;
                case 0x23: case 0x63:
                    t.MaxLen = r.ReadInt32(); r.ReadBytes(5); t.Long = true; break;
                case 0x22:
                    t.MaxLen = r.ReadInt32(); t.Long = true; break;
                case 0x30: t.MaxLen = 1; break;
                case 0x32: t.MaxLen = 1; break;
                case 0x34: t.MaxLen = 2; break;
                case 0x38: case 0x3B: case 0x3A: case 0x7A: t.MaxLen = 4; break;
                case 0x7F: case 0x3E: case 0x3D: case 0x3C: t.MaxLen = 8; break;
                case 0x28: break;
                default: throw new SqlError(8009, "Unsupported parameter type 0x" + t.Type.ToString("X2"));
            }
            return t;
        }

        static bool Fixed(byte t) => t == 0x30 || t == 0x32 || t == 0x34 || t == 0x38 || t == 0x3B || t == 0x3A || t == 0x7A || t == 0x7F || t == 0x3E || t == 0x3D || t == 0x3C;

        public static object ReadValue(BinaryReader r, TypeInfo t)
        {
            byte[] data;
            if (t.Plp)
            {
                ulong total = r.ReadUInt64();
                if (total == ulong.MaxValue) return null;
                var m = new MemoryStream();
                for (int n = r.ReadInt32(); n != 0; n = r.ReadInt32()) m.Write(r.ReadBytes(n), 0, n);
                data = m.ToArray();
            }
            else if (t.Long)
            {
                int n = r.ReadInt32();
                if (n == -1) return null;
                data = r.ReadBytes(n);
            }
            else if (t.Type >= 0xA0)
            {
                int n = r.ReadUInt16();
                if (n == 0xFFFF) return null;
                data = r.ReadBytes(n);
            }
            else if (Fixed(t.Type)) data = r.ReadBytes(t.MaxLen);
            else
            {
                int n = r.ReadByte();
                if (n == 0) return null;
                data = r.ReadBytes(n);
            }
            switch (t.Type)
            {
                case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(data);
                case 0xA7: case 0xAF: case 0x23: return Encoding.Latin1.GetString(data);
                case 0xA5: case 0xAD: case 0x22: return data;
                case 0x24: return new Guid(data);
                case 0x68: case 0x32: return data[0] != 0;
                case 0x30: return (int)data[0];
                case 0x34: return (int)BitConverter.ToInt16(data, 0);
                case 0x38: return BitConverter.ToInt32(data, 0);
                case 0x7F: return BitConverter.ToInt64(data, 0);
                case 0x3B: return (double)BitConverter.ToSingle(data, 0);
                case 0x3E: return BitConverter.ToDouble(data, 0);
                case 0x26:
                    return data.Length == 1 ? data[0] : data.Length == 2 ? BitConverter.ToInt16(data, 0) : data.Length == 4 ? BitConverter.ToInt32(data, 0) : (object)BitConverter.ToInt64(data, 0);
                case 0x6D: return data.Length == 4 ? BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                case 0x6E: case 0x3C: case 0x7A:
                    return data.Length == 4 ? BitConverter.ToInt32(data, 0) / 10000m
                        : ((long)BitConverter.ToInt32(data, 0) << 32 | BitConverter.ToUInt32(data, 4)) / 10000m;
                case 0x6F: case 0x3D: case 0x3A:
                    if (data.Length == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2));
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(data, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                case 0x6A: case 0x6C:
                    {
                        var mag = new BigInteger(data.AsSpan(1), isUnsigned: true);
                        decimal d = (decimal)mag / (decimal)Math.Pow(10, t.Scale);
                        return data[0] == 1 ? d : -d;
                    }
                case 0x28: return new DateTime(1, 1, 1).AddDays(data[0] | data[1] << 8 | data[2] << 16);
                case 0x29: case 0x2A: case 0x2B:
                    {
                        int tl = data.Length - (t.Type == 0x29 ? 0 : 3) - (t.Type == 0x2B ? 2 : 0);
                        long units = 0;
                        for (int i = tl - 1; i >= 0; i--) units = units << 8 | data[i];
                        long ticks = units * (long)Math.Pow(10, 7 - t.Scale);
                        if (t.Type == 0x29) return new TimeSpan(ticks);
                        int days = data[tl] | data[tl + 1] << 8 | data[tl + 2] << 16;
                        return new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks);
                    }
            }
            return null;
        }
    }
}
