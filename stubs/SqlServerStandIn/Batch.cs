// SQL Server stand-in: runs one T-SQL batch. Splits it into statements, carries out DECLARE/SET @v, IF/ELSE,
// BEGIN..END, USE, BEGIN/COMMIT/ROLLBACK TRAN and EXEC itself, and sends every other statement, translated, to
// PostgreSQL, writing its rows and DONE tokens. EXEC proc and DBCC NAME call PostgreSQL functions of that name
// (proc / dbcc_name, e.g. defined by a sql/0*.sql file); StatementRewrites takes other statements PostgreSQL lacks.
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

public sealed class Batch
{
    static readonly HashSet<string> StatementStart = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT","INSERT","UPDATE","DELETE","DECLARE","SET","IF","BEGIN","EXEC","EXECUTE","WITH","USE","PRINT","CREATE","ALTER",
        "DROP","TRUNCATE","MERGE","RETURN","DBCC","COMMIT","ROLLBACK","WHILE",
    };
    static readonly Dictionary<string, Catalog> Catalogs = new();   // by database

    /// <summary>
    /// Statement rewrites tried before a statement is run: each gets the statement's tokens and returns replacement
    /// T-SQL (run in its place) or null. For statements PostgreSQL has no form of (ALTER INDEX, ...).
    /// </summary>
    public static readonly List<Func<List<Tok>, string?>> StatementRewrites = new() { Translator.AlterIndexRebuild };

    readonly TdsSession _session;
    readonly TokenWriter _w;
    Dictionary<string, (object? value, NpgsqlDbType type)> _vars = new(StringComparer.OrdinalIgnoreCase);
    bool _rpc;
    long _rowCount;

    public Batch(TdsSession session, TokenWriter w) { _session = session; _w = w; }

    public async Task RunAsync(string sql, Dictionary<string, (object? value, NpgsqlDbType type)> vars, bool rpc)
    {
        _vars = vars;
        _rpc = rpc;
        try
        {
            var toks = Translator.Tokenize(sql);
            var i = 0;
            while (i < toks.Count) await RunStatementAsync(toks, ref i);
            if (rpc) { _w.ReturnStatus(0); _w.Done(0, 0, 0, TokenWriter.DONEPROC); }
            else if (!_w.EndLastDone()) _w.Done(0, 0, 0, TokenWriter.DONE);
        }
        catch (Exception ex)
        {
            // Any error ends the batch, so the statements after it are not run; SQL Server, unless
            // XACT_ABORT is on, carries on after a statement-level error such as a key violation.
            var (number, message) = ex switch
            {
                PostgresException pg => (ErrorNumber(pg.SqlState), pg.MessageText + (pg.Detail != null ? " " + pg.Detail : "")),
                NpgsqlException n => (50000, n.Message),
                _ => (102, ex.Message),
            };
            Console.Error.WriteLine($"error {number}: {message}");
            _w.Error(number, message);
            if (rpc) { _w.Done(0x0002 | 0x0001, 0, 0, TokenWriter.DONEINPROC); _w.ReturnStatus(-6); _w.Done(0x0002, 0, 0, TokenWriter.DONEPROC); }
            else _w.Done(0x0002, 0, 0, TokenWriter.DONE);
        }
    }

    static int ErrorNumber(string state) => state switch
    {
        "42P01" => 208, "42703" => 207, "23505" => 2627, "23503" => 547, "23502" => 515, "22012" => 8134,
        "42601" => 102, "22P02" => 245, "42883" => 195, _ => 50000,
    };

    // Statement parsing works on the token list; `ref i` moves past what was run (or skipped).
    Task RunStatementAsync(List<Tok> t, ref int i)
    {
        while (i < t.Count && t[i].IsSym(";")) i++;
        if (i >= t.Count) return Task.CompletedTask;
        var k = t[i];
        if (k.Is("BEGIN") && i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION")))
        {
            i = SkipSimple(t, i);
            return _session.BeginAsync(_w);
        }
        if (k.Is("COMMIT") || k.Is("ROLLBACK"))
        {
            i = SkipSimple(t, i);
            return k.Is("COMMIT") ? _session.CommitAsync(_w) : _session.RollbackAsync(_w);
        }
        if (k.Is("BEGIN"))
        {
            var block = Block(t, i, out i);
            return RunBlockAsync(block);
        }
        if (k.Is("IF"))
        {
            var condEnd = i + 1;
            var depth = 0;
            while (condEnd < t.Count && !(depth == 0 && (t[condEnd].Is("BEGIN") || (StatementStart.Contains(t[condEnd].Text) && t[condEnd].Kind == TokKind.Word && !t[condEnd - 1].IsSym("(")))))
            {
                if (t[condEnd].IsSym("(")) depth++;
                else if (t[condEnd].IsSym(")")) depth--;
                condEnd++;
            }
            var cond = t.GetRange(i + 1, condEnd - i - 1);
            var thenStart = condEnd;
            var thenEnd = SkipStatement(t, thenStart);
            List<Tok>? elseBody = null;
            var after = thenEnd;
            if (after < t.Count && t[after].Is("ELSE"))
            {
                var elseEnd = SkipStatement(t, after + 1);
                elseBody = t.GetRange(after + 1, elseEnd - after - 1);
                after = elseEnd;
            }
            var thenBody = t.GetRange(thenStart, thenEnd - thenStart);
            i = after;
            return RunIfAsync(cond, thenBody, elseBody);
        }
        var end = SkipSimple(t, i);
        var stmt = t.GetRange(i, end - i);
        i = end;
        return RunSimpleAsync(stmt);
    }

    async Task RunBlockAsync(List<Tok> body)
    {
        var j = 0;
        while (j < body.Count) await RunStatementAsync(body, ref j);
    }

    async Task RunIfAsync(List<Tok> cond, List<Tok> thenBody, List<Tok>? elseBody)
    {
        var c = new List<Tok> { new(TokKind.Word, "SELECT"), new(TokKind.Word, "CASE"), new(TokKind.Word, "WHEN") };
        c.AddRange(cond);
        c.AddRange(Translator.Tokenize("THEN 1 ELSE 0 END"));
        var v = await ScalarAsync(c);
        var body = Convert.ToInt32(v) == 1 ? thenBody : elseBody;
        if (body != null) await RunBlockAsync(body);
    }

    /// <summary>BEGIN ... END: returns the inner tokens.</summary>
    static List<Tok> Block(List<Tok> t, int begin, out int after)
    {
        var depth = 0;
        for (var j = begin; j < t.Count; j++)
        {
            if (t[j].Is("BEGIN") || t[j].Is("CASE")) depth++;
            else if (t[j].Is("END") && --depth == 0)
            {
                after = j + 1;
                return t.GetRange(begin + 1, j - begin - 1);
            }
        }
        after = t.Count;
        return t.GetRange(begin + 1, t.Count - begin - 1);
    }

    /// <summary>End of the statement (a block, an IF, or a simple statement) starting at i.</summary>
    static int SkipStatement(List<Tok> t, int i)
    {
        if (i >= t.Count) return i;
        if (t[i].Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION")))) { Block(t, i, out var after); return after; }
        if (t[i].Is("IF"))
        {
            var j = i + 1;
            var depth = 0;
            while (j < t.Count && !(depth == 0 && (t[j].Is("BEGIN") || (StatementStart.Contains(t[j].Text) && !t[j - 1].IsSym("(")))))
            {
                if (t[j].IsSym("(")) depth++;
                else if (t[j].IsSym(")")) depth--;
                j++;
            }
            j = SkipStatement(t, j);
            if (j < t.Count && t[j].Is("ELSE")) j = SkipStatement(t, j + 1);
            return j;
        }
        return SkipSimple(t, i);
    }

    /// <summary>End of a simple statement: a top-level ';', END/ELSE outside CASE, or the next statement's keyword.</summary>
    static int SkipSimple(List<Tok> t, int i)
    {
        var first = t[i];
        var depth = 0;
        var cases = 0;
        var selectAllowed = first.Is("INSERT") || first.Is("WITH") ? 1 : 0;
        for (var j = i + 1; j < t.Count; j++)
        {
            var k = t[j];
            if (k.IsSym("(")) { depth++; continue; }
            if (k.IsSym(")")) { depth--; continue; }
            if (depth > 0) continue;
            if (k.IsSym(";")) return j + 1;
            if (k.Kind != TokKind.Word) continue;
            if (k.Is("VALUES") && first.Is("INSERT")) selectAllowed = 0;   // INSERT ... VALUES (...) SELECT: a new statement
            if (k.Is("CASE")) { cases++; continue; }
            if (k.Is("END")) { if (cases > 0) { cases--; continue; } return j; }
            if (k.Is("ELSE") && cases == 0) return j;
            if (!StatementStart.Contains(k.Text)) continue;
            var prev = t[j - 1];
            if (k.Is("SELECT") && (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT"))) continue;
            if (k.Is("SELECT") && selectAllowed > 0) { selectAllowed--; continue; }
            if (k.Is("SET") && first.Is("UPDATE")) continue;
            if ((k.Is("UPDATE") || k.Is("DELETE")) && prev.Is("ON")) continue;
            if (k.Is("WITH") && j + 1 < t.Count && t[j + 1].IsSym("(")) continue;
            if (k.Is("IF") && first.Is("DROP")) continue;
            if (first.Is("CREATE") || first.Is("ALTER") || first.Is("DBCC")) continue;
            if (first.Is("INSERT") && (k.Is("EXEC") || k.Is("EXECUTE"))) continue;
            if (k.Is("SELECT") && first.Is("DECLARE") && prev.IsSym("=")) continue;
            if (k.Is("SELECT") && (prev.IsSym("=") || prev.Is("AS") || prev.Is("EXISTS"))) continue;
            return j;
        }
        return t.Count;
    }

    // ── simple statements ───────────────────────────────────────────
    async Task RunSimpleAsync(List<Tok> s)
    {
        foreach (var rewrite in StatementRewrites)
            if (rewrite(s) is { } replaced)
            {
                var toks = Translator.Tokenize(replaced);
                var j = 0;
                while (j < toks.Count) await RunStatementAsync(toks, ref j);
                return;
            }
        var k = s[0];
        if (k.Is("DBCC"))
        {
            // DBCC NAME (args) [WITH options]: the PostgreSQL function dbcc_name(args), like EXEC
            var args = s.Count > 2 && s[2].IsSym("(") ? s.GetRange(3, Translator.Close(s, 2) - 3) : new List<Tok>();
            args = args.Select(a => a.Kind == TokKind.Word && !a.Text.StartsWith('@') ? new Tok(TokKind.Str, "'" + a.Text + "'") : a).ToList();   // options (TRUNCATEONLY, ...)
            var exec = new List<Tok> { new(TokKind.Word, "EXEC"), new(TokKind.Word, "dbcc_" + s[1].Text.ToLowerInvariant()) };
            exec.AddRange(args);
            await ExecAsync(exec);
            return;
        }
        if (k.Is("DECLARE")) { await DeclareAsync(s); return; }
        if (k.Is("SET"))
        {
            if (s.Count > 2 && s[1].Text.StartsWith('@') && !s[1].Text.StartsWith("@@"))
            {
                var name = s[1].Text[1..];
                var op = s[2].Text;
                var expr = s.GetRange(3, s.Count - 3).Where(x => !x.IsSym(";")).ToList();
                if (op is "+=" or "-=") expr = new List<Tok> { s[1], new(TokKind.Sym, op[..1]), new(TokKind.Sym, "(") }.Concat(expr).Append(new(TokKind.Sym, ")")).ToList();
                var v = await ScalarAsync(expr.Prepend(new Tok(TokKind.Word, "SELECT")).ToList());
                // Setting a variable that was never declared creates it here; SQL Server rejects
                // that with "Must declare the scalar variable".
                _vars[name] = (v, _vars.TryGetValue(name, out var old) ? old.type : NpgsqlDbType.Unknown);
            }
            // Options such as SET NOCOUNT ON have no effect here, so DONE tokens still carry row
            // counts; in SQL Server, NOCOUNT ON drops them.
            return;   // SET NOCOUNT / XACT_ABORT / ANSI options: nothing to do
        }
        // PRINT sends no message, and RETURN does not stop the batch, so the statements after it
        // still run; SQL Server sends PRINT text as an informational message, and RETURN exits at
        // once.
        if (k.Is("PRINT") || k.Is("RETURN")) return;
        if (k.Is("USE"))
        {
            await _session.UseDatabaseAsync(s[1].Text, _w);
            return;
        }
        if (k.Is("EXEC") || k.Is("EXECUTE")) { await ExecAsync(s); return; }
        if (k.Is("SELECT") && s.Count > 2 && s[1].Text.StartsWith('@') && !s[1].Text.StartsWith("@@") && s[2].IsSym("="))
        {
            await SelectAssignAsync(s);
            return;
        }
        await ExecuteAsync(s);
    }

    async Task DeclareAsync(List<Tok> s)
    {
        // DECLARE @a type [= expr] [, @b type [= expr]]
        var parts = new List<List<Tok>> { new() };
        var depth = 0;
        foreach (var x in s.Skip(1).Where(x => !x.IsSym(";")))
        {
            if (x.IsSym("(")) depth++;
            else if (x.IsSym(")")) depth--;
            if (depth == 0 && x.IsSym(",")) { parts.Add(new()); continue; }
            parts[^1].Add(x);
        }
        foreach (var p in parts.Where(p => p.Count > 1))
        {
            var name = p[0].Text[1..];
            var typeStart = p[1].Is("AS") ? 2 : 1;
            var eq = p.FindIndex(x => x.IsSym("="));
            var type = Translator.MapType(p.GetRange(typeStart, (eq < 0 ? p.Count : eq) - typeStart));
            object? value = null;
            if (eq >= 0)
            {
                var q = new List<Tok> { new(TokKind.Word, "SELECT"), new(TokKind.Word, "CAST"), new(TokKind.Sym, "(") };
                q.AddRange(p.Skip(eq + 1));
                q.Add(new(TokKind.Word, "AS"));
                q.AddRange(p.GetRange(typeStart, eq - typeStart));
                q.Add(new(TokKind.Sym, ")"));
                value = await ScalarAsync(q);
            }
            // A second DECLARE of the same name quietly replaces the variable; SQL Server rejects
            // it as already declared.
            _vars[name] = (value, PgType(Translator.Emit(type)));
        }
    }

    static NpgsqlDbType PgType(string type) => type.Split('(')[0].Trim().ToLowerInvariant() switch
    {
        "uuid" => NpgsqlDbType.Uuid, "boolean" => NpgsqlDbType.Boolean, "smallint" => NpgsqlDbType.Smallint,
        "int" or "integer" => NpgsqlDbType.Integer, "bigint" => NpgsqlDbType.Bigint, "numeric" or "decimal" => NpgsqlDbType.Numeric,
        "float8" => NpgsqlDbType.Double, "float4" => NpgsqlDbType.Real, "date" => NpgsqlDbType.Date,
        "timestamp" => NpgsqlDbType.Timestamp, "bytea" => NpgsqlDbType.Bytea, _ => NpgsqlDbType.Unknown,
    };

    async Task SelectAssignAsync(List<Tok> s)
    {
        // SELECT @a = expr, @b = expr [FROM ...]: run the SELECT and keep the last row's values
        var q = new List<Tok>();
        var targets = new List<string>();
        var depth = 0;
        for (var j = 1; j < s.Count; j++)
        {
            if (s[j].IsSym("(")) depth++;
            else if (s[j].IsSym(")")) depth--;
            var start = j == 1 || (depth == 0 && s[j - 1].IsSym(","));
            if (start && s[j].Text.StartsWith('@') && j + 1 < s.Count && s[j + 1].IsSym("=")) { targets.Add(s[j].Text[1..]); j++; continue; }
            q.Add(s[j]);
        }
        q.Insert(0, new Tok(TokKind.Word, "SELECT"));
        await using var cmd = await CommandAsync(q, new());
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            for (var c = 0; c < targets.Count; c++)
                _vars[targets[c]] = (r.IsDBNull(c) ? null : r.GetValue(c), _vars.TryGetValue(targets[c], out var old) ? old.type : NpgsqlDbType.Unknown);
    }

    /// <summary>EXEC proc [@p =] arg, ...: a PostgreSQL function of that name (in the tsql schema or the database).</summary>
    async Task ExecAsync(List<Tok> s)
    {
        var j = 1;
        if (s.Count > 3 && s[1].Text.StartsWith('@') && s[2].IsSym("=")) j = 3;   // EXEC @rc = proc
        var name = new List<Tok> { s[j++] };
        while (j + 1 < s.Count && s[j].IsSym(".")) { name.Add(s[j]); name.Add(s[j + 1]); j += 2; }
        var procName = name[^1].Text;
        var args = new List<Tok>();
        var depth = 0;
        for (; j < s.Count; j++)
        {
            if (s[j].IsSym(";")) break;
            if (s[j].IsSym("(")) depth++;
            else if (s[j].IsSym(")")) depth--;
            if (depth == 0 && s[j].Text.StartsWith('@') && j + 1 < s.Count && s[j + 1].IsSym("="))
            {
                args.Add(new Tok(TokKind.Word, s[j].Text[1..].ToLowerInvariant()));
                args.Add(new Tok(TokKind.Sym, "=>"));
                j++;
                continue;
            }
            if (s[j].Is("OUTPUT") || s[j].Is("OUT")) continue;
            args.Add(s[j]);
        }
        var isVoid = await ScalarAsync(new List<Tok>
        {
            new(TokKind.Word, "SELECT"), new(TokKind.Word, "bool_and"), new(TokKind.Sym, "("), new(TokKind.Word, "prorettype"),
            new(TokKind.Sym, "="), new(TokKind.Str, "'void'"), new(TokKind.Sym, "::"), new(TokKind.Word, "regtype"), new(TokKind.Sym, ")"),
            new(TokKind.Word, "FROM"), new(TokKind.Word, "pg_proc"), new(TokKind.Word, "WHERE"), new(TokKind.Word, "lower"),
            new(TokKind.Sym, "("), new(TokKind.Word, "proname"), new(TokKind.Sym, ")"), new(TokKind.Sym, "="),
            new(TokKind.Str, "'" + procName.ToLowerInvariant().Replace("'", "''") + "'"),
        });
        // The missing procedure reaches the client as error 102 through the catch in RunAsync; SQL
        // Server reports error 2812 for this.
        if (isVoid is null) throw new InvalidOperationException($"Could not find stored procedure '{procName}'.");
        var call = new List<Tok>(name) { new(TokKind.Sym, "(") };
        call.AddRange(args);
        call.Add(new(TokKind.Sym, ")"));
        var q = new List<Tok> { new(TokKind.Word, "SELECT") };
        if (!(bool)isVoid) q.AddRange(new[] { new Tok(TokKind.Sym, "*"), new Tok(TokKind.Word, "FROM") });
        q.AddRange(call);
        await ExecuteAsync(q, sendRows: !(bool)isVoid);
    }

    // ── PostgreSQL ──────────────────────────────────────────────────
    async Task<NpgsqlCommand> CommandAsync(List<Tok> stmt, Dictionary<string, string> names)
    {
        var pg = _session.Pg!;
        Catalog? catalog;
        lock (Catalogs) Catalogs.TryGetValue(_session.Database, out catalog);
        if (catalog == null)
        {
            catalog = await Catalog.LoadAsync(pg, _session.Transaction);
            lock (Catalogs) Catalogs[_session.Database] = catalog;
        }
        var ctx = new Translator.Context { Catalog = catalog, Global = Global };
        var sql = Translator.Translate(stmt, ctx, names);
        if (Environment.GetEnvironmentVariable("STANDIN_TRACE") == "1") Console.WriteLine("PG: " + sql);
        var cmd = new NpgsqlCommand(sql, pg, _session.Transaction);
        foreach (var (name, (value, type)) in _vars)
        {
            if (!sql.Contains("@" + name.ToLowerInvariant(), StringComparison.Ordinal)) continue;
            var p = new NpgsqlParameter(name.ToLowerInvariant(), value ?? DBNull.Value);
            if (type != NpgsqlDbType.Unknown || value is string || value == null) p.NpgsqlDbType = type;
            cmd.Parameters.Add(p);
        }
        return cmd;
    }

    string Global(string name) => name.ToUpperInvariant() switch
    {
        "@@SPID" => "pg_backend_pid()",
        "@@VERSION" => "version()",
        "@@ROWCOUNT" => _rowCount.ToString(),
        "@@TRANCOUNT" => _session.Transaction != null ? "1" : "0",
        "@@SERVERNAME" => "'SQLSTANDIN'",
        "@@IDENTITY" => "lastval()",
        "@@ERROR" => "0",
        _ => throw new NotSupportedException($"{name} is not supported."),
    };

    async Task<object?> ScalarAsync(List<Tok> q)
    {
        await using var cmd = await CommandAsync(q, new());
        var v = await InSavepointAsync(() => cmd.ExecuteScalarAsync());
        return v is DBNull ? null : v;
    }

    /// <summary>Inside a transaction each statement gets a savepoint, so a failed one leaves the transaction usable.</summary>
    async Task<T> InSavepointAsync<T>(Func<Task<T>> run)
    {
        var tx = _session.Transaction;
        if (tx == null) return await run();
        await tx.SaveAsync("stmt");
        try
        {
            var r = await run();
            await tx.ReleaseAsync("stmt");
            return r;
        }
        catch
        {
            await tx.RollbackAsync("stmt");
            throw;
        }
    }

    async Task ExecuteAsync(List<Tok> stmt, bool sendRows = true)
    {
        var names = new Dictionary<string, string>();
        await using var cmd = await CommandAsync(stmt, names);
        string ColumnName(string pgName)
        {
            if (pgName == "?column?") return "";
            if (pgName != pgName.ToLowerInvariant()) return pgName;   // quoted: already spelled
            if (names.TryGetValue(pgName, out var spelled)) return spelled;
            // an expression without alias is named after its function in PostgreSQL, and has no name in SQL Server
            return stmt.Any(x => x.Kind == TokKind.Word && x.Text.Equals(pgName, StringComparison.OrdinalIgnoreCase)) || pgName is "case" or "coalesce" or "int4" or "text" ? "" : pgName;
        }
        var isDdl = stmt[0].Is("CREATE") || stmt[0].Is("ALTER") || stmt[0].Is("DROP");
        await InSavepointAsync(async () =>
        {
            await using var reader = await cmd.ExecuteReaderAsync();
            var first = true;
            do
            {
                if (reader.FieldCount > 0 && sendRows)
                {
                    var rows = await _w.ResultSetAsync(reader, ColumnName);
                    _rowCount = rows;
                    _w.Done(0x0001 | 0x0010, 0xC1, rows, _rpc ? TokenWriter.DONEINPROC : TokenWriter.DONE);
                }
                else if (first && reader.FieldCount == 0)
                {
                    _rowCount = Math.Max(reader.RecordsAffected, 0);
                    var counted = reader.RecordsAffected >= 0;
                    _w.Done((ushort)(0x0001 | (counted ? 0x0010 : 0)), 0xC5, _rowCount, _rpc ? TokenWriter.DONEINPROC : TokenWriter.DONE);
                }
                first = false;
            } while (await reader.NextResultAsync());
            return 0;
        });
        if (isDdl) lock (Catalogs) Catalogs.Remove(_session.Database);
    }
}
