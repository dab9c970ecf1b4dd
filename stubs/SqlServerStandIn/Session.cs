// Stand-in for SQL Server: a small replacement that runs the project's T-SQL on SQLite, for tests and the example.
// It is NOT a SQL Server. This file: one open SQLite connection with the stand-in's helpers, catalog views,
// user-defined scalar functions, and the batch runner (one SQLite transaction per batch, buffered results).
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

internal sealed class UserFunction
{
    public string Name;
    public string Definition;
    public List<(string Name, string Type)> Parameters = new List<(string, string)>();
    public string ReturnType;
    public IList<TSqlStatement> Body;
}

internal sealed class Session : IDisposable
{
    public const string FunctionsTable = "__standin_functions";
    public readonly SqliteConnection Conn;
    public SqliteTransaction Tx;
    private readonly Dictionary<string, UserFunction> _functions = new Dictionary<string, UserFunction>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, string>> _columnTypes = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

    public static readonly string[] CatalogViews = { "TABLES", "COLUMNS", "TABLE_CONSTRAINTS", "KEY_COLUMN_USAGE" };

    public Session(string path)
    {
        var csb = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, DefaultTimeout = 30 };
        Conn = new SqliteConnection(csb.ToString());
        Conn.Open();
        try
        {
            Exec("PRAGMA busy_timeout = 30000;");
            TSqlValues.RegisterHelpers(Conn);
            Exec(CatalogSql);
        }
        catch
        {
            Conn.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        try { Tx?.Dispose(); } catch { }
        Tx = null;
        Conn.Dispose();
    }

    /// <summary>
    /// The catalog views built on this query report every table under catalog 'main' and schema
    /// 'dbo', list tables only, give NUMERIC_PRECISION 18 for any type without parentheses, and
    /// name each primary key 'PK_' plus the table name. SQL Server instead reports the real
    /// database and schema, includes views in TABLES, leaves precision NULL for character columns,
    /// and uses the declared or generated constraint name.
    /// </summary>
    private const string UserTables = "SELECT name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' AND name NOT LIKE '\\_\\_standin\\_%' ESCAPE '\\'";

    // INFORMATION_SCHEMA views answered from SQLite's own catalog (temp views: per connection, never in the file).
    private static readonly string CatalogSql = $@"
CREATE TEMP VIEW IF NOT EXISTS ""__is_TABLES"" AS
  SELECT 'main' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM ({UserTables});
CREATE TEMP VIEW IF NOT EXISTS ""__is_COLUMNS"" AS
  SELECT 'main' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, t.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION,
    p.dflt_value AS COLUMN_DEFAULT,
    CASE WHEN p.""notnull"" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE,
    lower(trim(CASE WHEN instr(p.type, '(') > 0 THEN substr(p.type, 1, instr(p.type, '(') - 1) ELSE p.type END)) AS DATA_TYPE,
    CASE WHEN instr(p.type, '(') = 0 THEN NULL
         WHEN lower(p.type) LIKE '%(max)%' THEN -1
         WHEN lower(trim(substr(p.type, 1, instr(p.type, '(') - 1))) IN ('nvarchar', 'varchar', 'nchar', 'char', 'varbinary', 'binary')
           THEN CAST(substr(p.type, instr(p.type, '(') + 1) AS INTEGER)
         ELSE NULL END AS CHARACTER_MAXIMUM_LENGTH,
    -- read for decimal columns: decimal(p, s), or decimal as decimal(18, 0)
    CASE WHEN instr(p.type, '(') = 0 THEN 18 ELSE CAST(substr(p.type, instr(p.type, '(') + 1) AS INTEGER) END AS NUMERIC_PRECISION,
    CASE WHEN instr(p.type, ',') = 0 THEN 0 ELSE CAST(trim(substr(p.type, instr(p.type, ',') + 1)) AS INTEGER) END AS NUMERIC_SCALE
  FROM ({UserTables}) t, pragma_table_info(t.name) p;
CREATE TEMP VIEW IF NOT EXISTS ""__is_TABLE_CONSTRAINTS"" AS
  SELECT 'main' AS CONSTRAINT_CATALOG, 'dbo' AS CONSTRAINT_SCHEMA, 'PK_' || t.name AS CONSTRAINT_NAME, 'dbo' AS TABLE_SCHEMA, t.name AS TABLE_NAME, 'PRIMARY KEY' AS CONSTRAINT_TYPE
  FROM ({UserTables}) t WHERE EXISTS (SELECT 1 FROM pragma_table_info(t.name) p WHERE p.pk > 0);
CREATE TEMP VIEW IF NOT EXISTS ""__is_KEY_COLUMN_USAGE"" AS
  SELECT 'main' AS CONSTRAINT_CATALOG, 'dbo' AS CONSTRAINT_SCHEMA, 'PK_' || t.name AS CONSTRAINT_NAME, 'dbo' AS TABLE_SCHEMA, t.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.pk AS ORDINAL_POSITION
  FROM ({UserTables}) t, pragma_table_info(t.name) p WHERE p.pk > 0;
";

    public void Exec(string sql, IEnumerable<SqliteParameter> args = null)
    {
        using var cmd = Conn.CreateCommand();
        cmd.Transaction = Tx;
        cmd.CommandText = sql;
        if (args != null) foreach (var a in args) cmd.Parameters.Add(a);
        cmd.ExecuteNonQuery();
    }

    public int NonQuery(string sql, List<SqliteParameter> args)
    {
        using var cmd = Conn.CreateCommand();
        cmd.Transaction = Tx;
        cmd.CommandText = sql;
        cmd.Parameters.AddRange(args);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Runs a query and buffers it; values are converted by declared type, else by hint (by column name).</summary>
    public ResultSet Query(string sql, List<SqliteParameter> args, Dictionary<string, string> hints, bool convert = true)
    {
        using var cmd = Conn.CreateCommand();
        cmd.Transaction = Tx;
        cmd.CommandText = sql;
        cmd.Parameters.AddRange(args);
        using var r = cmd.ExecuteReader();
        int n = r.FieldCount;
        var rs = new ResultSet { Names = new string[n], TypeNames = new string[n], FieldTypes = new Type[n] };
        for (int i = 0; i < n; i++)
        {
            var name = r.GetName(i);
            rs.Names[i] = name.StartsWith(Emitter.NoNamePrefix, StringComparison.Ordinal) ? "" : name;
            string decl = null;
            try { decl = r.GetDataTypeName(i); } catch { }
            if (decl is "INTEGER" or "REAL" or "TEXT" or "BLOB" || !TSqlValues.IsKnownType(decl)) decl = null;
            if (decl == null && hints != null && hints.TryGetValue(name, out var h) && TSqlValues.IsKnownType(h)) decl = h;
            rs.TypeNames[i] = decl == null ? null : TSqlValues.BaseType(decl);
        }
        while (r.Read())
        {
            var row = new object[n];
            for (int i = 0; i < n; i++)
            {
                var v = r.GetValue(i);
                row[i] = convert ? TSqlValues.FromSqlite(v, rs.TypeNames[i]) : (v is DBNull ? null : v);
            }
            rs.Rows.Add(row);
        }
        for (int i = 0; i < n; i++)
        {
            var t = TSqlValues.ClrType(rs.TypeNames[i]);
            if (t == null) foreach (var row in rs.Rows) if (row[i] != null && row[i] is not DBNull) { t = row[i].GetType(); break; }
            rs.FieldTypes[i] = t ?? typeof(object);
        }
        return rs;
    }

    // ---- column types (for typing expression columns) -------------------------------------------------------

    public void ForgetSchema() => _columnTypes.Clear();

    public string ColumnType(string table, string column)
    {
        if (!_columnTypes.TryGetValue(table, out var cols))
        {
            cols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (table.StartsWith("__is_", StringComparison.Ordinal))
            {
                cols["ORDINAL_POSITION"] = "int";
                cols["CHARACTER_MAXIMUM_LENGTH"] = "int";
            }
            else
            {
                var rs = Query("SELECT name, type FROM pragma_table_info(@t)", new List<SqliteParameter> { new SqliteParameter("@t", table) }, null, false);
                foreach (var row in rs.Rows) cols[(string)row[0]] = row[1] as string;
            }
            _columnTypes[table] = cols;
        }
        if (cols.TryGetValue(column, out var type)) return type;
        return table.StartsWith("__is_", StringComparison.Ordinal) ? "nvarchar" : null;
    }

    // ---- user-defined scalar functions ----------------------------------------------------------------------

    public bool TableExists(string name)
    {
        var rs = Query("SELECT 1 FROM main.sqlite_master WHERE type = 'table' AND name = @n COLLATE NOCASE",
            new List<SqliteParameter> { new SqliteParameter("@n", name) }, null, false);
        return rs.Rows.Count > 0;
    }

    public string StoredFunctionDefinition(string name)
    {
        if (!TableExists(FunctionsTable)) return null;
        var rs = Query($"SELECT definition FROM \"{FunctionsTable}\" WHERE name = @n COLLATE NOCASE",
            new List<SqliteParameter> { new SqliteParameter("@n", name) }, null, false);
        return rs.Rows.Count > 0 ? rs.Rows[0][0] as string : null;
    }

    public void StoreFunction(string name, string definition, bool replace)
    {
        Exec($"CREATE TABLE IF NOT EXISTS \"{FunctionsTable}\" (name TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, definition TEXT NOT NULL)");
        // This clash check looks only at stored functions, whereas SQL Server raises this error
        // for any object of that name, such as a table.
        if (!replace && StoredFunctionDefinition(name) != null)
            throw new TranslationException($"There is already an object named '{name}' in the database.");
        Exec($"INSERT OR REPLACE INTO \"{FunctionsTable}\" (name, definition) VALUES (@n, @d)",
            new[] { new SqliteParameter("@n", name), new SqliteParameter("@d", definition) });
    }

    /// <summary>Makes sure the stored function is registered on this connection with its current definition.</summary>
    public UserFunction EnsureUserFunction(string name)
    {
        var def = StoredFunctionDefinition(name) ?? throw new TranslationException($"not supported: unknown function dbo.{name}");
        if (_functions.TryGetValue(name, out var known) && known.Definition == def) return known;
        var fn = ParseFunction(def);
        if (!System.Text.RegularExpressions.Regex.IsMatch(fn.Name, "^[A-Za-z_][A-Za-z0-9_]*$"))
            throw new TranslationException("not supported: function name " + fn.Name);
        Conn.CreateFunction<object>(fn.Name, (object[] args) => RunUserFunction(fn, args), false);
        _functions[name] = fn;
        return fn;
    }

    private static UserFunction ParseFunction(string def)
    {
        var parser = new TSql160Parser(true);
        var script = parser.Parse(new StringReader(def), out var errors) as TSqlScript;
        if (errors.Count > 0 || script == null) throw new TranslationException("stored function does not parse: " + string.Join("; ", errors.Select(e => e.Message)));
        var body = script.Batches.SelectMany(b => b.Statements).OfType<FunctionStatementBody>().FirstOrDefault()
            ?? throw new TranslationException("stored function definition holds no function");
        if (body.ReturnType is not ScalarFunctionReturnType srt) throw new TranslationException("not supported: table-valued function");
        if (body.StatementList == null) throw new TranslationException("not supported: CLR function");
        var fn = new UserFunction
        {
            Name = body.Name.BaseIdentifier.Value,
            Definition = def,
            ReturnType = Emitter.TypeText(srt.DataType),
            Body = body.StatementList.Statements,
        };
        foreach (var p in body.Parameters) fn.Parameters.Add((p.VariableName.Value, Emitter.TypeText(p.DataType)));
        return fn;
    }

    private object RunUserFunction(UserFunction fn, object[] args)
    {
        if (args.Length != fn.Parameters.Count)
            throw new TranslationException($"{fn.Name} expects {fn.Parameters.Count} arguments, got {args.Length}.");
        var interp = new Interpreter(this, fn.Definition);
        for (int i = 0; i < args.Length; i++)
            interp.Declare(fn.Parameters[i].Name, fn.Parameters[i].Type, TSqlValues.Coerce(args[i] is DBNull ? null : args[i], fn.Parameters[i].Type), null);
        interp.Run(fn.Body);
        return TSqlValues.Coerce(interp.ReturnValue, fn.ReturnType);
    }

    // ---- batches --------------------------------------------------------------------------------------------

    public BatchResult ExecuteBatch(string sql, List<(string Name, object Value)> parameters)
    {
        var parser = new TSql160Parser(true);
        var script = parser.Parse(new StringReader(sql), out var errors) as TSqlScript;
        if (errors.Count > 0 || script == null)
            throw new SqlServerStandInException("Incorrect syntax: " + string.Join("; ", errors.Select(e => $"{e.Message} (line {e.Line}, column {e.Column})")) + " [batch: " + sql + "]");

        ForgetSchema();
        var interp = new Interpreter(this, sql);
        foreach (var (name, value) in parameters)
            interp.Declare(name, TSqlValues.TypeOfClrValue(value), TSqlValues.ToSqlite(value), null);

        if (Tx != null) throw new InvalidOperationException("The connection is already running a batch.");
        // The whole batch runs in one transaction, so any error rolls back every statement already
        // run in it. SQL Server without an explicit transaction commits each statement on its own,
        // so the earlier statements of a failing batch stay.
        Tx = Conn.BeginTransaction(deferred: false);
        try
        {
            foreach (var batch in script.Batches) interp.Run(batch.Statements);
            Tx.Commit();
        }
        catch
        {
            try { Tx.Rollback(); } catch { }
            throw;
        }
        finally
        {
            Tx.Dispose();
            Tx = null;
            ForgetSchema();
        }
        return interp.Result;
    }
}
