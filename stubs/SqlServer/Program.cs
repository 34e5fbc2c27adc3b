// Stand-in for Microsoft SQL Server, written for running and testing DatabaseHelper here; it is not SQL Server.
// It speaks the TDS 7.4 that System.Data.SqlClient uses for this library, runs statements on in-memory SQLite
// and keeps Service Broker queues (a service is its queue, as SqlDependency makes them) and query-notification
// subscriptions in memory. Usage: <port> <database>
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using static System.StringComparer;
using static System.Text.RegularExpressions.RegexOptions;

var name = args[1];
var U = Encoding.Unicode;
var T = new Dictionary<char, byte[]> { ['b'] = [0x68, 1], ['l'] = [0x26, 8], ['f'] = [0x6D, 8], ['g'] = [0x24, 16], ['s'] = [0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34], ['x'] = [0xF1, 0] };
var db = new SqliteConnection("Data Source=:memory:");
db.Open();
// db_id() always gives 5, whatever its argument, and sys.databases holds only this one database,
// whereas SQL Server gives each database its own id and lists all of them.
db.CreateFunction("db_id", () => 5L);
new SqliteCommand($"CREATE TABLE sys_databases(name, database_id, is_broker_enabled BIT); INSERT INTO sys_databases VALUES('{name}', 5, 0);" +
    "CREATE VIEW INFORMATION_SCHEMA_COLUMNS AS SELECT m.name TABLE_NAME, p.name COLUMN_NAME, p.cid + 1 ORDINAL_POSITION FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'", db).ExecuteNonQuery();
var changes = new List<(string table, int kind)>();
SQLitePCL.raw.sqlite3_update_hook(db.Handle, (_, kind, _, table, _) => changes.Add((table.utf8_to_string(), kind)), null);
var queues = new Dictionary<string, Queue<object[]>>(OrdinalIgnoreCase);
var subscriptions = new List<(string id, string service, string[] tables)>();
int messages = 0;
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => { try { Serve(client); } catch (IOException) { } client.Close(); }) { IsBackground = true }.Start();
}

Queue<object[]> Q(string queue) => queues.TryGetValue(queue, out var q) ? q : queues[queue] = new();

void BV(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(U.GetBytes(s)); }

void Tok(BinaryWriter w, byte token, Action<BinaryWriter> body)
{
    var m = new MemoryStream();
    body(new BinaryWriter(m));
    w.Write(token); w.Write((ushort)m.Length); w.Write(m.ToArray());
}

void Done(BinaryWriter w, int token, int status, long count) { w.Write((byte)token); w.Write((ushort)status); w.Write((ushort)0); w.Write(count); }

void Error(BinaryWriter w, int number, string message) => Tok(w, 0xAA, x =>
{
    x.Write(number); x.Write((byte)1); x.Write((byte)16);
    x.Write((ushort)message.Length); x.Write(U.GetBytes(message)); BV(x, "SqlServer"); BV(x, ""); x.Write(1);
});

void Val(BinaryWriter w, char kind, object v)
{
    if (kind is 's' or 'x')
    {
        if (v is null or DBNull) { w.Write(ulong.MaxValue); return; }
        var b = U.GetBytes(v.ToString());
        w.Write((long)b.Length);
        if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
        w.Write(0);
    }
    else if (v is null or DBNull) w.Write((byte)0);
    else
    {
        byte[] d = kind switch
        {
            'b' => [Convert.ToByte(v)],
            'l' => BitConverter.GetBytes(Convert.ToInt64(v)),
            'f' => BitConverter.GetBytes(Convert.ToDouble(v)),
            _ => ((Guid)v).ToByteArray()
        };
        w.Write((byte)d.Length); w.Write(d);
    }
}

void Result(BinaryWriter w, string kinds, string[] names, List<object[]> rows, int done)
{
    w.Write((byte)0x81); w.Write((ushort)kinds.Length);
    for (int i = 0; i < kinds.Length; i++) { w.Write(0); w.Write((ushort)1); w.Write(T[kinds[i]]); BV(w, names[i]); }
    foreach (var row in rows)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < kinds.Length; i++) Val(w, kinds[i], row[i]);
    }
    Done(w, done, 0x11, rows.Count);
}

P Param(BinaryReader r)
{
    var n = U.GetString(r.ReadBytes(r.ReadByte() * 2));
    var status = r.ReadByte();
    var type = r.ReadByte();
    if (type is 0xE7 or 0x63)
    {
        int max = type == 0x63 ? r.ReadInt32() : r.ReadUInt16();
        r.ReadBytes(5);
        var b = new MemoryStream();
        int l = max == 0xFFFF ? (int)r.ReadInt64() : type == 0x63 ? r.ReadInt32() : r.ReadInt16();
        if (l < 0) return new(n, status, null);
        if (max < 0xFFFF) b.Write(r.ReadBytes(l));
        else while ((l = r.ReadInt32()) > 0) b.Write(r.ReadBytes(l));
        return new(n, status, U.GetString(b.ToArray()));
    }
    r.ReadByte();
    var d = r.ReadBytes(r.ReadByte());
    return new(n, status, d.Length == 0 ? null : type switch
    {
        0x68 => d[0] != 0,
        0x6D => d.Length == 4 ? BitConverter.ToSingle(d) : BitConverter.ToDouble(d),
        0x24 => new Guid(d).ToString(),
        _ => (long)new BigInteger(d)
    });
}

long Sql(BinaryWriter w, string text, IEnumerable<P> ps, string id, string service, int done)
{
    var sql = Regex.Replace(text, @"dbo\.|\(max\)", "", IgnoreCase);
    sql = Regex.Replace(sql, @"\b(sys|INFORMATION_SCHEMA)\.", "$1_", IgnoreCase);
    sql = Regex.Replace(sql, @"ALTER DATABASE (\w+) SET (EN|DIS)ABLE_BROKER.*", m => $"UPDATE sys_databases SET is_broker_enabled = {(m.Groups[2].Value.ToUpper() == "EN" ? 1 : 0)} WHERE name = '{m.Groups[1].Value}'", IgnoreCase | Singleline);
    sql = Regex.Replace(sql, @"^(\s*DELETE\s+FROM\s+[\w\[\]]+)\s*;?\s*$", "$1 WHERE 1", IgnoreCase);
    // One in-memory SQLite database and one lock serve every connection, so statements run one
    // after another, with none of SQL Server's isolation between sessions.
    lock (db)
    {
        changes.Clear();
        var cmd = new SqliteCommand(sql, db);
        foreach (var p in ps) cmd.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
        long count;
        using (var rd = cmd.ExecuteReader())
        {
            do
            {
                if (rd.FieldCount == 0) continue;
                var columns = Enumerable.Range(0, rd.FieldCount);
                var decl = columns.Select(i => rd.GetDataTypeName(i).ToUpper()).ToArray();
                var rows = new List<object[]>();
                while (rd.Read()) { var row = new object[rd.FieldCount]; rd.GetValues(row); rows.Add(row); }
                var kinds = string.Concat(decl.Select((d, i) => rows.Select(x => x[i]).FirstOrDefault(x => x is not DBNull) is var v &&
                    d.Contains("BIT") ? 'b' : d.Contains("INT") || v is long ? 'l' : Regex.IsMatch(d, "REAL|FLOA|DOUB") || v is double ? 'f' : 's'));
                Result(w, kinds, columns.Select(rd.GetName).ToArray(), rows, done);
            } while (rd.NextResult());
            count = Math.Max(0, rd.RecordsAffected);
        }
        if (id != null) subscriptions.Add((id, service, Regex.Matches(sql, @"\b(?:from|join)\s+\[?(\w+)", IgnoreCase).Select(m => m.Groups[1].Value).ToArray()));
        foreach (var (table, kind) in changes)
            foreach (var s in subscriptions.Where(s => s.tables.Contains(table, OrdinalIgnoreCase)).ToList())
            {
                subscriptions.Remove(s);
                lock (queues)
                {
                    Q(s.service).Enqueue(["http://schemas.microsoft.com/SQL/Notifications/QueryNotification", Guid.NewGuid(),
                        $"<qn:QueryNotification xmlns:qn=\"http://schemas.microsoft.com/SQL/Notifications/QueryNotification\" id=\"{++messages}\" type=\"change\" source=\"data\" info=\"{(kind == 18 ? "insert" : kind == 9 ? "delete" : "update")}\"><qn:Message>{SecurityElement.Escape(s.id)}</qn:Message></qn:QueryNotification>"]);
                    Monitor.PulseAll(queues);
                }
            }
        return count;
    }
}

void Serve(TcpClient client)
{
    var stream = client.GetStream();
    byte packet = 0;
    byte[] Fill(int n) { var b = new byte[n]; stream.ReadExactly(b); return b; }
    (byte type, byte[] data) Read()
    {
        var all = new MemoryStream();
        byte[] h;
        do { h = Fill(8); all.Write(Fill((h[2] << 8 | h[3]) - 8)); } while ((h[1] & 1) == 0);
        return (h[0], all.ToArray());
    }
    while (true)
    {
        var (type, data) = Read();
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        if (type == 0x12) w.Write([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2]);
        else if (type == 0x10)
        {
            // Only the database name is read from the login; the user name and password are never
            // checked, whereas SQL Server rejects an unknown login.
            var wanted = U.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
            if (wanted != "" && !OrdinalIgnoreCase.Equals(wanted, name))
            {
                Error(w, 4060, $"Cannot open database \"{wanted}\".");
                Done(w, 0xFD, 2, 0);
                Send();
                return;
            }
            Tok(w, 0xE3, x => { x.Write((byte)1); BV(x, name); x.Write((byte)0); });
            Tok(w, 0xE3, x => x.Write([7, 5, 9, 4, 0xD0, 0, 0x34, 0]));
            Tok(w, 0xAD, x => { x.Write([1, 0x74, 0, 0, 4]); BV(x, "SqlServer"); x.Write([15, 0, 7, 0xD0]); });
            Done(w, 0xFD, 0, 0);
        }
        else if (type == 6) Done(w, 0xFD, 0x20, 0);
        else Request(w, type, new BinaryReader(new MemoryStream(data)));
        Send();

        void Send()
        {
            var b = m.ToArray();
            for (int o = 0; o == 0 || o < b.Length; o += 4088)
            {
                int n = Math.Min(4088, b.Length - o);
                stream.Write([4, (byte)(o + n >= b.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 51, ++packet, 0]);
                stream.Write(b, o, n);
            }
        }
    }

    // A SQL batch, an RPC to sp_executesql or a transaction request.
    void Request(BinaryWriter w, byte type, BinaryReader r)
    {
        string id = null, service = null;
        long end = r.ReadUInt32();
        while (r.BaseStream.Position < end)
        {
            var start = r.BaseStream.Position;
            var length = r.ReadUInt32();
            if (r.ReadUInt16() == 1)
            {
                id = U.GetString(r.ReadBytes(r.ReadUInt16()));
                service = Regex.Match(U.GetString(r.ReadBytes(r.ReadUInt16())), "Service=\"?([^\";]+)").Groups[1].Value;
            }
            r.BaseStream.Position = start + length;
        }
        // Transaction requests get a reply, but nothing is begun, committed or rolled back, so
        // every statement takes effect at once, unlike in SQL Server.
        if (type == 0x0E)
        {
            var request = r.ReadUInt16();
            Tok(w, 0xE3, x => x.Write(request == 5 ? [8, 8, 1, 0, 0, 0, 0, 0, 0, 0, 0] : new byte[] { (byte)(request == 7 ? 9 : 10), 0, 8, 1, 0, 0, 0, 0, 0, 0, 0 }));
            Done(w, 0xFD, 0, 0);
            return;
        }
        var ps = new List<P>();
        string text;
        if (type == 1) text = U.GetString(r.ReadBytes((int)(r.BaseStream.Length - end)));
        else
        {
            r.ReadBytes(6);
            while (r.BaseStream.Position < r.BaseStream.Length) ps.Add(Param(r));
            text = (string)ps[0].Value;
        }
        int final = type == 1 ? 0xFD : 0xFE, done = type == 1 ? 0xFD : 0xFF;
        long count = 0;
        try
        {
            // Any batch that contains WAITFOR is treated as a timed RECEIVE from the bracketed
            // queue, whereas SQL Server would run the statement as written.
            if (text.Contains("WAITFOR"))
            {
                var wait = Regex.Match(text, @"from \[(.+?)\]\), TIMEOUT (@\w+)", IgnoreCase);
                var until = DateTime.UtcNow.AddMilliseconds(Convert.ToDouble(ps.First(p => p.Name == wait.Groups[2].Value).Value));
                object[] message = null;
                lock (queues)
                    while (!Q(wait.Groups[1].Value).TryDequeue(out message) && client.Available == 0 && DateTime.UtcNow < until)
                        Monitor.Wait(queues, 50);
                if (message == null && client.Available > 0)
                {
                    Read();
                    Done(w, 0xFD, 0x20, 0);
                    return;
                }
                Result(w, "sgx", ["message_type_name", "conversation_handle", "message_body"], message == null ? [] : [message], done);
            }
            else if (Regex.IsMatch(text, "CREATE PROCEDURE|CREATE QUEUE|END CONVERSATION")) { }
            else if (text.Contains("DROP QUEUE"))
                lock (queues) queues.Remove(Regex.Match(text, @"DROP QUEUE \[(.+?)\]").Groups[1].Value);
            else
                count = Sql(w, text, ps.Skip(2), id, service, done);
            // Every output parameter comes back as a new GUID, whatever its type, whereas SQL
            // Server returns the value the batch assigned.
            for (int i = 0; i < ps.Count; i++)
                if ((ps[i].Status & 1) != 0)
                {
                    w.Write((byte)0xAC); w.Write((ushort)i); BV(w, ps[i].Name);
                    w.Write((byte)1); w.Write(0); w.Write((ushort)1); w.Write(T['g']); Val(w, 'g', Guid.NewGuid());
                }
            Done(w, final, 0x10, count);
        }
        catch (Exception e)
        {
            // Every failure comes back as error 50000 with the exception text, instead of SQL
            // Server's specific error numbers.
            Error(w, 50000, e.Message);
            Done(w, final, 2, 0);
        }
    }
}

record P(string Name, byte Status, object Value);
