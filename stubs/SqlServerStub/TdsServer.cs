// Part of the SQL Server stand-in: the TDS 7.4 side (MS-TDS), only what SqlClient sends with the
// program's connection strings: PRELOGIN, LOGIN7, SQL batch, RPC sp_executesql, transaction manager
// requests and attention.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    public sealed class TdsServer
    {
        private readonly TcpListener _listener;
        internal readonly SqliteCatalog Catalog;
        internal readonly string Login, Password;

        public TdsServer(int port, string dataFolder, string login, string password)
        {
            // Listens on the loopback address only, so unlike a SQL Server instance it can't be
            // reached from other machines.
            _listener = new TcpListener(IPAddress.Loopback, port);
            Catalog = new SqliteCatalog(dataFolder);
            Login = login;
            Password = password;
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Stop();

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }   // listener stopped
                new Thread(() => new TdsSession(this, client).Run()) { IsBackground = true }.Start();
            }
        }
    }

    internal sealed class TdsSession
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06,
            TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        internal const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
        private const int SpExecuteSql = 10;

        /// <summary>Polish_CI_AS: LCID 0x0415, ignore case, kana and width; code page 1250.</summary>
        private static readonly byte[] Collation = { 0x15, 0x04, 0xD0, 0x00, 0x00 };

        private readonly TdsServer _server;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private SqliteConnection _db;
        private int _packetSize = 4096;
        private long _transactionId;

        public TdsSession(TdsServer server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    var w = new TokenWriter();
                    switch (type)
                    {
                        case PreLogin: WritePreLogin(w); break;
                        case Login7: if (!DoLogin(message, w)) { Send(w); return; } break;
                        case SqlBatch: DoBatch(message, w); break;
                        case Rpc: DoRpc(message, w); break;
                        case TransactionManager: DoTransaction(message, w); break;
                        // Nothing is cancelled here, because each request has already been
                        // answered on this thread before the next one is read. SQL Server stops
                        // the running batch.
                        case Attention: w.Done(TokenDone, DoneAttention, 0); break;
                        default: return;
                    }
                    Send(w);
                }
            }
            catch (IOException) { }
            finally
            {
                _db?.Dispose();
                _client.Close();
            }
        }

        #region Packets

        /// <summary>Reads one message (its packets up to the one with the end-of-message bit); null at end of stream.</summary>
        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadExactly(header, 8)) return null;
                type = header[0];
                var payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(payload, payload.Length)) return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = _stream.Read(buffer, read, count - read)) == 0) return false;
            return true;
        }

        /// <summary>Sends the response split into packets no larger than the agreed packet size.</summary>
        private void Send(TokenWriter w)
        {
            var data = w.ToArray();
            int chunk = _packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(chunk, data.Length - offset);
                bool last = offset + n == data.Length;
                var packet = new byte[n + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                _stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
        }

        #endregion

        #region Login

        /// <summary>VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off).</summary>
        private static void WritePreLogin(TokenWriter w)
        {
            byte[][] options = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write(tokens[i]);
                w.Write((byte)(offset >> 8)); w.Write((byte)offset);
                w.Write((byte)0); w.Write((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var o in options) w.Write(o);
        }

        private bool DoLogin(byte[] p, TokenWriter w)
        {
            string Field(int at) => Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2);

            var user = Field(40);
            var password = p.Skip(BitConverter.ToUInt16(p, 44)).Take(BitConverter.ToUInt16(p, 46) * 2)
                .Select(b => (byte)(b ^ 0xA5)).Select(b => (byte)((b << 4) | (b >> 4))).ToArray();
            var database = Field(68);
            // An empty database name means master here, not the login's default database as in SQL
            // Server.
            if (database.Length == 0) database = "master";

            // Only SQL Server authentication with the single login given at start is accepted. A
            // Windows-authentication login sends no user name and is refused, where SQL Server
            // would check it through Windows.
            if (user != _server.Login || Encoding.Unicode.GetString(password) != _server.Password)
            {
                w.Fail(TokenDone, $"Login failed for user '{user}'.", 18456, 14);
                return false;
            }
            _db = _server.Catalog.Open(database);
            if (_db == null)
            {
                w.Fail(TokenDone, $"Cannot open database \"{database}\" requested by the login. The login failed.", 4060, 11);
                return false;
            }

            // The requested packet size is taken as it is, without SQL Server's range of 512 to
            // 32767 bytes.
            int requested = BitConverter.ToInt32(p, 8);
            w.EnvChange(1, w.BVarchar(database), w.BVarchar("master"));
            w.EnvChange(7, w.BVarbyte(Collation), w.BVarbyte(new byte[0]));
            w.EnvChange(4, w.BVarchar(requested.ToString(CultureInfo.InvariantCulture)), w.BVarchar(_packetSize.ToString(CultureInfo.InvariantCulture)));

            var name = Encoding.Unicode.GetBytes("SqlServerStub");
            w.Write((byte)0xAD);                                          // LOGINACK
            w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            w.Write((byte)1);                                             // SQL_TSQL
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });               // TDS 7.4
            w.Write((byte)(name.Length / 2)); w.Write(name);
            w.Write(new byte[] { 16, 0, 0x03, 0xE8 });
            w.Done(TokenDone, 0, 0);
            _packetSize = requested;
            return true;
        }

        #endregion

        #region Requests

        private void DoBatch(byte[] p, TokenWriter w)
        {
            // The ALL_HEADERS block, including its transaction descriptor, is skipped. Every
            // request runs on this session's one SQLite connection.
            int start = BitConverter.ToInt32(p, 0);   // ALL_HEADERS
            Execute(w, Encoding.Unicode.GetString(p, start, p.Length - start), new Dictionary<string, object>(), false);
        }

        /// <summary>sp_executesql: @stmt, @params (the declarations), then the parameters bound by name.</summary>
        private void DoRpc(byte[] p, TokenWriter w)
        {
            var r = new BinaryReader(new MemoryStream(p), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32();    // ALL_HEADERS
            int nameLength = r.ReadUInt16();
            bool known = nameLength == 0xFFFF
                ? r.ReadUInt16() == SpExecuteSql
                : string.Equals(new string(r.ReadChars(nameLength)), "sp_executesql", StringComparison.OrdinalIgnoreCase);
            r.ReadUInt16();                           // OptionFlags
            if (!known)
            {
                w.Fail(TokenDoneProc, "Only sp_executesql is served here.", 2812);
                return;
            }

            string statement = null;
            var parameters = new Dictionary<string, object>();
            try
            {
                for (int i = 0; r.BaseStream.Position < p.Length; i++)
                {
                    var name = new string(r.ReadChars(r.ReadByte()));
                    r.ReadByte();                     // StatusFlags
                    var value = ReadValue(r);
                    // The declarations in @params (index 1) are skipped, so each parameter keeps
                    // the type it arrives with and is bound by name only. SQL Server converts
                    // parameters to their declared types.
                    if (i == 0) statement = (string)value;
                    else if (i > 1) parameters[name] = value;
                }
            }
            catch (NotSupportedException ex)
            {
                w.Fail(TokenDoneProc, ex.Message);
                return;
            }
            Execute(w, statement, parameters, true);
        }

        /// <summary>BEGIN, COMMIT and ROLLBACK on this connection's SQLite database.</summary>
        private void DoTransaction(byte[] p, TokenWriter w)
        {
            // Only begin (5), commit (7) and rollback (8) are served. The isolation level and
            // transaction name that follow are ignored, as is the flag that starts a new
            // transaction after a commit or rollback; SQL Server acts on all of these.
            int request = BitConverter.ToUInt16(p, BitConverter.ToInt32(p, 0));
            var descriptor = BitConverter.GetBytes(_transactionId);
            var none = w.BVarbyte(new byte[0]);
            try
            {
                switch (request)
                {
                    case 5:
                        SqliteCatalog.NonQuery(_db, "BEGIN");
                        descriptor = BitConverter.GetBytes(++_transactionId);
                        w.EnvChange(8, w.BVarbyte(descriptor), none);
                        break;
                    case 7:
                        SqliteCatalog.NonQuery(_db, "COMMIT");
                        w.EnvChange(9, none, w.BVarbyte(descriptor));
                        break;
                    case 8:
                        SqliteCatalog.NonQuery(_db, "ROLLBACK");
                        w.EnvChange(10, none, w.BVarbyte(descriptor));
                        break;
                    default:
                        throw new NotSupportedException("Transaction manager request " + request + " is not served here.");
                }
                w.Done(TokenDone, 0, 0);
            }
            catch (Exception ex) when (ex is SqliteException || ex is NotSupportedException)
            {
                w.Fail(TokenDone, ex.Message);
            }
        }

        private void Execute(TokenWriter w, string sql, Dictionary<string, object> parameters, bool rpc)
        {
            List<SqlResult> results;
            try
            {
                results = _server.Catalog.Execute(_db, sql, parameters);
            }
            catch (Exception ex) when (ex is SqliteException || ex is FormatException)
            {
                w.Fail(rpc ? TokenDoneProc : TokenDone, ex.Message);
                return;
            }

            for (int i = 0; i < results.Count; i++)
            {
                var result = results[i];
                if (result.Columns != null) w.RowSet(result, Collation);
                bool more = rpc || i < results.Count - 1;
                w.Done(rpc ? TokenDoneInProc : TokenDone, (ushort)(DoneCount | (more ? DoneMore : 0)),
                    result.Columns != null ? result.Rows.Count : result.Affected);
            }
            if (rpc)
            {
                w.Write((byte)0x79); w.Write(0);      // RETURNSTATUS 0
                w.Done(TokenDoneProc, 0, 0);
            }
        }

        #endregion

        #region Parameter values (TYPE_INFO + data)

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26:                            // INTN
                {
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return null;
                        case 1: return (long)r.ReadByte();
                        case 2: return (long)r.ReadInt16();
                        case 4: return (long)r.ReadInt32();
                        default: return r.ReadInt64();
                    }
                }
                case 0x6F:                            // DATETIMN
                {
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return null;
                        case 4: return new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16());
                        default:
                            var day = new DateTime(1900, 1, 1).AddDays(r.ReadInt32());
                            return day.AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
                    }
                }
                case 0xE7:                            // NVARCHAR
                case 0xA7:                            // BIGVARCHR
                {
                    int maxLength = r.ReadUInt16();
                    var collation = r.ReadBytes(5);
                    var bytes = maxLength == 0xFFFF ? ReadPlp(r) : ReadShortLength(r);
                    if (bytes == null) return null;
                    if (type == 0xE7) return Encoding.Unicode.GetString(bytes);
                    int lcid = BitConverter.ToInt32(collation, 0) & 0xFFFFF;
                    return Encoding.GetEncoding(CultureInfo.GetCultureInfo(lcid).TextInfo.ANSICodePage).GetString(bytes);
                }
                default:
                    // Other types, such as BITN, FLTN, DECIMALN, MONEYN or DATETIME2, are refused
                    // with this error, though SQL Server takes them.
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not served here.");
            }
        }

        private static byte[] ReadShortLength(BinaryReader r)
        {
            int length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var data = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) > 0;)
                data.Write(r.ReadBytes(chunk), 0, chunk);
            return data.ToArray();
        }

        #endregion
    }

    /// <summary>Writes TDS tokens (little-endian) into one response.</summary>
    internal sealed class TokenWriter : BinaryWriter
    {
        public TokenWriter() : base(new MemoryStream(), Encoding.Unicode) { }

        public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();

        public byte[] BVarchar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

        public byte[] BVarbyte(byte[] b) => new[] { (byte)b.Length }.Concat(b).ToArray();

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Write((byte)0xE3);
            Write((ushort)(1 + newValue.Length + oldValue.Length));
            Write(type); Write(newValue); Write(oldValue);
        }

        public void Done(byte token, ushort status, long rows)
        {
            Write(token); Write(status); Write((ushort)0); Write(rows);
        }

        /// <summary>A failed login, statement or request: ERROR and DONE with the error bit.</summary>
        public void Fail(byte doneToken, string message, int number = 50000, byte severity = 16)
        {
            var text = Encoding.Unicode.GetBytes(message);
            var server = BVarchar("SqlServerStub");
            Write((byte)0xAA);
            Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
            Write(number); Write((byte)1); Write(severity);
            Write((ushort)message.Length); Write(text);
            Write(server); Write((byte)0); Write(1);
            Done(doneToken, TdsSession.DoneError, 0);
        }

        /// <summary>COLMETADATA and ROWs; column types from the data (integers INTN, dates DATETIMN, bits BITN, the rest NVARCHAR).</summary>
        public void RowSet(SqlResult result, byte[] collation)
        {
            int count = result.Columns.Length;
            var kinds = new char[count];
            var wide = new bool[count];
            for (int c = 0; c < count; c++)
            {
                // Column types come from the first non-null value in the data, or from the
                // reader's type when every value is null, not from the declared column type as in
                // SQL Server. A decimal or float column therefore goes out as NVARCHAR text.
                var type = result.Rows.Select(row => row[c]).FirstOrDefault(v => v != null && !(v is DBNull))?.GetType()
                           ?? result.Types[c];
                kinds[c] = type == typeof(DateTime) ? 'D' : type == typeof(bool) ? 'B'
                    : type == typeof(long) || type == typeof(int) || type == typeof(short) || type == typeof(byte) ? 'I' : 'S';
                // An integer column is sent as a 4-byte INT unless a value lies outside the int
                // range. The same column can thus come back as INT in one result and BIGINT in
                // another. Text over 4000 characters switches a column to NVARCHAR(MAX).
                wide[c] = kinds[c] == 'I'
                    ? result.Rows.Any(row => row[c] is IConvertible && !(row[c] is DBNull) && (Convert.ToInt64(row[c]) > int.MaxValue || Convert.ToInt64(row[c]) < int.MinValue))
                    : kinds[c] == 'S' && result.Rows.Any(row => Text(row[c])?.Length > 4000);
            }

            Write((byte)0x81); Write((ushort)count);
            for (int c = 0; c < count; c++)
            {
                // Every column is marked nullable, and no other flag, such as identity, is set,
                // unlike SQL Server.
                Write(0); Write((ushort)0x0001);      // UserType, Flags: nullable
                switch (kinds[c])
                {
                    case 'I': Write((byte)0x26); Write((byte)(wide[c] ? 8 : 4)); break;
                    case 'D': Write((byte)0x6F); Write((byte)8); break;
                    case 'B': Write((byte)0x68); Write((byte)1); break;
                    default: Write((byte)0xE7); Write((ushort)(wide[c] ? 0xFFFF : 8000)); Write(collation); break;
                }
                Write(BVarchar(result.Columns[c]));
            }

            foreach (var row in result.Rows)
            {
                Write((byte)0xD1);
                for (int c = 0; c < count; c++)
                {
                    var v = row[c] is DBNull ? null : row[c];
                    switch (kinds[c])
                    {
                        case 'I':
                            if (v == null) { Write((byte)0); break; }
                            if (wide[c]) { Write((byte)8); Write(Convert.ToInt64(v)); }
                            else { Write((byte)4); Write(Convert.ToInt32(v)); }
                            break;
                        case 'D':
                            if (v == null) { Write((byte)0); break; }
                            var d = (DateTime)v;
                            Write((byte)8);
                            Write((d.Date - new DateTime(1900, 1, 1)).Days);
                            Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 3 / 10));
                            break;
                        case 'B':
                            if (v == null) { Write((byte)0); break; }
                            Write((byte)1); Write((byte)((bool)v ? 1 : 0));
                            break;
                        default:
                            var text = Text(v);
                            var bytes = text == null ? null : Encoding.Unicode.GetBytes(text);
                            if (!wide[c]) { Write((ushort)(bytes?.Length ?? 0xFFFF)); if (bytes != null) Write(bytes); }
                            else if (bytes == null) Write(ulong.MaxValue);
                            else { Write((ulong)bytes.Length); if (bytes.Length > 0) { Write(bytes.Length); Write(bytes); } Write(0); }
                            break;
                    }
                }
            }
        }

        private static string Text(object v) =>
            v == null || v is DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}
