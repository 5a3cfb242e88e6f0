// SQL Server stand-in: writes the TDS token stream of a reply (ENVCHANGE, LOGINACK, COLMETADATA, ROW, DONE*,
// ERROR, RETURNSTATUS), mapping PostgreSQL result columns onto SQL Server types.
using System.Numerics;
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

public sealed class TokenWriter
{
    public const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly MemoryStream _ms = new();
    readonly BinaryWriter _w;
    long _lastDoneStatusAt = -1;

    public TokenWriter() => _w = new BinaryWriter(_ms, Encoding.Unicode);

    public byte[] ToArray() => _ms.ToArray();

    /// <summary>Clears DONE_MORE on the last DONE token written; returns false when none was written.</summary>
    public bool EndLastDone()
    {
        if (_lastDoneStatusAt < 0) return false;
        var buf = _ms.GetBuffer();
        buf[_lastDoneStatusAt] &= unchecked((byte)~0x01);
        return true;
    }

    void BVarChar(string s) { _w.Write((byte)s.Length); _w.Write(Encoding.Unicode.GetBytes(s)); }
    void UsVarChar(string s) { _w.Write((ushort)s.Length); _w.Write(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
        _w.Write(type);
        BVarChar(newValue);
        BVarChar(oldValue);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        _w.Write((byte)0xE3);
        _w.Write((ushort)(1 + 1 + newValue.Length + 1 + oldValue.Length));
        _w.Write(type);
        _w.Write((byte)newValue.Length); _w.Write(newValue);
        _w.Write((byte)oldValue.Length); _w.Write(oldValue);
    }

    public void LoginAck()
    {
        const string prog = "Microsoft SQL Server";
        _w.Write((byte)0xAD);
        // The program name and the version bytes after it are fixed constants here, whatever backs
        // the connection, whereas SQL Server reports its own product name and build in LOGINACK.
        _w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4));
        _w.Write((byte)1);
        _w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(prog);
        _w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
    }

    public void Done(ushort status, ushort curCmd, long rows, byte token)
    {
        _w.Write(token);
        _lastDoneStatusAt = _ms.Position;
        _w.Write(status);
        _w.Write(curCmd);
        _w.Write(rows);
    }

    public void ReturnStatus(int value) { _w.Write((byte)0x79); _w.Write(value); }

    public void Error(int number, string message, byte severity = 16)
    {
        // The server name is a fixed string, the state is always 1, the procedure name is always
        // empty and the line number is always 1. SQL Server instead sends its own instance name
        // and the state, procedure and line that raised the error.
        const string server = "SqlServerStandIn";
        if (message.Length > 4000) message = message[..4000];
        _w.Write((byte)0xAA);
        _w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
        _w.Write(number);
        _w.Write((byte)1);
        _w.Write(severity);
        UsVarChar(message);
        BVarChar(server);
        BVarChar("");
        _w.Write(1);
    }

    // ── result sets ──────────────────────────────────────────────────
    enum Kind { Guid, Bit, Int2, Int4, Int8, Decimal, Float8, Float4, NVarChar, NVarCharMax, Date, DateTime2, VarBinaryMax }

    sealed record Column(string Name, Kind Kind, int Length, byte Precision, byte Scale);

    /// <summary>Reads all rows of the current result and writes COLMETADATA and ROW tokens; returns the row count.</summary>
    public async Task<long> ResultSetAsync(NpgsqlDataReader reader, Func<string, string> columnName)
    {
        var schema = await reader.GetColumnSchemaAsync();
        var rows = new List<object?[]>();
        while (await reader.ReadAsync())
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
            {
                if (reader.IsDBNull(i)) continue;
                var type = reader.GetFieldType(i);
                row[i] = type == typeof(decimal) ? reader.GetDecimal(i)
                       : type == typeof(DateTime) ? reader.GetDateTime(i)
                       : reader.GetValue(i);
            }
            rows.Add(row);
        }

        var cols = new Column[reader.FieldCount];
        for (var i = 0; i < cols.Length; i++)
        {
            var type = reader.GetFieldType(i);
            var pgType = reader.GetDataTypeName(i);
            var name = columnName(reader.GetName(i));
            var size = schema[i].ColumnSize ?? -1;
            cols[i] = type == typeof(Guid) ? new Column(name, Kind.Guid, 16, 0, 0)
                : type == typeof(bool) ? new Column(name, Kind.Bit, 1, 0, 0)
                : type == typeof(short) ? new Column(name, Kind.Int2, 2, 0, 0)
                : type == typeof(int) ? new Column(name, Kind.Int4, 4, 0, 0)
                : type == typeof(long) ? new Column(name, Kind.Int8, 8, 0, 0)
                : type == typeof(double) ? new Column(name, Kind.Float8, 8, 0, 0)
                : type == typeof(float) ? new Column(name, Kind.Float4, 4, 0, 0)
                : type == typeof(decimal) ? DecimalColumn(name, schema[i].NumericScale, rows, i)
                : type == typeof(DateTime) && pgType == "date" ? new Column(name, Kind.Date, 3, 0, 0)
                : type == typeof(DateTime) ? new Column(name, Kind.DateTime2, 8, 0, 7)
                : type == typeof(byte[]) ? new Column(name, Kind.VarBinaryMax, -1, 0, 0)
                : size > 0 && size <= 4000 ? new Column(name, Kind.NVarChar, size * 2, 0, 0)
                : new Column(name, Kind.NVarCharMax, -1, 0, 0);
        }

        _w.Write((byte)0x81);
        _w.Write((ushort)cols.Length);
        foreach (var c in cols)
        {
            _w.Write(0);                 // user type
            // Every column is declared nullable here, whatever PostgreSQL allows for it, while SQL
            // Server reports each result column's actual nullability.
            _w.Write((ushort)0x0009);    // nullable, updateable unknown
            switch (c.Kind)
            {
                case Kind.Guid: _w.Write((byte)0x24); _w.Write((byte)16); break;
                case Kind.Bit: _w.Write((byte)0x68); _w.Write((byte)1); break;
                case Kind.Int2: case Kind.Int4: case Kind.Int8: _w.Write((byte)0x26); _w.Write((byte)c.Length); break;
                case Kind.Float8: case Kind.Float4: _w.Write((byte)0x6D); _w.Write((byte)c.Length); break;
                case Kind.Decimal: _w.Write((byte)0x6A); _w.Write((byte)17); _w.Write(c.Precision); _w.Write(c.Scale); break;
                case Kind.Date: _w.Write((byte)0x28); break;
                // Every timestamp that is not a date is sent as datetime2 with scale 7, whatever
                // its declared precision. SQL Server sends a datetime column as datetime, and a
                // datetime2(n) column with its own scale.
                case Kind.DateTime2: _w.Write((byte)0x2A); _w.Write((byte)7); break;
                case Kind.VarBinaryMax: _w.Write((byte)0xA5); _w.Write((ushort)0xFFFF); break;
                case Kind.NVarChar: _w.Write((byte)0xE7); _w.Write((ushort)c.Length); _w.Write(Collation); break;
                case Kind.NVarCharMax: _w.Write((byte)0xE7); _w.Write((ushort)0xFFFF); _w.Write(Collation); break;
            }
            BVarChar(c.Name);
        }

        foreach (var row in rows)
        {
            _w.Write((byte)0xD1);
            for (var i = 0; i < cols.Length; i++) Value(cols[i], row[i]);
        }
        return rows.Count;
    }

    static Column DecimalColumn(string name, int? scale, List<object?[]> rows, int i)
    {
        // a computed numeric has no declared scale: the rows' own, at most 6 (T-SQL's scale for AVG and division)
        var s = scale ?? Math.Min(rows.Select(r => r[i] is decimal d ? d.Scale : 0).DefaultIfEmpty(0).Max(), 6);
        // Precision is always 38 and the scale comes from the column or the data, whereas SQL
        // Server sends the precision and scale that the result column was declared or computed
        // with.
        return new Column(name, Kind.Decimal, 17, 38, (byte)Math.Min(s, 18));
    }

    void Value(Column c, object? v)
    {
        if (v == null)
        {
            switch (c.Kind)
            {
                case Kind.NVarChar: _w.Write((ushort)0xFFFF); break;
                case Kind.NVarCharMax: case Kind.VarBinaryMax: _w.Write(ulong.MaxValue); break;
                default: _w.Write((byte)0); break;
            }
            return;
        }
        switch (c.Kind)
        {
            case Kind.Guid: _w.Write((byte)16); _w.Write(((Guid)v).ToByteArray()); break;
            case Kind.Bit: _w.Write((byte)1); _w.Write((bool)v ? (byte)1 : (byte)0); break;
            case Kind.Int2: _w.Write((byte)2); _w.Write((short)v); break;
            case Kind.Int4: _w.Write((byte)4); _w.Write((int)v); break;
            case Kind.Int8: _w.Write((byte)8); _w.Write((long)v); break;
            case Kind.Float8: _w.Write((byte)8); _w.Write((double)v); break;
            case Kind.Float4: _w.Write((byte)4); _w.Write((float)v); break;
            case Kind.Decimal:
            {
                var d = Math.Round((decimal)v, c.Scale);
                var bits = decimal.GetBits(d);
                var mag = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
                mag *= BigInteger.Pow(10, c.Scale - d.Scale);
                var bytes = new byte[16];
                mag.TryWriteBytes(bytes, out _, isUnsigned: true);
                _w.Write((byte)17);
                _w.Write(d < 0 ? (byte)0 : (byte)1);
                _w.Write(bytes);
                break;
            }
            case Kind.Date:
                _w.Write((byte)3);
                Write3((int)(((DateTime)v).Date - DateTime.MinValue).TotalDays);
                break;
            case Kind.DateTime2:
            {
                var dt = (DateTime)v;
                var ticks = dt.TimeOfDay.Ticks;
                _w.Write((byte)8);
                for (var k = 0; k < 5; k++) _w.Write((byte)(ticks >> (8 * k)));
                Write3((int)(dt.Date - DateTime.MinValue).TotalDays);
                break;
            }
            case Kind.VarBinaryMax: Plp((byte[])v); break;
            case Kind.NVarChar:
            {
                var b = Encoding.Unicode.GetBytes(Text(v));
                _w.Write((ushort)b.Length); _w.Write(b);
                break;
            }
            case Kind.NVarCharMax: Plp(Encoding.Unicode.GetBytes(Text(v))); break;
        }
    }

    static string Text(object v) => v switch
    {
        string s => s,
        Array a => string.Join(",", a.Cast<object>()),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    void Write3(int n) { _w.Write((byte)n); _w.Write((byte)(n >> 8)); _w.Write((byte)(n >> 16)); }

    void Plp(byte[] b)
    {
        _w.Write((ulong)b.Length);
        if (b.Length > 0) { _w.Write(b.Length); _w.Write(b); }
        _w.Write(0);
    }
}
