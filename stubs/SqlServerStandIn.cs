// Stand-in for Microsoft SQL Server, which this machine lacks. It speaks the part of TDS that Mono's
// System.Data.SqlClient uses here (PRELOGIN, LOGIN7, SQL batches, sp_executesql RPCs) on loopback and hands
// each statement on to SQLite, one file <database>.db per database in the data folder.
// Usage: mono SqlServerStandIn.exe [port=1433] [dataFolder=data]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

static class SqlServerStandIn
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static string dataFolder;

    static void Main(string[] args)
    {
        dataFolder = args.Length > 1 ? args[1] : "data";
        var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
        listener.Start();
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        SqliteConnection db = null;
        try
        {
            using (client)
            using (var stream = client.GetStream())
            {
                // Only PRELOGIN, LOGIN7, SQL batch and RPC messages are answered; any other type,
                // such as an attention or a transaction manager request, is read and gets no
                // reply, where SQL Server would answer it.
                for (byte[] message; (message = Receive(stream, out var type)) != null;)
                {
                    if (type == 0x12) // PRELOGIN: VERSION 15.0.2000, ENCRYPTION 2 (not supported)
                        Send(stream, new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2 });
                    else if (type == 0x10) // LOGIN7: any user or SSPI token is accepted
                    {
                        var database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
                        // The login's database is opened as a SQLite file, which Mono.Data.Sqlite
                        // creates when missing, so any database name logs in, whereas SQL Server
                        // refuses a login to a database that does not exist.
                        db = new SqliteConnection("Data Source=" + Path.Combine(dataFolder, database + ".db"));
                        db.Open();
                        Send(stream, Tokens(w =>
                        {
                            Token(w, 0xE3, b => { b.Write((byte)1); Text(b, database); b.Write((byte)0); });
                            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
                            Token(w, 0xAD, b => { b.Write(new byte[] { 1, 0x74, 0, 0, 4 }); Text(b, "SQL Server stand-in"); b.Write(new byte[] { 15, 0, 7, 0xD0 }); });
                            Done(w, 0, 0);
                        }));
                    }
                    else if (type == 0x01) // SQL batch after its ALL_HEADERS
                    {
                        int headers = BitConverter.ToInt32(message, 0);
                        Send(stream, Execute(db, Encoding.Unicode.GetString(message, headers, message.Length - headers), new Dictionary<string, object>()));
                    }
                    else if (type == 0x03) // RPC sp_executesql: statement, declarations, then the named values
                    {
                        var r = new BinaryReader(new MemoryStream(message));
                        r.ReadBytes(r.ReadInt32() - 4);
                        var nameLength = r.ReadUInt16();
                        r.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
                        r.ReadUInt16();
                        var values = new List<KeyValuePair<string, object>>();
                        while (r.BaseStream.Position < r.BaseStream.Length)
                        {
                            var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                            r.ReadByte();
                            values.Add(new KeyValuePair<string, object>(name, Value(r)));
                        }
                        Send(stream, Execute(db, (string)values[0].Value, values.Skip(2).ToDictionary(v => v.Key, v => v.Value)));
                    }
                }
            }
        }
        catch (Exception e) { Console.Error.WriteLine(e.Message); }
        finally { db?.Dispose(); }
    }

    static byte[] Receive(Stream stream, out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        do
        {
            if (!Fill(stream, header)) return null;
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Fill(stream, body)) return null;
            message.Write(body, 0, body.Length);
        } while ((header[1] & 1) == 0);
        type = header[0];
        return message.ToArray();
    }

    static bool Fill(Stream stream, byte[] buffer)
    {
        for (int done = 0, read; done < buffer.Length; done += read)
            if ((read = stream.Read(buffer, done, buffer.Length - done)) == 0) return false;
        return true;
    }

    static void Send(Stream stream, byte[] data)
    {
        byte packet = 1;
        for (int at = 0, size; at < data.Length; at += size)
        {
            size = Math.Min(4088, data.Length - at);
            var last = at + size == data.Length;
            stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet++, 0 }, 0, 8);
            stream.Write(data, at, size);
        }
    }

    static object Value(BinaryReader r)
    {
        var type = r.ReadByte();
        if (type == 0xE7) // NVARCHAR, PLP when its maximum length is 0xFFFF
        {
            var max = r.ReadUInt16();
            r.ReadBytes(5);
            if (max != 0xFFFF)
            {
                var length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) > 0;) text.Write(r.ReadBytes(chunk), 0, chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }
        // Parameters other than NVARCHAR, INTN and DATETIMEN throw NotSupportedException here,
        // while SQL Server accepts every TDS type.
        if (type != 0x26 && type != 0x6F) throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
        r.ReadByte();
        var size = r.ReadByte();
        if (size == 0) return null;
        if (type == 0x6F) // DATETIME: days since 1900 and 1/300 seconds
            return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() * 10 / 3.0);
        return size == 8 ? r.ReadInt64() : size == 4 ? r.ReadInt32() : size == 2 ? r.ReadInt16() : (long)r.ReadByte();
    }

    static byte[] Execute(SqliteConnection db, string sql, Dictionary<string, object> parameters)
    {
        return Tokens(w =>
        {
            try
            {
                // Apart from dropping [dbo]. and turning GETDATE() into SQLite's local time, the
                // text runs as SQLite SQL, so T-SQL-only syntax fails and SQLite syntax such as
                // ALTER TABLE ... RENAME TO succeeds, unlike on SQL Server.
                sql = Branch(db, Regex.Replace(Regex.Replace(sql, @"\[dbo\]\.", "", RegexOptions.IgnoreCase), @"GETDATE\(\)", "datetime('now','localtime')", RegexOptions.IgnoreCase), parameters);
                if (sql == null) { Done(w, 0, 0); return; }
                using (var command = Command(db, sql, parameters))
                using (var reader = command.ExecuteReader())
                {
                    long count = 0;
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        var rows = new List<object[]>();
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        // Each column's type comes from its first non-null value rather than a
                        // declared type: an all-null column goes out as NVARCHAR, bool as an
                        // 8-byte integer and decimal as an 8-byte float.
                        var kinds = Enumerable.Range(0, reader.FieldCount).Select(c => Kind(rows.Select(row => row[c]).FirstOrDefault(v => !(v is DBNull)))).ToArray();
                        w.Write((byte)0x81);
                        w.Write((ushort)kinds.Length);
                        for (int c = 0; c < kinds.Length; c++)
                        {
                            w.Write(0);
                            w.Write((ushort)1);
                            w.Write(kinds[c]);
                            if (kinds[c] == 0xE7) { w.Write((ushort)0xFFFF); w.Write(Collation); } else w.Write((byte)8);
                            Text(w, reader.GetName(c));
                        }
                        foreach (var row in rows)
                        {
                            w.Write((byte)0xD1);
                            for (int c = 0; c < kinds.Length; c++) Write(w, kinds[c], row[c]);
                        }
                        count = rows.Count;
                    } while (reader.NextResult());
                    Done(w, 0x10, Math.Max(count, reader.RecordsAffected));
                }
            }
            catch (Exception e)
            {
                Token(w, 0xAA, b =>
                {
                    // Every failure is reported as error 50000 at severity 16 with SQLite's
                    // message, whereas SQL Server gives each error its own number.
                    b.Write(50000);
                    b.Write(new byte[] { 1, 16 });
                    b.Write((ushort)e.Message.Length);
                    b.Write(Encoding.Unicode.GetBytes(e.Message));
                    b.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
                });
                Done(w, 2, 0);
            }
        });
    }

    // T-SQL's IF [NOT] EXISTS(...) statement [ELSE statement]: SQLite tests the condition, and the
    // chosen statement (itself maybe an IF) is returned to run; null when no branch is taken.
    static string Branch(SqliteConnection db, string sql, Dictionary<string, object> parameters)
    {
        var start = Regex.Match(sql, @"^\s*IF\s", RegexOptions.IgnoreCase);
        if (!start.Success) return sql;
        int end = sql.IndexOf('(', start.Length), depth = 0;
        do depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0; while (++end < sql.Length && depth > 0);
        var otherwise = Regex.Matches(sql.Substring(end), @"\bELSE\b", RegexOptions.IgnoreCase).Cast<Match>()
            .FirstOrDefault(m => { var before = sql.Substring(end, m.Index); return before.Count(ch => ch == '(') == before.Count(ch => ch == ')'); });
        using (var command = Command(db, "SELECT CASE WHEN " + sql.Substring(start.Length, end - start.Length) + " THEN 1 ELSE 0 END", parameters))
        {
            if (Convert.ToInt64(command.ExecuteScalar()) == 1)
                return Branch(db, otherwise == null ? sql.Substring(end) : sql.Substring(end, otherwise.Index), parameters);
            return otherwise == null ? null : Branch(db, sql.Substring(end + otherwise.Index + 4), parameters);
        }
    }

    static SqliteCommand Command(SqliteConnection db, string sql, Dictionary<string, object> parameters)
    {
        var command = new SqliteCommand(sql, db);
        foreach (var p in parameters)
            command.Parameters.AddWithValue(p.Key, p.Value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : p.Value ?? DBNull.Value);
        return command;
    }

    static byte Kind(object value) =>
        value is long || value is int || value is short || value is byte || value is bool ? (byte)0x26
        : value is double || value is float || value is decimal ? (byte)0x6D
        : value is DateTime ? (byte)0x6F : (byte)0xE7;

    static void Write(BinaryWriter w, byte kind, object value)
    {
        if (kind == 0xE7)
        {
            if (value is DBNull) { w.Write(ulong.MaxValue); return; }
            var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value));
            w.Write((ulong)bytes.Length);
            if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
            w.Write(0);
            return;
        }
        if (value is DBNull) { w.Write((byte)0); return; }
        w.Write((byte)8);
        if (kind == 0x26) w.Write(Convert.ToInt64(value));
        else if (kind == 0x6D) w.Write(Convert.ToDouble(value));
        else
        {
            var time = (DateTime)value;
            w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
            w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
        }
    }

    static byte[] Tokens(Action<BinaryWriter> write)
    {
        var data = new MemoryStream();
        write(new BinaryWriter(data));
        return data.ToArray();
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> write)
    {
        var body = Tokens(write);
        w.Write(token);
        w.Write((ushort)body.Length);
        w.Write(body);
    }

    static void Text(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static void Done(BinaryWriter w, ushort status, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }
}
