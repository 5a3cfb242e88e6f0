// SQL Server stand-in: rewrites one T-SQL statement (as tokens) into PostgreSQL. General rules only:
// identifiers resolved case-insensitively to the catalog's spelling, [brackets], N'..', TOP n -> LIMIT, OUTER/CROSS APPLY
// -> LATERAL, ISNULL/IIF/GETDATE/CONVERT/TRY_CAST/COUNT/STRING_AGG/FORMAT/DATEADD/DATEDIFF, T-SQL type names,
// LIKE -> ILIKE, bit columns compared with 0/1, table hints, @@ functions, UPDATE alias SET .. FROM ...
// Functions and operators PostgreSQL lacks (string +, bit = int, OBJECT_ID, COL_LENGTH, DB_ID, SERVERPROPERTY, ...)
// live in the tsql schema created by sql/00-tsql.sql; catalog views can be added the same way (sql/0*.sql).
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

public enum TokKind { Word, Quoted, Str, Num, Sym }

public sealed record Tok(TokKind Kind, string Text)
{
    public bool Is(string word) => Kind == TokKind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsSym(string s) => Kind == TokKind.Sym && Text == s;
    public override string ToString() => Text;
}

/// <summary>Names of the catalog (schemas, relations, columns) of one PostgreSQL database, for identifier spelling.</summary>
public sealed class Catalog
{
    public readonly Dictionary<string, string> Schemas = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, List<(string schema, string name)>> Relations = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, List<(string name, string type)>> Columns = new(StringComparer.OrdinalIgnoreCase);   // key: schema.relation

    public static async Task<Catalog> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction? tx)
    {
        var c = new Catalog();
        await using (var cmd = new NpgsqlCommand(
            "SELECT nspname FROM pg_namespace WHERE nspname NOT LIKE 'pg\\_%' AND nspname NOT IN ('information_schema','tsql')", conn, tx))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) c.Schemas.TryAdd(r.GetString(0), r.GetString(0));
        await using (var cmd = new NpgsqlCommand(@"
            SELECT n.nspname, cl.relname, a.attname, format_type(a.atttypid, a.atttypmod)
            FROM pg_class cl JOIN pg_namespace n ON n.oid = cl.relnamespace
            LEFT JOIN pg_attribute a ON a.attrelid = cl.oid AND a.attnum > 0 AND NOT a.attisdropped
            WHERE cl.relkind IN ('r','v','m','p','f') AND n.nspname NOT LIKE 'pg\_%' AND n.nspname NOT IN ('information_schema','tsql')
            ORDER BY n.nspname = 'dbo' DESC, n.nspname, cl.relname, a.attnum", conn, tx))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                var key = r.GetString(0) + "." + r.GetString(1);
                if (!c.Columns.TryGetValue(key, out var cols))
                {
                    c.Columns[key] = cols = new();
                    if (!c.Relations.TryGetValue(r.GetString(1), out var rels)) c.Relations[r.GetString(1)] = rels = new();
                    rels.Add((r.GetString(0), r.GetString(1)));
                }
                if (!r.IsDBNull(2)) cols.Add((r.GetString(2), r.GetString(3)));
            }
        return c;
    }
}

public static class Translator
{
    static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT","FROM","WHERE","AND","OR","NOT","NULL","IS","IN","EXISTS","JOIN","LEFT","RIGHT","INNER","OUTER","FULL","CROSS",
        "ON","AS","ORDER","BY","GROUP","HAVING","UNION","ALL","DISTINCT","CASE","WHEN","THEN","ELSE","END","BETWEEN","LIKE",
        "ESCAPE","INSERT","INTO","VALUES","UPDATE","SET","DELETE","TOP","ASC","DESC","WITH","OVER","PARTITION","DECLARE","IF",
        "BEGIN","EXEC","EXECUTE","TRUE","FALSE","LIMIT","OFFSET","FETCH","NEXT","ROWS","ROW","ONLY","PERCENT","APPLY","EXCEPT",
        "INTERSECT","ANY","SOME","PRIMARY","KEY","DEFAULT","CREATE","ALTER","DROP","TABLE","INDEX","VIEW","USING","OUTPUT",
    };

    /// <summary>
    /// TINYINT maps to smallint, which accepts negatives and values above 255 that SQL Server
    /// rejects. DATETIME keeps exact milliseconds instead of SQL Server's 1/300-second steps.
    /// SMALLDATETIME keeps whole seconds where SQL Server rounds to the minute.
    /// </summary>
    static readonly Dictionary<string, string> TypeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["NVARCHAR"] = "varchar", ["NCHAR"] = "char", ["UNIQUEIDENTIFIER"] = "uuid", ["DATETIME"] = "timestamp(3)",
        ["DATETIME2"] = "timestamp", ["SMALLDATETIME"] = "timestamp(0)", ["BIT"] = "boolean", ["TINYINT"] = "smallint",
        ["MONEY"] = "numeric(19,4)", ["SMALLMONEY"] = "numeric(10,4)", ["FLOAT"] = "float8", ["REAL"] = "float4",
        ["NTEXT"] = "text", ["TEXT"] = "text", ["VARBINARY"] = "bytea", ["BINARY"] = "bytea", ["IMAGE"] = "bytea",
        ["SQL_VARIANT"] = "text", ["SYSNAME"] = "varchar(128)", ["DATETIMEOFFSET"] = "timestamptz",
    };

    // ── tokenizer ───────────────────────────────────────────────────
    public static List<Tok> Tokenize(string sql)
    {
        var t = new List<Tok>();
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && At(sql, i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
            if (c == '/' && At(sql, i + 1) == '*') { var e = sql.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? sql.Length : e + 2; continue; }
            if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
            {
                if (c != '\'') i++;
                var sb = new StringBuilder("'");
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == '\'' && At(sql, i + 1) == '\'') { sb.Append("''"); i += 2; continue; }
                    if (sql[i] == '\'') { i++; break; }
                    sb.Append(sql[i++]);
                }
                t.Add(new Tok(TokKind.Str, sb.Append('\'').ToString()));
                continue;
            }
            if (c == '[' || c == '"')
            {
                var close = c == '[' ? ']' : '"';
                var sb = new StringBuilder();
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == close && At(sql, i + 1) == close) { sb.Append(close); i += 2; continue; }
                    if (sql[i] == close) { i++; break; }
                    sb.Append(sql[i++]);
                }
                t.Add(new Tok(TokKind.Quoted, sb.ToString()));
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(sql, i + 1))))
            {
                var s = i;
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.' ||
                       ((sql[i] == 'e' || sql[i] == 'E') && (char.IsDigit(At(sql, i + 1)) || At(sql, i + 1) is '-' or '+'))
                       || ((sql[i] == '-' || sql[i] == '+') && (At(sql, i - 1) is 'e' or 'E')))) i++;
                t.Add(new Tok(TokKind.Num, sql[s..i]));
                continue;
            }
            if (char.IsLetter(c) || c is '_' or '@' or '#')
            {
                var s = i;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '#' or '$')) i++;
                t.Add(new Tok(TokKind.Word, sql[s..i]));
                continue;
            }
            var two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
            if (two is "<=" or ">=" or "<>" or "!=" or "||" or "::" or "+=" or "-=" or "!<" or "!>")
            {
                t.Add(new Tok(TokKind.Sym, two));
                i += 2;
                continue;
            }
            t.Add(new Tok(TokKind.Sym, c.ToString()));
            i++;
        }
        return t;
    }

    static char At(string s, int i) => i >= 0 && i < s.Length ? s[i] : '\0';

    public static string Emit(IEnumerable<Tok> toks)
    {
        var sb = new StringBuilder();
        foreach (var t in toks)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(t.Kind == TokKind.Quoted ? "\"" + t.Text.Replace("\"", "\"\"") + "\"" : t.Text);
        }
        return sb.ToString();
    }

    /// <summary>Index of the parenthesis closing the one at <paramref name="open"/>.</summary>
    public static int Close(List<Tok> t, int open)
    {
        var depth = 0;
        for (var i = open; i < t.Count; i++)
        {
            if (t[i].IsSym("(")) depth++;
            else if (t[i].IsSym(")") && --depth == 0) return i;
        }
        return t.Count - 1;
    }

    /// <summary>Splits the tokens in [from, to) at top-level commas.</summary>
    static List<List<Tok>> Args(List<Tok> t, int from, int to)
    {
        var res = new List<List<Tok>> { new() };
        var depth = 0;
        for (var i = from; i < to; i++)
        {
            if (t[i].IsSym("(")) depth++;
            else if (t[i].IsSym(")")) depth--;
            if (depth == 0 && t[i].IsSym(",")) { res.Add(new()); continue; }
            res[^1].Add(t[i]);
        }
        return res;
    }

    // ── statement translation ───────────────────────────────────────
    public sealed class Context
    {
        public required Catalog Catalog;
        public required Func<string, string> Global;   // @@ names → SQL
        public List<(string schema, string name)> Referenced = new();
        public Dictionary<string, (string schema, string name)> Aliases = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Translates one statement; <paramref name="names"/> receives the spellings the query uses.</summary>
    public static string Translate(List<Tok> stmt, Context ctx, Dictionary<string, string> names)
    {
        // a result column is spelled as its alias (SELECT fk.name AS FK), other names as first written
        foreach (var (tok, i) in stmt.Select((t, i) => (t, i)))
            if ((tok.Kind == TokKind.Word || tok.Kind == TokKind.Quoted) && i > 0 && stmt[i - 1].Is("AS"))
                names.TryAdd(tok.Text.ToLowerInvariant(), tok.Text);
        foreach (var (tok, i) in stmt.Select((t, i) => (t, i)))
            if ((tok.Kind == TokKind.Word || tok.Kind == TokKind.Quoted) && !(i + 1 < stmt.Count && stmt[i + 1].IsSym("(")))
                names.TryAdd(tok.Text.ToLowerInvariant(), tok.Text);
        ctx.Referenced = stmt.Where(t => t.Kind is TokKind.Word or TokKind.Quoted && ctx.Catalog.Relations.ContainsKey(t.Text))
                             .SelectMany(t => ctx.Catalog.Relations[t.Text]).Distinct().ToList();
        // table aliases: relation [AS] alias
        for (var i = 0; i + 1 < stmt.Count; i++)
        {
            if (stmt[i].Kind is not (TokKind.Word or TokKind.Quoted) || !ctx.Catalog.Relations.TryGetValue(stmt[i].Text, out var rels)) continue;
            if (i + 1 < stmt.Count && stmt[i + 1].IsSym(".")) continue;
            var a = stmt[i + 1].Is("AS") ? i + 2 : i + 1;
            if (a >= stmt.Count || stmt[a].Kind is not (TokKind.Word or TokKind.Quoted) || Reserved.Contains(stmt[a].Text) && stmt[a].Kind == TokKind.Word) continue;
            var schema = i > 1 && stmt[i - 1].IsSym(".") ? stmt[i - 2].Text : null;
            var rel = rels.FirstOrDefault(r => schema == null || r.schema.Equals(schema, StringComparison.OrdinalIgnoreCase));
            if (rel.name != null) ctx.Aliases.TryAdd(stmt[a].Text, rel);
        }
        stmt = RewriteUpdateFrom(stmt);
        return Emit(Rewrite(stmt, 0, stmt.Count, ctx));
    }

    /// <summary>
    /// ALTER INDEX ALL|name ON t REBUILD [WITH (ONLINE=ON)] → REINDEX TABLE t | INDEX name [CONCURRENTLY], one of
    /// <see cref="Batch.StatementRewrites"/>. (DBCC CHECKDB / SHRINKFILE and sp_updatestats: sql/41-diagnostics-catalog.sql.)
    /// </summary>
    public static string? AlterIndexRebuild(List<Tok> t)
    {
        if (t.Count < 5 || !t[0].Is("ALTER") || !t[1].Is("INDEX")) return null;
        int on = t.FindIndex(x => x.Is("ON")), rebuild = t.FindIndex(x => x.Is("REBUILD")), online = t.FindIndex(x => x.Is("ONLINE"));
        if (on < 0 || rebuild < on) return null;
        var concurrently = online > rebuild && online + 2 < t.Count && t[online + 2].Is("ON") ? "CONCURRENTLY " : "";
        return t[2].Is("ALL")
            ? "REINDEX TABLE " + concurrently + Emit(t.GetRange(on + 1, rebuild - on - 1))
            : "REINDEX INDEX " + concurrently + Emit(t.GetRange(2, on - 2));
    }

    /// <summary>UPDATE a SET .. FROM T a JOIN U u ON c .. WHERE w  →  UPDATE T a SET .. FROM U u .. WHERE c AND (w).</summary>
    static List<Tok> RewriteUpdateFrom(List<Tok> t)
    {
        if (t.Count < 4 || !t[0].Is("UPDATE") || !t[2].Is("SET") || t[1].Kind is not (TokKind.Word or TokKind.Quoted)) return t;
        var alias = t[1].Text;
        int from = -1, where = -1, depth = 0;
        for (var i = 3; i < t.Count; i++)
        {
            if (t[i].IsSym("(")) depth++;
            else if (t[i].IsSym(")")) depth--;
            else if (depth == 0 && t[i].Is("FROM") && from < 0) from = i;
            else if (depth == 0 && t[i].Is("WHERE") && from >= 0) where = i;
        }
        if (from < 0) return t;
        // first FROM item: name [AS] alias
        var j = from + 1;
        var tableEnd = j + 1;
        while (tableEnd + 1 < t.Count && t[tableEnd].IsSym(".")) tableEnd += 2;
        var a = tableEnd < t.Count && t[tableEnd].Is("AS") ? tableEnd + 1 : tableEnd;
        if (a >= t.Count || !t[a].Text.Equals(alias, StringComparison.OrdinalIgnoreCase)) return t;
        var table = t.GetRange(j, tableEnd - j);
        var sets = t.GetRange(3, from - 3);
        // SET targets may not be qualified in PostgreSQL
        for (var i = 0; i + 2 < sets.Count; i++)
            if (sets[i].Text.Equals(alias, StringComparison.OrdinalIgnoreCase) && sets[i + 1].IsSym(".") && (i == 0 || sets[i - 1].IsSym(",")))
                sets.RemoveRange(i, 2);
        var end = where < 0 ? t.Count : where;
        var rest = t.GetRange(a + 1, end - a - 1);
        var conds = new List<List<Tok>>();
        var items = new List<Tok>();
        for (var i = 0; i < rest.Count; i++)
        {
            if (rest[i].Is("INNER")) continue;
            if (rest[i].Is("JOIN")) { if (items.Count > 0) items.Add(new Tok(TokKind.Sym, ",")); continue; }
            if (rest[i].Is("ON"))
            {
                var c = new List<Tok>();
                var d = 0;
                for (i++; i < rest.Count && !(d == 0 && (rest[i].Is("JOIN") || rest[i].Is("INNER"))); i++)
                {
                    if (rest[i].IsSym("(")) d++;
                    else if (rest[i].IsSym(")")) d--;
                    c.Add(rest[i]);
                }
                i--;
                conds.Add(c);
                continue;
            }
            items.Add(rest[i]);
        }
        if (where >= 0) conds.Add(t.GetRange(where + 1, t.Count - where - 1));
        var res = new List<Tok> { t[0] };
        res.AddRange(table);
        res.Add(t[a]);
        res.Add(t[2]);
        res.AddRange(sets);
        if (items.Count > 0) { res.Add(new Tok(TokKind.Word, "FROM")); res.AddRange(items); }
        if (conds.Count > 0)
        {
            res.Add(new Tok(TokKind.Word, "WHERE"));
            for (var k = 0; k < conds.Count; k++)
            {
                if (k > 0) res.Add(new Tok(TokKind.Word, "AND"));
                res.Add(new Tok(TokKind.Sym, "("));
                res.AddRange(conds[k]);
                res.Add(new Tok(TokKind.Sym, ")"));
            }
        }
        return res;
    }

    static Tok W(string s) => new(TokKind.Word, s);
    static Tok S(string s) => new(TokKind.Sym, s);

    /// <summary>Rewrites the tokens in [from, to); a TOP found at this level becomes a LIMIT at its end.</summary>
    static List<Tok> Rewrite(List<Tok> t, int from, int to, Context ctx)
    {
        var o = new List<Tok>();
        List<Tok>? limit = null;
        var closeApply = new Stack<int>();
        for (var i = from; i < to; i++)
        {
            var k = t[i];
            var next = i + 1 < to ? t[i + 1] : null;
            var prev = i > from ? t[i - 1] : null;

            if (k.Is("TOP") && prev != null && (prev.Is("SELECT") || prev.Is("DISTINCT")))
            {
                if (next!.IsSym("("))
                {
                    var c = Close(t, i + 1);
                    limit = Rewrite(t, i + 2, c, ctx);
                    i = c;
                }
                else { limit = new() { next }; i++; }
                // PERCENT is dropped, so TOP (10) PERCENT becomes LIMIT 10 and returns ten rows,
                // whereas SQL Server returns ten percent of the rows.
                if (i + 1 < to && t[i + 1].Is("PERCENT")) i++;
                continue;
            }
            if ((k.Is("OUTER") || k.Is("CROSS")) && next != null && next.Is("APPLY"))
            {
                o.AddRange(k.Is("OUTER") ? new[] { W("LEFT"), W("JOIN"), W("LATERAL") } : new[] { W("CROSS"), W("JOIN"), W("LATERAL") });
                i++;
                // the applied subquery or function, then [AS] alias [(columns)]
                var j = i + 1;
                if (j < to && t[j].Kind == TokKind.Word && j + 1 < to && t[j + 1].IsSym("(")) j++;
                while (j + 1 < to && t[j].Kind == TokKind.Word && t[j + 1].IsSym(".")) j += 2;
                if (j < to && t[j].Kind == TokKind.Word && j + 1 < to && t[j + 1].IsSym("(")) j++;
                var end = Close(t, j);
                o.AddRange(Rewrite(t, i + 1, end + 1, ctx));
                i = end;
                if (i + 1 < to && t[i + 1].Is("AS")) { o.Add(t[++i]); }
                if (i + 1 < to && t[i + 1].Kind is TokKind.Word or TokKind.Quoted && !Reserved.Contains(t[i + 1].Text) || (i + 1 < to && t[i + 1].Kind == TokKind.Quoted))
                    o.Add(Name(t, ++i, ctx));
                if (i + 1 < to && t[i + 1].IsSym("(")) { var c = Close(t, i + 1); o.AddRange(Rewrite(t, i + 1, c + 1, ctx)); i = c; }
                if (k.Is("OUTER")) o.AddRange(new[] { W("ON"), W("TRUE") });
                continue;
            }
            if (k.Kind == TokKind.Word && next != null && next.IsSym("(") && !(prev != null && prev.IsSym(".")))
            {
                var c = Close(t, i + 1);
                var fn = Function(k.Text.ToUpperInvariant(), t, i + 1, c, ctx);
                if (fn != null)
                {
                    o.AddRange(fn);
                    i = c;
                    if (k.Is("STRING_AGG") && i + 1 < to && t[i + 1].Is("WITHIN")) i = Close(t, i + 3);
                    continue;
                }
                o.Add(k);
                continue;
            }
            if (k.Kind == TokKind.Sym && k.Text == "(")
            {
                var c = Close(t, i);
                // table hints: WITH (NOLOCK) / (NOLOCK); OPTION (...)
                var first = i + 1 < c ? t[i + 1] : null;
                // Locking and access hints are discarded and change nothing, whereas SQL Server
                // honours them; for example, NOLOCK reads uncommitted rows and UPDLOCK takes
                // update locks.
                if (first != null && first.Kind == TokKind.Word && IsHint(first.Text) && (prev == null || !prev.Is("IN")))
                {
                    if (o.Count > 0 && o[^1].Is("WITH")) o.RemoveAt(o.Count - 1);
                    i = c;
                    continue;
                }
                // Query hints in OPTION (...) are removed together with the OPTION word, so none
                // of them affects the query as it would in SQL Server.
                if (prev != null && prev.Is("OPTION")) { o.RemoveAt(o.Count - 1); i = c; continue; }
                o.Add(k);
                o.AddRange(Rewrite(t, i + 1, c, ctx));
                o.Add(t[c]);
                i = c;
                continue;
            }
            if (k.Kind == TokKind.Word && k.Text.StartsWith("@@")) { o.Add(W(ctx.Global(k.Text))); continue; }
            if (k.Kind == TokKind.Word && k.Text.StartsWith('@')) { o.Add(W(k.Text.ToLowerInvariant())); continue; }
            // Every LIKE becomes the case-insensitive ILIKE, whereas in SQL Server LIKE follows
            // the collation and is case-sensitive under a case-sensitive one.
            if (k.Is("LIKE")) { o.Add(W("ILIKE")); continue; }
            if (k.IsSym(";")) continue;
            if (k.Kind == TokKind.Num && (k.Text == "0" || k.Text == "1"))
            {
                // a bit column compared with (or set to) 0/1
                var other = prev != null && (prev.IsSym("=") || prev.IsSym("<>") || prev.IsSym("!=")) ? i - 2
                          : next != null && (next.IsSym("=") || next.IsSym("<>") || next.IsSym("!=")) ? i + 2 : -1;
                if (other >= from && other < to && IsBoolColumn(t[other], ctx)) { o.Add(W(k.Text == "1" ? "TRUE" : "FALSE")); continue; }
            }
            if (k.Kind is TokKind.Word or TokKind.Quoted) { o.Add(Name(t, i, ctx)); continue; }
            o.Add(k);
        }
        if (limit != null) { o.Add(W("LIMIT")); o.AddRange(limit); }
        return o;
    }

    static bool IsHint(string w) => w.ToUpperInvariant() is "NOLOCK" or "READUNCOMMITTED" or "ROWLOCK" or "UPDLOCK" or "HOLDLOCK" or "READPAST" or "TABLOCK" or "PAGLOCK" or "NOEXPAND" or "FORCESEEK";

    static bool IsBoolColumn(Tok k, Context ctx) =>
        k.Kind is TokKind.Word or TokKind.Quoted &&
        ctx.Referenced.Any(r => ctx.Catalog.Columns[r.schema + "." + r.name].Any(c => c.type == "boolean" && c.name.Equals(k.Text, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Spells an identifier as the catalog does (quoted), or leaves it for PostgreSQL to fold.</summary>
    static Tok Name(List<Tok> t, int i, Context ctx)
    {
        var k = t[i];
        if (k.Kind == TokKind.Word && (Reserved.Contains(k.Text) || k.Text.StartsWith('#'))) return k;
        var cat = ctx.Catalog;
        var afterDot = i > 0 && t[i - 1].IsSym(".");
        var beforeDot = i + 1 < t.Count && t[i + 1].IsSym(".");
        string? spelled = null;
        if (afterDot && i > 1 && cat.Schemas.ContainsKey(t[i - 2].Text) && cat.Relations.TryGetValue(k.Text, out var inSchema))
            spelled = inSchema.FirstOrDefault(r => r.schema.Equals(t[i - 2].Text, StringComparison.OrdinalIgnoreCase)).name;
        if (spelled == null && beforeDot && !afterDot && cat.Schemas.TryGetValue(k.Text, out var schema)) spelled = schema;
        // after "x." where x is no schema of this database, only a column can follow
        var qualifiedByAlias = afterDot && i > 1 && !cat.Schemas.ContainsKey(t[i - 2].Text) && !(i > 3 && t[i - 3].IsSym("."));
        var unknownSchema = afterDot && !qualifiedByAlias && i > 1 && !cat.Schemas.ContainsKey(t[i - 2].Text);
        if (spelled == null && qualifiedByAlias && ctx.Aliases.TryGetValue(t[i - 2].Text, out var aliased))
            spelled = cat.Columns[aliased.schema + "." + aliased.name].FirstOrDefault(c => c.name.Equals(k.Text, StringComparison.OrdinalIgnoreCase)).name;
        if (spelled == null && !unknownSchema)
            spelled = ctx.Referenced.SelectMany(r => cat.Columns[r.schema + "." + r.name])
                                    .FirstOrDefault(c => c.name.Equals(k.Text, StringComparison.OrdinalIgnoreCase)).name;
        // an unqualified name several relations spell differently (an alias such as "AS Columns") is left to PostgreSQL
        if (spelled == null && !afterDot && cat.Relations.TryGetValue(k.Text, out var rels) && rels.Select(r => r.name).Distinct().Count() == 1)
            spelled = rels[0].name;
        if (spelled == null && !unknownSchema)
        {
            var all = cat.Columns.Values.SelectMany(c => c).Where(c => c.name.Equals(k.Text, StringComparison.OrdinalIgnoreCase))
                         .Select(c => c.name).Distinct().ToList();
            if (all.Count == 1) spelled = all[0];
        }
        if (spelled != null) return new Tok(TokKind.Quoted, spelled);
        // an unknown [Name] folds like an unquoted one, so it matches the same name written without brackets
        if (k.Kind == TokKind.Quoted && k.Text.Length > 0 && !char.IsDigit(k.Text[0]) && k.Text.All(c => char.IsLetterOrDigit(c) || c == '_'))
            return new Tok(TokKind.Quoted, k.Text.ToLowerInvariant());
        return k;
    }

    static List<Tok> Map(List<Tok> arg, Context ctx) => arg.Count == 0 ? arg : Rewrite(arg, 0, arg.Count, ctx);

    /// <summary>T-SQL type name tokens as a PostgreSQL type.</summary>
    public static List<Tok> MapType(List<Tok> type)
    {
        if (type.Count == 0) return type;
        var name = type[0].Text;
        var hasMax = type.Any(x => x.Is("MAX"));
        var pg = TypeNames.TryGetValue(name, out var m) ? m : name;
        if (hasMax || pg is "bytea" or "text") return new() { W(pg is "char" or "varchar" ? "text" : pg) };
        if (pg.Contains('(')) return new() { W(pg) };
        var res = new List<Tok> { W(pg) };
        res.AddRange(type.Skip(1));
        return res;
    }

    static List<Tok>? Function(string name, List<Tok> t, int open, int close, Context ctx)
    {
        var args = Args(t, open + 1, close);
        List<Tok> Call(string fn, IEnumerable<List<Tok>> a)
        {
            var r = new List<Tok> { W(fn), S("(") };
            var first = true;
            foreach (var x in a) { if (!first) r.Add(S(",")); first = false; r.AddRange(Map(x, ctx)); }
            r.Add(S(")"));
            return r;
        }
        List<Tok> DatePart(List<Tok> a) => new() { new Tok(TokKind.Str, "'" + a[0].Text.ToLowerInvariant() + "'") };
        switch (name)
        {
            case "ISNULL":
                // ISNULL(bitColumn, 0/1): the replacement is a bit too
                if (args.Count == 2 && args[1].Count == 1 && args[1][0].Text is "0" or "1" && args[0].Count > 0 && IsBoolColumn(args[0][^1], ctx))
                    args[1] = new() { W(args[1][0].Text == "1" ? "TRUE" : "FALSE") };
                // COALESCE takes a type common to all its arguments, whereas SQL Server's ISNULL
                // returns the first argument's type and truncates a longer replacement to fit that
                // type.
                return Call("COALESCE", args);
            case "IIF":
            {
                var r = new List<Tok> { W("CASE"), W("WHEN") };
                r.AddRange(Map(args[0], ctx)); r.Add(W("THEN")); r.AddRange(Map(args[1], ctx));
                r.Add(W("ELSE")); r.AddRange(Map(args[2], ctx)); r.Add(W("END"));
                return r;
            }
            // LOCALTIMESTAMP and now() give the start time of the current PostgreSQL transaction,
            // so every call within one transaction returns the same value. SQL Server evaluates
            // GETDATE, SYSDATETIME, GETUTCDATE and SYSUTCDATETIME anew in each statement.
            case "GETDATE": case "SYSDATETIME": return new() { W("LOCALTIMESTAMP") };
            case "GETUTCDATE": case "SYSUTCDATETIME": return new() { S("("), W("now()"), W("AT"), W("TIME"), W("ZONE"), new Tok(TokKind.Str, "'UTC'"), S(")") };
            case "NEWID": return new() { W("gen_random_uuid()") };
            case "DATEADD": case "DATEDIFF": case "DATEPART": case "DATENAME":
                return Call(name.ToLowerInvariant(), args.Skip(1).Prepend(DatePart(args[0])));
            case "FORMAT": return Call("tsql.format", args);
            case "COUNT": case "COUNT_BIG":
            {
                var r = new List<Tok> { W("CAST"), S("("), W("COUNT"), S("(") };
                r.AddRange(Map(t.GetRange(open + 1, close - open - 1), ctx));
                r.AddRange(new[] { S(")"), W("AS"), W(name == "COUNT" ? "int" : "bigint"), S(")") });
                return r;
            }
            case "CAST": case "TRY_CAST":
            {
                var inner = t.GetRange(open + 1, close - open - 1);
                var asAt = LastTopLevel(inner, "AS");
                var expr = Map(inner.GetRange(0, asAt), ctx);
                var type = MapType(inner.GetRange(asAt + 1, inner.Count - asAt - 1));
                var cast = new List<Tok> { W("CAST"), S("(") };
                cast.AddRange(expr); cast.Add(W("AS")); cast.AddRange(type); cast.Add(S(")"));
                // TRY_CAST to a non-numeric type such as date or uuid becomes a plain CAST. That
                // CAST raises an error on bad input, where SQL Server returns NULL.
                if (name == "CAST" || !(type[0].Text is "int" or "integer" or "bigint" or "smallint" or "numeric" or "decimal" or "float8")) return cast;
                // TRY_CAST to a number: NULL when the text is not a number
                var r = new List<Tok> { W("CASE"), W("WHEN"), W("CAST"), S("(") };
                r.AddRange(expr);
                r.AddRange(new[] { W("AS"), W("text"), S(")"), S("~"), new Tok(TokKind.Str, @"'^\s*[-+]?[0-9]+(\.[0-9]*)?\s*$'"), W("THEN") });
                r.AddRange(cast); r.Add(W("END"));
                return r;
            }
            // TRY_CONVERT is emitted exactly like CONVERT, so a value that cannot be converted
            // raises an error instead of giving NULL as it does in SQL Server.
            case "CONVERT": case "TRY_CONVERT":
            {
                var type = MapType(args[0]);
                var r = new List<Tok> { W("CAST"), S("(") };
                if (args.Count > 2) r.AddRange(Call("tsql.convert_style", new[] { args[1], args[2] }));
                else r.AddRange(Map(args[1], ctx));
                r.Add(W("AS")); r.AddRange(type); r.Add(S(")"));
                return r;
            }
            case "STRING_AGG":
            {
                var r = new List<Tok> { W("string_agg"), S("("), W("CAST"), S("(") };
                r.AddRange(Map(args[0], ctx));
                r.AddRange(new[] { W("AS"), W("text"), S(")"), S(",") });
                r.AddRange(Map(args[1], ctx));
                // WITHIN GROUP (ORDER BY ...) follows the call in T-SQL; it goes inside in PostgreSQL
                if (close + 1 < t.Count && t[close + 1].Is("WITHIN"))
                {
                    var g = close + 3;
                    r.AddRange(Rewrite(t, g + 1, Close(t, g), ctx));
                }
                r.Add(S(")"));
                return r;
            }
            case "LEN": return Call("tsql.len", args);
            default: return null;
        }
    }

    static int LastTopLevel(List<Tok> t, string word)
    {
        var depth = 0;
        var at = -1;
        for (var i = 0; i < t.Count; i++)
        {
            if (t[i].IsSym("(")) depth++;
            else if (t[i].IsSym(")")) depth--;
            else if (depth == 0 && t[i].Is(word)) at = i;
        }
        return at;
    }
}
