// Stand-in for Microsoft SQL Server, which can't be had here: a small TDS server on 127.0.0.1 that
// System.Data.SqlClient talks to, handing each statement on to PostgreSQL through Npgsql, with the
// T-SQL that DalbeVel and its schema use rewritten for PostgreSQL.
// "SqlServer load file..." sends T-SQL files to the running stand-in through System.Data.SqlClient.
using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

// Only these patterns are rewritten, and they match inside string literals too; other T-SQL such
// as TOP, GETDATE() or bracketed names reaches PostgreSQL as written and fails there, where SQL
// Server would run it.
var port = Environment.GetEnvironmentVariable("SQLSERVER_PORT") ?? "1433";
var pg = Environment.GetEnvironmentVariable("SQLSERVER_PG") ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=dalbevel";

if (args.Length > 0 && args[0] == "load")
{
    using var sql = new SqlConnection($"Data Source=127.0.0.1,{port};Initial Catalog=dalbevel;User ID=sa;Password=sa;Encrypt=false");
    sql.Open();
    foreach (var file in args.Skip(1)) new SqlCommand(File.ReadAllText(file), sql).ExecuteNonQuery();
    return;
}

using (var setup = new NpgsqlConnection(pg))
{
    setup.Open();
    new NpgsqlCommand(Tds.Setup, setup).ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(port));
listener.Start();
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Tds.Serve(client, pg));
}

static class Tds
{
    // What T-SQL has and PostgreSQL lacks: REPLACE on a numeric, '+' on strings
    public const string Setup = @"
CREATE OR REPLACE FUNCTION replace(numeric, text, text) RETURNS text AS 'SELECT replace($1::text, $2, $3)' LANGUAGE sql IMMUTABLE;
DO $$ BEGIN CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat); EXCEPTION WHEN duplicate_function THEN NULL; END $$;";

    static readonly (Regex, string)[] Rewrites =
    {
        (new Regex(@"with\s*\(\s*nolock\s*\)", RegexOptions.IgnoreCase), ""),
        (new Regex(@"\bISNULL\s*\(", RegexOptions.IgnoreCase), "COALESCE("),
        (new Regex(@"\bconvert\s*\(\s*nvarchar\s*\(\s*8\s*\)\s*,\s*(.+?)\s*,\s*112\s*\)", RegexOptions.IgnoreCase), "to_char($1, 'YYYYMMDD')"),
        (new Regex(@"\bnvarchar\b", RegexOptions.IgnoreCase), "varchar"),
        (new Regex(@"\btinyint\b", RegexOptions.IgnoreCase), "smallint"),
        (new Regex(@"\bmoney\b", RegexOptions.IgnoreCase), "numeric(19, 4)"),
        (new Regex(@"\bdatetime\b", RegexOptions.IgnoreCase), "timestamp"),
    };

    // Latin1_General_CI_AS
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    // VERSION 16.0, ENCRYPTION not supported
    static readonly byte[] Prelogin = { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 };

    public static void Serve(TcpClient client, string pg)
    {
        using var stream = client.GetStream();
        try
        {
            while (true)
            {
                var (type, message) = Read(stream);
                // Any login gets a LOGINACK without its user or password being checked, unlike SQL
                // Server; other packet types, such as an attention to cancel, get no reply, where
                // SQL Server answers an attention with a DONE token.
                if (type == 0x12) Send(stream, Prelogin);
                else if (type == 0x10) Send(stream, LoginAck());
                else if (type == 0x01) Send(stream, Execute(pg, Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), new List<NpgsqlParameter>()));
                else if (type == 0x03) Send(stream, Rpc(pg, message));
            }
        }
        catch (IOException)
        {
        }
    }

    static (byte, byte[]) Read(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 1) == 0);
        return (header[0], message.ToArray());
    }

    static void Send(Stream stream, byte[] data)
    {
        const int room = 4096 - 8;
        for (int at = 0, id = 1; ; at += room, id++)
        {
            int length = Math.Min(room, data.Length - at);
            bool last = at + length == data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 });
            stream.Write(data, at, length);
            if (last) return;
        }
    }

    static int HeadersLength(byte[] message) => BitConverter.ToInt32(message, 0);

    static byte[] LoginAck()
    {
        var (buffer, w) = Writer();
        var name = Encoding.Unicode.GetBytes("SqlServer");
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + name.Length));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0, 0, 4 });
        w.Write((byte)(name.Length / 2));
        w.Write(name);
        w.Write(new byte[] { 16, 0, 0, 0 });
        w.Write((byte)0xE3);
        w.Write((ushort)8);
        w.Write((byte)7);
        w.Write((byte)5);
        w.Write(Collation);
        w.Write((byte)0);
        Done(w, 0, 0, 0);
        return buffer.ToArray();
    }

    // sp_executesql: the statement, the declaration list, then the parameters
    static byte[] Rpc(string pg, byte[] message)
    {
        var r = new BinaryReader(new MemoryStream(message));
        r.ReadBytes(HeadersLength(message));
        var procedure = r.ReadUInt16();
        r.ReadBytes(procedure == 0xFFFF ? 4 : procedure * 2 + 2);
        var values = new List<(string, string)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            values.Add((name, NVarChar(r)));
        }
        return Execute(pg, values[0].Item2, values.Skip(2).Select(v => new NpgsqlParameter(v.Item1, (object)v.Item2 ?? DBNull.Value)).ToList());
    }

    // NVARCHAR(n), NVARCHAR(MAX) or NTEXT
    static string NVarChar(BinaryReader r)
    {
        var type = r.ReadByte();
        var size = type == 0x63 ? r.ReadInt32() : r.ReadUInt16();
        r.ReadBytes(5);
        int length;
        if (type == 0x63) length = r.ReadInt32();
        else if (size != 0xFFFF) length = r.ReadUInt16() is var n && n == 0xFFFF ? -1 : n;
        else if (r.ReadUInt64() == ulong.MaxValue) length = -1;
        else
        {
            var text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) > 0;) text.Write(r.ReadBytes(chunk));
            return Encoding.Unicode.GetString(text.ToArray());
        }
        return length < 0 ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
    }

    static byte[] Execute(string pg, string sql, List<NpgsqlParameter> parameters)
    {
        var (buffer, w) = Writer();
        try
        {
            foreach (var (pattern, replacement) in Rewrites) sql = pattern.Replace(sql, replacement);
            // A new PostgreSQL connection per statement means temp tables, open transactions and
            // SET options don't last across statements of one client connection, as they do in a
            // SQL Server session.
            using var connection = new NpgsqlConnection(pg);
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddRange(parameters.ToArray());
            using var reader = command.ExecuteReader();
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
                Results(w, reader, rows);
            } while (reader.NextResult());
            Done(w, (ushort)(reader.RecordsAffected < 0 ? 0 : 0x10), 0xC3, Math.Max(0, reader.RecordsAffected));
        }
        catch (Exception e)
        {
            var text = Encoding.Unicode.GetBytes(e.Message);
            var server = Encoding.Unicode.GetBytes("SqlServer");
            w.Write((byte)0xAA);
            w.Write((ushort)(15 + text.Length + server.Length));
            // Every failure is reported as error 50000, state 1, class 16 with PostgreSQL's
            // message, not with the number SQL Server would give.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(text.Length / 2));
            w.Write(text);
            w.Write((byte)(server.Length / 2));
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            Done(w, 2, 0, 0);
        }
        return buffer.ToArray();
    }

    // COLMETADATA, ROW and DONE: integers as INTN, numerics as NUMERICN, the rest as NVARCHAR
    static void Results(BinaryWriter w, NpgsqlDataReader reader, List<object[]> rows)
    {
        var columns = reader.GetColumnSchema();
        var sizes = new int[columns.Count];
        var scales = new int[columns.Count];
        w.Write((byte)0x81);
        w.Write((ushort)columns.Count);
        for (int i = 0; i < columns.Count; i++)
        {
            var type = reader.GetFieldType(i);
            // Types other than short, int, long and decimal go out as NVARCHAR(4000) text, so
            // dates and booleans reach SqlClient as strings rather than as their SQL Server types,
            // and every column is flagged nullable whatever its definition.
            sizes[i] = type == typeof(short) ? 2 : type == typeof(int) ? 4 : type == typeof(long) ? 8 : type == typeof(decimal) ? 17 : 0;
            w.Write(0);
            w.Write((ushort)1);
            if (sizes[i] == 17)
            {
                scales[i] = columns[i].NumericScale ?? rows.Select(row => row[i] is decimal d ? d.Scale : 0).DefaultIfEmpty().Max();
                w.Write(new byte[] { 0x6C, 17, 38, (byte)scales[i] });
            }
            else if (sizes[i] > 0) w.Write(new byte[] { 0x26, (byte)sizes[i] });
            else
            {
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            w.Write((byte)columns[i].ColumnName.Length);
            w.Write(Encoding.Unicode.GetBytes(columns[i].ColumnName));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                if (row[i] is DBNull) w.Write(sizes[i] > 0 ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                else if (sizes[i] == 17)
                {
                    var d = (decimal)row[i];
                    var digits = BigInteger.Parse(Math.Abs(d).ToString("F" + scales[i], CultureInfo.InvariantCulture).Replace(".", "")).ToByteArray();
                    w.Write(new byte[] { 17, (byte)(d < 0 ? 0 : 1) });
                    w.Write(digits);
                    w.Write(new byte[16 - digits.Length]);
                }
                else if (sizes[i] > 0)
                {
                    w.Write((byte)sizes[i]);
                    w.Write(BitConverter.GetBytes(Convert.ToInt64(row[i])), 0, sizes[i]);
                }
                else
                {
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                }
            }
        }
        Done(w, 0x11, 0xC1, rows.Count);
    }

    static void Done(BinaryWriter w, ushort status, ushort command, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    static (MemoryStream, BinaryWriter) Writer()
    {
        var buffer = new MemoryStream();
        return (buffer, new BinaryWriter(buffer, Encoding.Unicode));
    }
}
