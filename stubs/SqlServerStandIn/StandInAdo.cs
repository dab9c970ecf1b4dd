// Stand-in for SQL Server: a small replacement that runs the project's T-SQL on SQLite, for tests and the example.
// It is NOT a SQL Server; it only understands the statement shapes the library sends.
// This file: the ADO.NET surface (factory, connection, command, parameters, exception).
using System.Collections;
using System.Data;
using System.Data.Common;

namespace SqlServerStandIn;

/// <summary>Error raised by the stand-in: an untranslatable statement, a SQLite error or a parse error.</summary>
public sealed class SqlServerStandInException : DbException
{
    public SqlServerStandInException(string message) : base(message) { }
    public SqlServerStandInException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>Provider factory to register as "System.Data.SqlClient" in DbProviderFactories.</summary>
public sealed class SqlServerStandInFactory : DbProviderFactory
{
    public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();
    private SqlServerStandInFactory() { }
    public override DbConnection CreateConnection() => new SqlServerStandInConnection();
    public override DbCommand CreateCommand() => new SqlServerStandInCommand();
    public override DbParameter CreateParameter() => new SqlServerStandInParameter();
}

public sealed class SqlServerStandInConnection : DbConnection
{
    private string _connectionString = "";
    internal Session Session { get; private set; }

    public SqlServerStandInConnection() { }
    public SqlServerStandInConnection(string connectionString) { _connectionString = connectionString; }

    public override string ConnectionString { get => _connectionString; set => _connectionString = value ?? ""; }
    /// <summary>
    /// Always "main", whatever the connection string names, while SqlConnection reports the
    /// database it is currently using.
    /// </summary>
    public override string Database => "main";
    public override string DataSource => GetPath();
    public override string ServerVersion => "SQLite stand-in";
    public override ConnectionState State => Session != null ? ConnectionState.Open : ConnectionState.Closed;

    private string GetPath()
    {
        var b = new DbConnectionStringBuilder { ConnectionString = _connectionString };
        foreach (var key in new[] { "Data Source", "DataSource", "Filename", "Server" })
            if (b.TryGetValue(key, out var v) && v != null) return v.ToString();
        return null;
    }

    public override void Open()
    {
        if (Session != null) return;
        var path = GetPath();
        if (string.IsNullOrEmpty(path)) throw new SqlServerStandInException("The stand-in needs a connection string of the form 'Data Source=<sqlite file>'.");
        Session = new Session(path);
    }

    public override void Close()
    {
        Session?.Dispose();
        Session = null;
    }

    /// <summary>
    /// SqlConnection switches to the named database, but this stub always throws
    /// NotSupportedException.
    /// </summary>
    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException("The SQL Server stand-in has a single database.");
    /// <summary>
    /// SqlConnection.BeginTransaction starts a transaction, but this stub always throws
    /// NotSupportedException.
    /// </summary>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        => throw new NotSupportedException("The SQL Server stand-in runs each command batch in its own transaction; use BEGIN/COMMIT TRANSACTION inside the batch.");
    protected override DbCommand CreateDbCommand() => new SqlServerStandInCommand { Connection = this };

    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }
}

public sealed class SqlServerStandInCommand : DbCommand
{
    private readonly SqlServerStandInParameterCollection _parameters = new SqlServerStandInParameterCollection();

    public override string CommandText { get; set; } = "";
    /// <summary>
    /// Stored but never read by Run, so no timeout is enforced, unlike SqlCommand.
    /// </summary>
    public override int CommandTimeout { get; set; } = 30;
    public override CommandType CommandType
    {
        get => CommandType.Text;
        // Any type but Text throws here, while SqlCommand also runs stored procedures.
        set { if (value != CommandType.Text) throw new NotSupportedException("The SQL Server stand-in only runs CommandType.Text."); }
    }
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    protected override DbConnection DbConnection { get; set; }
    protected override DbParameterCollection DbParameterCollection => _parameters;
    protected override DbTransaction DbTransaction { get; set; }

    public override void Cancel() { }
    public override void Prepare() { }
    protected override DbParameter CreateDbParameter() => new SqlServerStandInParameter();

    private BatchResult Run()
    {
        if (DbConnection is not SqlServerStandInConnection conn) throw new InvalidOperationException("The command needs a SqlServerStandInConnection.");
        if (conn.Session == null) throw new InvalidOperationException("The connection is not open.");
        var parameters = new List<(string, object)>();
        foreach (DbParameter p in _parameters)
        {
            var name = p.ParameterName ?? "";
            if (!name.StartsWith('@')) name = "@" + name;
            parameters.Add((name, p.Value));
        }
        return conn.Session.ExecuteBatch(CommandText ?? "", parameters);
    }

    public override int ExecuteNonQuery() => Run().RecordsAffected;

    public override object ExecuteScalar()
    {
        var r = Run();
        foreach (var rs in r.ResultSets)
            return rs.Rows.Count > 0 && rs.Names.Length > 0 ? rs.Rows[0][0] : null;
        return null;
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        var r = Run();
        var closeConnection = (behavior & CommandBehavior.CloseConnection) != 0 ? (DbConnection)DbConnection : null;
        // The whole batch has already run, so an error in a later statement surfaces here, where
        // SqlDataReader would raise it only when NextResult reaches that statement.
        return new SqlServerStandInDataReader(r.ResultSets, r.RecordsAffected, closeConnection);
    }
}

public sealed class SqlServerStandInParameter : DbParameter
{
    /// <summary>
    /// Stays Object unless set, whereas SqlParameter infers DbType from Value; Run passes only the
    /// name and value on.
    /// </summary>
    public override DbType DbType { get; set; } = DbType.Object;
    public override ParameterDirection Direction
    {
        get => ParameterDirection.Input;
        // Only input parameters work here, while SqlParameter also supports output, input-output
        // and return-value directions.
        set { if (value != ParameterDirection.Input) throw new NotSupportedException("The SQL Server stand-in only supports input parameters."); }
    }
    public override bool IsNullable { get; set; } = true;
    public override string ParameterName { get; set; } = "";
    public override int Size { get; set; }
    public override string SourceColumn { get; set; } = "";
    public override bool SourceColumnNullMapping { get; set; }
    public override object Value { get; set; }
    public override void ResetDbType() => DbType = DbType.Object;
}

public sealed class SqlServerStandInParameterCollection : DbParameterCollection
{
    private readonly List<DbParameter> _items = new List<DbParameter>();

    private static DbParameter Cast(object value) => value as DbParameter ?? throw new ArgumentException("Expected a DbParameter.", nameof(value));
    private static string Bare(string n) => (n ?? "").TrimStart('@');

    public override int Count => _items.Count;
    public override object SyncRoot => ((ICollection)_items).SyncRoot;
    public override int Add(object value) { _items.Add(Cast(value)); return _items.Count - 1; }
    public override void AddRange(Array values) { foreach (var v in values) Add(v); }
    public override void Clear() => _items.Clear();
    public override bool Contains(object value) => value is DbParameter p && _items.Contains(p);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => _items.GetEnumerator();
    protected override DbParameter GetParameter(int index) => _items[index];
    protected override DbParameter GetParameter(string parameterName)
    {
        var i = IndexOf(parameterName);
        if (i < 0) throw new IndexOutOfRangeException("No parameter named " + parameterName);
        return _items[i];
    }
    public override int IndexOf(object value) => value is DbParameter p ? _items.IndexOf(p) : -1;
    public override int IndexOf(string parameterName)
        => _items.FindIndex(p => string.Equals(Bare(p.ParameterName), Bare(parameterName), StringComparison.OrdinalIgnoreCase));
    public override void Insert(int index, object value) => _items.Insert(index, Cast(value));
    public override void Remove(object value) => _items.Remove(Cast(value));
    public override void RemoveAt(int index) => _items.RemoveAt(index);
    public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));
    protected override void SetParameter(int index, DbParameter value) => _items[index] = value;
    protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = value;
}
