// Stand-in for SQL Server, which does not run here. It answers System.Data.SqlClient over TDS on
// 127.0.0.1 and runs the T-SQL schema's table and stored procedures on an in-memory SQLite database.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class TdsServer
    {
        const RegexOptions I = RegexOptions.IgnoreCase;
        readonly SqliteConnection _db = new SqliteConnection("Data Source=:memory:");
        readonly Dictionary<string, string> _procs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Runs each GO batch of the schema on SQLite; keeps each CREATE PROCEDURE's body by name.
        public TdsServer(string schemaPath)
        {
            _db.Open();
            foreach (var batch in Regex.Split(File.ReadAllText(schemaPath), @"^\s*GO\s*$", RegexOptions.Multiline | I))
            {
                var m = Regex.Match(batch, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\w+)[\s\S]*?\bAS\b([\s\S]*)$", I);
                if (m.Success) _procs[m.Groups[1].Value] = m.Groups[2].Value.Trim();
                else if (batch.Trim().Length > 0) new SqliteCommand(ToSqlite(batch), _db).ExecuteNonQuery();
            }
        }

        // Listens on 127.0.0.1 (port 0 takes a free one) and returns the port.
        public int Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        // Only the T-SQL that the schema and the library use and SQLite lacks.
        static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\([^)]*\)", "INTEGER", I);
            sql = Regex.Replace(sql, @"\bnvarchar\s*\(\s*max\s*\)", "nvarchar", I);
            return Regex.Replace(sql, @"\bTRUNCATE\s+TABLE\b", "DELETE FROM", I);
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var (type, request) = Read(stream);
                        var o = new MemoryStream();
                        // Any LOGIN7 is answered with a successful login, whatever user and
                        // password it carries, unlike SQL Server, which rejects unknown
                        // credentials; the PRELOGIN reply likewise never offers encryption, so
                        // clients must connect with Encrypt=false.
                        if (type == 0x12) o.Write(new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 });  // PRELOGIN: no encryption
                        else if (type == 0x10) o.Write(Convert.FromHexString(             // LOGIN7: collation, LOGINACK, DONE
                            "E3080007050904D0003400" + "AD0A0001740000040000000000" + "FD000000000000000000000000"));
                        else if (type == 0x06) Done(o, 0xFD, 0x20, 0);                     // ATTENTION
                        else Run(o, type == 0x03, new BinaryReader(new MemoryStream(request)));
                        Send(stream, o.ToArray());
                    }
                }
                catch (IOException) { }  // the client closed the connection
            }
        }

        static (int, byte[]) Read(Stream stream)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                body.Write(payload);
            } while ((header[1] & 1) == 0);
            return (header[0], body.ToArray());
        }

        // One buffer, cut into packets of 4000 bytes; the last one ends the message.
        static void Send(Stream stream, byte[] data)
        {
            var o = new MemoryStream();
            for (int i = 0; i == 0 || i < data.Length; i += 4000)
            {
                int n = Math.Min(4000, data.Length - i);
                o.Write(new byte[] { 4, (byte)(i + n >= data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)(i / 4000 + 1), 0 });
                o.Write(data, i, n);
            }
            stream.Write(o.ToArray());
        }

        // A SQL batch runs its text; an RPC runs the procedure's body with the parameters sent.
        void Run(MemoryStream o, bool rpc, BinaryReader r)
        {
            r.ReadBytes(r.ReadInt32() - 4);  // ALL_HEADERS
            var cmd = new SqliteCommand { Connection = _db };
            string sql = null;
            byte end = rpc ? (byte)0xFE : (byte)0xFD;
            try
            {
                if (!rpc) sql = Text(r, (int)(r.BaseStream.Length - r.BaseStream.Position) / 2);
                else
                {
                    string name = Text(r, r.ReadUInt16());
                    r.ReadUInt16();
                    while (r.BaseStream.Position < r.BaseStream.Length)
                    {
                        string p = Text(r, r.ReadByte());
                        bool notSupplied = r.ReadByte() == 2;  // "default": a C# null Value
                        object value = Value(r);
                        // A parameter sent as "default" is left out entirely, and a procedure's
                        // declared parameter defaults are never applied, unlike SQL Server, which
                        // uses the declared default.
                        if (!notSupplied) cmd.Parameters.AddWithValue(p, value ?? DBNull.Value);
                    }
                    if (!_procs.TryGetValue(name, out sql)) throw new Exception("Could not find stored procedure '" + name + "'.");
                    var exec = Regex.Match(sql, @"^EXEC\s*\(\s*(@\w+)\s*\)$", I);
                    if (exec.Success)
                    {
                        sql = (string)cmd.Parameters[exec.Groups[1].Value].Value;
                        cmd.Parameters.Clear();
                    }
                }
                lock (_db)
                {
                    cmd.CommandText = ToSqlite(sql);
                    using var reader = cmd.ExecuteReader();
                    do
                        if (reader.FieldCount > 0) Rows(o, reader, rpc ? (byte)0xFF : (byte)0xFD);
                    while (reader.NextResult());
                    Done(o, end, 0x10, Math.Max(reader.RecordsAffected, 0));
                }
            }
            catch (Exception e)
            {
                o.SetLength(0);
                var w = new BinaryWriter(o);
                var message = Encoding.Unicode.GetBytes(e.Message);
                w.Write((byte)0xAA); w.Write((ushort)(14 + message.Length));
                // Every failure is reported as error number 50000 with class 16 and SQLite's or
                // this class's own message text, unlike SQL Server, which raises its own error
                // number and wording for each fault.
                w.Write(50000); w.Write((byte)1); w.Write((byte)16);
                w.Write((ushort)(message.Length / 2)); w.Write(message);
                w.Write((short)0); w.Write(0);  // no server or procedure name, line 0
                Done(o, end, 0x02, 0);
            }
        }

        static string Text(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(chars * 2));

        // A parameter's TYPE_INFO and value: int, bit, datetime or nvarchar; null for NULL.
        static object Value(BinaryReader r)
        {
            int type = r.ReadByte();
            if (type == 0xE7)
            {
                int max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max != 0xFFFF)
                {
                    int length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Text(r, length / 2);
                }
                if (r.ReadInt64() == -1) return null;
                var plp = new MemoryStream();
                for (int n; (n = r.ReadInt32()) > 0;) plp.Write(r.ReadBytes(n));
                return Encoding.Unicode.GetString(plp.ToArray());
            }
            r.ReadByte();
            if (r.ReadByte() == 0) return null;
            if (type == 0x6F) return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * 100000L / 3);
            if (type == 0x68) return r.ReadByte() != 0;
            return r.ReadInt32();
        }

        // COLMETADATA and ROWs; each column's TDS type follows its declared type.
        static void Rows(MemoryStream o, SqliteDataReader reader, byte done)
        {
            var w = new BinaryWriter(o);
            int n = reader.FieldCount, count = 0;
            var types = new byte[n][];  // each column's TYPE_INFO: int, bit, datetime, else nvarchar (PLP)
            w.Write((byte)0x81); w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                string t = reader.GetDataTypeName(i).ToLowerInvariant();
                // Any declared type other than one containing "int", bit or datetime, a real
                // number for example, is sent back as nvarchar(max) text. Unlike SQL Server, which
                // returns each column's own type, a bigint value here goes out as a 4-byte int.
                types[i] = t.Contains("int") ? new byte[] { 0x26, 4 }
                    : t == "bit" ? new byte[] { 0x68, 1 }
                    : t == "datetime" ? new byte[] { 0x6F, 8 }
                    : new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 };
                w.Write(0); w.Write((short)1); w.Write(types[i]);
                string name = reader.GetName(i);
                w.Write((byte)name.Length); w.Write(Encoding.Unicode.GetBytes(name));
            }
            for (; reader.Read(); count++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < n; i++)
                {
                    bool isNull = reader.IsDBNull(i);
                    if (types[i][0] == 0xE7)
                    {
                        if (isNull) { w.Write(-1L); continue; }
                        var b = Encoding.Unicode.GetBytes(reader.GetValue(i).ToString());
                        w.Write((long)b.Length);
                        if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                        w.Write(0);
                        continue;
                    }
                    w.Write((byte)(isNull ? 0 : types[i][1]));
                    if (isNull) continue;
                    if (types[i][0] == 0x26) w.Write(reader.GetInt32(i));
                    else if (types[i][0] == 0x68) w.Write(reader.GetBoolean(i));
                    else
                    {
                        var d = reader.GetDateTime(i);
                        w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                        w.Write((int)Math.Round(d.TimeOfDay.Ticks * 3 / 100000.0));
                    }
                }
            }
            Done(o, done, 0x11, count);
        }

        // DONE, DONEPROC or DONEINPROC: status, command 0, row count.
        static void Done(MemoryStream o, byte token, short status, long rows)
        {
            var w = new BinaryWriter(o);
            w.Write(token); w.Write(status); w.Write((short)0); w.Write(rows);
        }
    }
}
