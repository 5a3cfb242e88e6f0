// SQL Server stand-in: one client connection speaking TDS 7.4 ([MS-TDS]) — PRELOGIN without encryption, LOGIN7,
// SQL batches, RPC (sp_executesql and named procedures), transaction manager requests and attention — with each
// statement run on PostgreSQL through the Batch interpreter.
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>
/// Serves one TDS client connection. A loop reads each message from its packets and dispatches it
/// by type: prelogin, login, SQL batch, RPC, transaction request or attention. It then sends the
/// tokens gathered in a TokenWriter back as reply packets, sized to the negotiated packet size. The
/// session holds one PostgreSQL connection for the current database and at most one open
/// transaction, shared by batches, RPCs and transaction requests. Requests are handled strictly one
/// after another.
/// </summary>
public sealed class TdsSession
{
    const byte PktSqlBatch = 0x01, PktRpc = 0x03, PktReply = 0x04, PktAttention = 0x06, PktTransaction = 0x0E,
               PktLogin7 = 0x10, PktPrelogin = 0x12;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // Latin1_General_CI_AS

    readonly TcpClient _client;
    readonly NetworkStream _net;
    int _packetSize = 4096;
    long _transactionId;
    public string Database { get; private set; } = "master";
    public NpgsqlConnection? Pg { get; private set; }
    public NpgsqlTransaction? Transaction { get; private set; }

    public TdsSession(TcpClient client)
    {
        _client = client;
        _net = client.GetStream();
    }

    public async Task RunAsync()
    {
        try
        {
            while (true)
            {
                var (type, status, payload) = await ReadMessageAsync();
                if (type < 0) break;
                // Resetting the connection here only rolls back an open transaction. SQL Server's
                // reset also clears other session state, such as temporary tables and SET options,
                // which this stub leaves as they are.
                if ((status & 0x08) != 0 && Transaction != null) await RollbackAsync(null);   // RESETCONNECTION
                var w = new TokenWriter();
                switch (type)
                {
                    case PktPrelogin: await SendAsync(Prelogin()); continue;
                    case PktLogin7: await LoginAsync(payload, w); break;
                    case PktSqlBatch:
                        await new Batch(this, w).RunAsync(Encoding.Unicode.GetString(payload, SkipAllHeaders(payload),
                            payload.Length - SkipAllHeaders(payload)), new(), rpc: false);
                        break;
                    case PktRpc: await RpcAsync(payload, w); break;
                    case PktTransaction: await TransactionRequestAsync(payload, w); break;
                    // The attention is acknowledged without cancelling anything, because this loop
                    // has already answered the previous request in full before reading the next
                    // message. SQL Server cancels the request that is still running.
                    case PktAttention: w.Done(0x0020, 0, 0, TokenWriter.DONE); break;
                    default: w.Error(102, $"Unsupported TDS packet type 0x{type:X2}"); w.Done(0x0002, 0, 0, TokenWriter.DONE); break;
                }
                await SendAsync(w.ToArray());
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception ex) { Console.Error.WriteLine(ex); }
        finally
        {
            if (Pg != null) await Pg.DisposeAsync();
            _client.Dispose();
        }
    }

    // ── packets ──────────────────────────────────────────────────────
    async Task<(int type, int status, byte[] payload)> ReadMessageAsync()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        int type = -1, status;
        do
        {
            if (!await ReadExactAsync(header)) return (-1, 0, Array.Empty<byte>());
            type = header[0];
            status = header[1];
            var len = (header[2] << 8) | header[3];
            var chunk = new byte[len - 8];
            if (!await ReadExactAsync(chunk)) return (-1, 0, Array.Empty<byte>());
            body.Write(chunk);
        } while ((status & 0x01) == 0);
        return (type, status, body.ToArray());
    }

    async Task<bool> ReadExactAsync(byte[] buf)
    {
        var read = 0;
        while (read < buf.Length)
        {
            var n = await _net.ReadAsync(buf.AsMemory(read));
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    async Task SendAsync(byte[] data)
    {
        var max = _packetSize - 8;
        byte id = 1;
        for (var off = 0; off < data.Length || off == 0; off += max)
        {
            var len = Math.Min(max, data.Length - off);
            var last = off + len >= data.Length;
            var pkt = new byte[len + 8];
            pkt[0] = PktReply;
            pkt[1] = (byte)(last ? 0x01 : 0x00);
            pkt[2] = (byte)((len + 8) >> 8);
            pkt[3] = (byte)(len + 8);
            pkt[6] = id++;
            Array.Copy(data, off, pkt, 8, len);
            await _net.WriteAsync(pkt);
            if (last) break;
        }
        await _net.FlushAsync();
    }

    static int SkipAllHeaders(byte[] p) => p.Length >= 4 ? BitConverter.ToInt32(p, 0) : 0;

    // ── PRELOGIN / LOGIN7 ────────────────────────────────────────────
    static byte[] Prelogin()
    {
        // options: VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS, terminator
        var data = new List<byte[]>
        {
            new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0, 0, 0, 0 }, new byte[] { 0 },
        };
        var ms = new MemoryStream();
        var offset = data.Count * 5 + 1;
        for (var i = 0; i < data.Count; i++)
        {
            ms.WriteByte((byte)i);
            ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
            ms.WriteByte((byte)(data[i].Length >> 8)); ms.WriteByte((byte)data[i].Length);
            offset += data[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (var d in data) ms.Write(d);
        return ms.ToArray();
    }

    async Task LoginAsync(byte[] p, TokenWriter w)
    {
        var requested = BitConverter.ToInt32(p, 8);
        if (requested >= 512 && requested <= 32767) _packetSize = requested;
        string Field(int at) => Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2);
        // Only the packet size and the database are taken from LOGIN7. The user name and password
        // are never checked, whereas SQL Server rejects a login with bad credentials.
        var database = Field(68);
        try
        {
            await UseDatabaseAsync(string.IsNullOrEmpty(database) ? "master" : database, w, "master");
        }
        catch (Exception ex)
        {
            w.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed. ({ex.Message})", 11);
            w.Done(0x0002, 0, 0, TokenWriter.DONE);
            return;
        }
        w.EnvChange(7, Collation, Array.Empty<byte>());
        w.EnvChange(4, _packetSize.ToString(), "4096");
        w.LoginAck();
        w.Done(0, 0, 0, TokenWriter.DONE);
    }

    /// <summary>Connects this session to the PostgreSQL database named (case-insensitively) like the SQL Server one.</summary>
    public async Task UseDatabaseAsync(string name, TokenWriter w, string? old = null)
    {
        string pgName;
        await using (var admin = new NpgsqlConnection(Program.PgBase + ";Database=postgres"))
        {
            await admin.OpenAsync();
            var cmd = new NpgsqlCommand("SELECT datname FROM pg_database WHERE lower(datname) = lower(@n) AND NOT datistemplate ORDER BY datname = @n DESC LIMIT 1", admin);
            cmd.Parameters.AddWithValue("n", Program.Prefix + name);
            pgName = await cmd.ExecuteScalarAsync() as string
                     ?? throw new InvalidOperationException($"Database '{name}' does not exist.");
        }
        var conn = new NpgsqlConnection(Program.PgBase + $";Database={pgName};Search Path=dbo,tsql,pg_catalog,public");
        await conn.OpenAsync();
        if (Pg != null) await Pg.DisposeAsync();
        Pg = conn;
        Transaction = null;
        w.EnvChange(1, pgName[Program.Prefix.Length..], old ?? Database);
        Database = pgName[Program.Prefix.Length..];
    }

    // ── RPC ──────────────────────────────────────────────────────────
    async Task RpcAsync(byte[] p, TokenWriter w)
    {
        var r = new BinaryReader(new MemoryStream(p));
        r.BaseStream.Position = SkipAllHeaders(p);
        var nameLen = r.ReadUInt16();
        string proc = nameLen == 0xFFFF ? ProcIdName(r.ReadUInt16()) : Encoding.Unicode.GetString(r.ReadBytes(nameLen * 2));
        r.ReadUInt16();   // option flags
        var args = new List<(string name, object? value, NpgsqlDbType type)>();
        while (r.BaseStream.Position < p.Length)
        {
            var pl = r.ReadByte();
            if (pl == 0xFF || pl == 0x80) break;   // next RPC in the batch: not used by the client
            var pname = Encoding.Unicode.GetString(r.ReadBytes(pl * 2));
            r.ReadByte();   // status flags
            var (value, type) = ParamReader.Read(r);
            args.Add((pname.TrimStart('@'), value, type));
        }
        var batch = new Batch(this, w);
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var sql = args[0].value as string ?? "";
            var vars = new Dictionary<string, (object? value, NpgsqlDbType type)>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in args.Skip(2)) vars[a.name] = (a.value, a.type);
            await batch.RunAsync(sql, vars, rpc: true);
        }
        else
        {
            // a named procedure: run as EXEC with the parameters passed by name
            var vars = args.ToDictionary(a => a.name, a => (a.value, a.type), StringComparer.OrdinalIgnoreCase);
            var call = "EXEC " + proc + " " + string.Join(", ", args.Select(a => "@" + a.name + " = @" + a.name));
            await batch.RunAsync(call, vars, rpc: true);
        }
    }

    static string ProcIdName(int id) => id switch
    {
        10 => "sp_executesql", 11 => "sp_prepare", 12 => "sp_execute", 13 => "sp_prepexec", 15 => "sp_unprepare",
        _ => "sp_proc" + id,
    };

    // ── transactions ─────────────────────────────────────────────────
    async Task TransactionRequestAsync(byte[] p, TokenWriter w)
    {
        var r = new BinaryReader(new MemoryStream(p));
        r.BaseStream.Position = SkipAllHeaders(p);
        var request = r.ReadUInt16();
        try
        {
            switch (request)
            {
                case 5: await BeginAsync(w); break;            // TM_BEGIN_XACT
                case 7: await CommitAsync(w); break;           // TM_COMMIT_XACT
                case 8: await RollbackAsync(w); break;         // TM_ROLLBACK_XACT
                // A save request is accepted but no savepoint is created, so a later rollback to
                // it cannot happen here as it would in SQL Server.
                case 9: break;                                 // TM_SAVE_XACT
                default: throw new NotSupportedException($"Transaction request {request} is not supported.");
            }
            w.Done(0, 0, 0, TokenWriter.DONE);
        }
        catch (Exception ex)
        {
            w.Error(3902, ex.Message);
            w.Done(0x0002, 0, 0, TokenWriter.DONE);
        }
    }

    public async Task BeginAsync(TokenWriter w)
    {
        if (Transaction != null) return;
        Transaction = await Pg!.BeginTransactionAsync();
        w.EnvChange(8, BitConverter.GetBytes(++_transactionId), Array.Empty<byte>());
    }

    public async Task CommitAsync(TokenWriter w)
    {
        if (Transaction == null) return;
        await Transaction.CommitAsync();
        Transaction = null;
        w.EnvChange(9, Array.Empty<byte>(), BitConverter.GetBytes(_transactionId));
    }

    public async Task RollbackAsync(TokenWriter? w)
    {
        if (Transaction == null) return;
        await Transaction.RollbackAsync();
        Transaction = null;
        w?.EnvChange(10, Array.Empty<byte>(), BitConverter.GetBytes(_transactionId));
    }
}

/// <summary>Reads an RPC parameter's TYPE_INFO and value into a CLR value and its PostgreSQL type.</summary>
static class ParamReader
{
    public static (object? value, NpgsqlDbType type) Read(BinaryReader r)
    {
        var t = r.ReadByte();
        switch (t)
        {
            case 0x30: return (r.ReadByte(), NpgsqlDbType.Smallint);
            case 0x34: return (r.ReadInt16(), NpgsqlDbType.Smallint);
            case 0x38: return (r.ReadInt32(), NpgsqlDbType.Integer);
            case 0x7F: return (r.ReadInt64(), NpgsqlDbType.Bigint);
            case 0x32: return (r.ReadByte() != 0, NpgsqlDbType.Boolean);
            case 0x3E: return (r.ReadDouble(), NpgsqlDbType.Double);
            case 0x3B: return (r.ReadSingle(), NpgsqlDbType.Real);
            case 0x26:   // INTN
            {
                r.ReadByte();
                var len = r.ReadByte();
                return len switch
                {
                    0 => (null, NpgsqlDbType.Integer),
                    1 => ((short)r.ReadByte(), NpgsqlDbType.Smallint),
                    2 => (r.ReadInt16(), NpgsqlDbType.Smallint),
                    4 => (r.ReadInt32(), NpgsqlDbType.Integer),
                    _ => (r.ReadInt64(), NpgsqlDbType.Bigint),
                };
            }
            case 0x68:   // BITN
            {
                r.ReadByte();
                var len = r.ReadByte();
                return (len == 0 ? null : r.ReadByte() != 0, NpgsqlDbType.Boolean);
            }
            case 0x6D:   // FLTN
            {
                r.ReadByte();
                var len = r.ReadByte();
                return (len == 0 ? null : len == 4 ? r.ReadSingle() : r.ReadDouble(), NpgsqlDbType.Double);
            }
            case 0x6A: case 0x6C:   // DECIMALN / NUMERICN
            {
                r.ReadByte();
                r.ReadByte();
                var scale = r.ReadByte();
                var len = r.ReadByte();
                if (len == 0) return (null, NpgsqlDbType.Numeric);
                var positive = r.ReadByte() == 1;
                var mag = new BigInteger(r.ReadBytes(len - 1), isUnsigned: true);
                var value = (decimal)mag / (decimal)BigInteger.Pow(10, scale);
                return (positive ? value : -value, NpgsqlDbType.Numeric);
            }
            case 0x6E:   // MONEYN
            {
                r.ReadByte();
                var len = r.ReadByte();
                if (len == 0) return (null, NpgsqlDbType.Numeric);
                if (len == 4) return (r.ReadInt32() / 10000m, NpgsqlDbType.Numeric);
                var hi = (long)r.ReadInt32();
                var lo = r.ReadUInt32();
                return (((hi << 32) | lo) / 10000m, NpgsqlDbType.Numeric);
            }
            case 0x24:   // GUID
            {
                r.ReadByte();
                var len = r.ReadByte();
                return (len == 0 ? null : new Guid(r.ReadBytes(16)), NpgsqlDbType.Uuid);
            }
            case 0x6F:   // DATETIMN
            {
                r.ReadByte();
                var len = r.ReadByte();
                if (len == 0) return (null, NpgsqlDbType.Timestamp);
                if (len == 4)
                {
                    var d = r.ReadUInt16(); var m = r.ReadUInt16();
                    return (new DateTime(1900, 1, 1).AddDays(d).AddMinutes(m), NpgsqlDbType.Timestamp);
                }
                var days = r.ReadInt32(); var ticks = r.ReadUInt32();
                return (new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0)), NpgsqlDbType.Timestamp);
            }
            case 0x28:   // DATEN
            {
                var len = r.ReadByte();
                return (len == 0 ? null : DateTime.MinValue.AddDays(ReadUInt24(r)), NpgsqlDbType.Date);
            }
            case 0x29: case 0x2A: case 0x2B:   // TIMEN / DATETIME2N / DATETIMEOFFSETN
            {
                var scale = r.ReadByte();
                var len = r.ReadByte();
                if (len == 0) return (null, t == 0x29 ? NpgsqlDbType.Time : NpgsqlDbType.Timestamp);
                var tlen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                var tb = r.ReadBytes(tlen);
                long units = 0;
                for (var i = tlen - 1; i >= 0; i--) units = (units << 8) | tb[i];
                var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
                if (t == 0x29) return (time, NpgsqlDbType.Time);
                var date = DateTime.MinValue.AddDays(ReadUInt24(r)).Add(time);
                // The offset is folded into the date and then dropped, so the value reaches
                // PostgreSQL as a plain timestamp. SQL Server's datetimeoffset keeps the offset
                // with the value.
                if (t == 0x2B) date = date.AddMinutes(r.ReadInt16());   // stored as UTC + offset
                return (date, NpgsqlDbType.Timestamp);
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:   // NVARCHAR / NCHAR / VARCHAR / CHAR
            {
                var max = r.ReadUInt16();
                r.ReadBytes(5);
                var bytes = max == 0xFFFF ? ReadPlp(r) : ReadShortLen(r);
                if (bytes == null) return (null, NpgsqlDbType.Unknown);
                var s = t is 0xE7 or 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                return (s, NpgsqlDbType.Unknown);
            }
            case 0x63: case 0x23: case 0x22:   // NTEXT / TEXT / IMAGE
            {
                r.ReadInt32();
                if (t != 0x22) r.ReadBytes(5);
                var len = r.ReadInt32();
                if (len < 0) return (null, t == 0x22 ? NpgsqlDbType.Bytea : NpgsqlDbType.Unknown);
                var bytes = r.ReadBytes(len);
                return t == 0x63 ? (Encoding.Unicode.GetString(bytes), NpgsqlDbType.Unknown)
                     : t == 0x23 ? (Encoding.Latin1.GetString(bytes), NpgsqlDbType.Unknown)
                     : (bytes, NpgsqlDbType.Bytea);
            }
            case 0xA5: case 0xAD:   // VARBINARY / BINARY
            {
                var max = r.ReadUInt16();
                return (max == 0xFFFF ? ReadPlp(r) : ReadShortLen(r), NpgsqlDbType.Bytea);
            }
            default: throw new NotSupportedException($"Parameter type 0x{t:X2} is not supported.");
        }
    }

    static int ReadUInt24(BinaryReader r) { var b = r.ReadBytes(3); return b[0] | (b[1] << 8) | (b[2] << 16); }

    static byte[]? ReadShortLen(BinaryReader r)
    {
        var len = r.ReadUInt16();
        return len == 0xFFFF ? null : r.ReadBytes(len);
    }

    static byte[]? ReadPlp(BinaryReader r)
    {
        var total = r.ReadUInt64();
        if (total == 0xFFFFFFFFFFFFFFFF) return null;
        var ms = new MemoryStream();
        for (uint len; (len = r.ReadUInt32()) != 0;) ms.Write(r.ReadBytes((int)len));
        return ms.ToArray();
    }
}
