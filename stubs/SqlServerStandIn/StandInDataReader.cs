// Stand-in for SQL Server: a small replacement that runs the project's T-SQL on SQLite, for tests and the example.
// It is NOT a SQL Server. This file: the data reader over fully buffered result sets
// (the whole batch has run and its transaction has ended before the reader is handed out).
using System.Collections;
using System.Data.Common;

namespace SqlServerStandIn;

internal sealed class ResultSet
{
    public string[] Names;
    public string[] TypeNames;   // T-SQL type names (or null when unknown)
    public Type[] FieldTypes;
    public readonly List<object[]> Rows = new List<object[]>();
}

internal sealed class BatchResult
{
    public readonly List<ResultSet> ResultSets = new List<ResultSet>();
    public int RecordsAffected = -1;
}

public sealed class SqlServerStandInDataReader : DbDataReader
{
    private readonly List<ResultSet> _sets;
    private readonly int _recordsAffected;
    private readonly DbConnection _closeOnDispose;
    private int _set;
    private int _row = -1;
    private bool _closed;

    internal SqlServerStandInDataReader(List<ResultSet> sets, int recordsAffected, DbConnection closeOnDispose)
    {
        _sets = sets;
        _recordsAffected = recordsAffected;
        _closeOnDispose = closeOnDispose;
    }

    private ResultSet Current => _set < _sets.Count ? _sets[_set] : null;

    private object[] Row
    {
        get
        {
            var cur = Current;
            if (_closed || cur == null || _row < 0 || _row >= cur.Rows.Count) throw new InvalidOperationException("No current row.");
            return cur.Rows[_row];
        }
    }

    public override int FieldCount => Current?.Names.Length ?? 0;
    public override bool HasRows => Current != null && Current.Rows.Count > 0;
    public override bool IsClosed => _closed;
    public override int RecordsAffected => _recordsAffected;
    public override int Depth => 0;
    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool Read()
    {
        var cur = Current;
        if (_closed || cur == null) return false;
        if (_row < cur.Rows.Count) _row++;
        return _row < cur.Rows.Count;
    }

    public override bool NextResult()
    {
        if (_closed || _set >= _sets.Count) return false;
        _set++;
        _row = -1;
        return _set < _sets.Count;
    }

    public override void Close()
    {
        if (_closed) return;
        _closed = true;
        _closeOnDispose?.Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }

    public override string GetName(int ordinal) => Current.Names[ordinal];

    public override int GetOrdinal(string name)
    {
        var cur = Current ?? throw new IndexOutOfRangeException(name);
        for (int i = 0; i < cur.Names.Length; i++) if (cur.Names[i] == name) return i;
        for (int i = 0; i < cur.Names.Length; i++) if (string.Equals(cur.Names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
        throw new IndexOutOfRangeException(name);
    }

    public override string GetDataTypeName(int ordinal) => Current.TypeNames[ordinal] ?? GetFieldType(ordinal).Name;
    public override Type GetFieldType(int ordinal) => Current.FieldTypes[ordinal];
    public override object GetValue(int ordinal) => Row[ordinal];

    public override int GetValues(object[] values)
    {
        var row = Row;
        int n = Math.Min(values.Length, row.Length);
        Array.Copy(row, values, n);
        return n;
    }

    public override bool IsDBNull(int ordinal) => Row[ordinal] is DBNull;

    private T Get<T>(int ordinal)
    {
        var v = Row[ordinal];
        // SqlDataReader's typed getters throw SqlNullValueException on a NULL, but this stub
        // throws InvalidCastException.
        if (v is DBNull) throw new InvalidCastException($"Column {GetName(ordinal)} is NULL.");
        if (v is T t) return t;
        // Falls back to Convert.ChangeType, so GetInt32 on a bigint or string column converts
        // here, where SqlDataReader throws InvalidCastException for a column of another type.
        return (T)Convert.ChangeType(v, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }

    public override bool GetBoolean(int ordinal) => Get<bool>(ordinal);
    public override byte GetByte(int ordinal) => Get<byte>(ordinal);
    public override char GetChar(int ordinal) => Get<char>(ordinal);
    public override DateTime GetDateTime(int ordinal) => Get<DateTime>(ordinal);
    public override decimal GetDecimal(int ordinal) => Get<decimal>(ordinal);
    public override double GetDouble(int ordinal) => Get<double>(ordinal);
    public override float GetFloat(int ordinal) => Get<float>(ordinal);
    public override short GetInt16(int ordinal) => Get<short>(ordinal);
    public override int GetInt32(int ordinal) => Get<int>(ordinal);
    public override long GetInt64(int ordinal) => Get<long>(ordinal);
    public override string GetString(int ordinal) => Get<string>(ordinal);

    public override Guid GetGuid(int ordinal)
    {
        var v = Row[ordinal];
        return v is Guid g ? g : v is string s ? Guid.Parse(s) : Get<Guid>(ordinal);
    }

    public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
    {
        var data = Get<byte[]>(ordinal);
        if (buffer == null) return data.Length;
        int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
        Array.Copy(data, dataOffset, buffer, bufferOffset, n);
        return n;
    }

    public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
    {
        var data = GetString(ordinal);
        if (buffer == null) return data.Length;
        int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
        data.CopyTo((int)dataOffset, buffer, bufferOffset, n);
        return n;
    }

    public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);
}
