// Stand-in for SQL Server: a small replacement that runs the project's T-SQL on SQLite, for tests and the example.
// It is NOT a SQL Server. This file: value formats (how T-SQL values are stored in SQLite and handed back)
// and the helper SQL functions registered on every SQLite connection.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

internal static class TSqlValues
{
    public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
    public const string DateFormat = "yyyy-MM-dd";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Lower-case type name without parameters: "nvarchar(max)" → "nvarchar".</summary>
    public static string BaseType(string type)
    {
        if (string.IsNullOrEmpty(type)) return null;
        var i = type.IndexOf('(');
        return (i < 0 ? type : type.Substring(0, i)).Trim().ToLowerInvariant();
    }

    public static bool IsStringType(string b) => b is "nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text" or "sysname";

    public static bool IsKnownType(string type) => BaseType(type) is "uniqueidentifier" or "datetime2" or "datetime" or "smalldatetime" or "date"
        or "bit" or "int" or "smallint" or "tinyint" or "bigint" or "float" or "real" or "decimal" or "numeric" or "money" or "smallmoney"
        or "nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text" or "sysname" or "varbinary" or "binary" or "image";

    /// <summary>The T-SQL type a command parameter's CLR value stands for.</summary>
    public static string TypeOfClrValue(object v) => v switch
    {
        Guid => "uniqueidentifier",
        DateTime or DateTimeOffset => "datetime2",
        DateOnly => "date",
        bool => "bit",
        int or short or byte or sbyte or ushort or Enum => "int",
        long or uint or ulong => "bigint",
        double or float => "float",
        decimal => "decimal",
        byte[] => "varbinary(max)",
        string or char => "nvarchar(max)",
        _ => null,
    };

    /// <summary>CLR value (parameter) → value stored in / bound to SQLite. Returns null for NULL.</summary>
    public static object ToSqlite(object v) => v switch
    {
        null or DBNull => null,
        Guid g => g.ToString("D"),
        DateTime d => d.ToString(DateTimeFormat, Inv),
        DateTimeOffset o => o.UtcDateTime.ToString(DateTimeFormat, Inv),
        DateOnly d => d.ToString(DateFormat, Inv),
        TimeSpan t => t.ToString("c", Inv),
        bool b => b ? 1L : 0L,
        Enum e => Convert.ToInt64(e, Inv),
        sbyte or byte or short or ushort or int or uint or long => Convert.ToInt64(v, Inv),
        ulong u => (long)u,
        float f => (double)f,
        double d => d,
        decimal m => (double)m,
        string s => s,
        char c => c.ToString(),
        byte[] b => b,
        _ => Convert.ToString(v, Inv),
    };

    public static bool TryParseDate(string s, out DateTime d)
    {
        if (DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d))
        {
            d = DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
            return true;
        }
        return false;
    }

    public static DateTime ParseDate(object v)
    {
        if (v is string s && TryParseDate(s, out var d)) return d;
        throw new TranslationException($"Conversion failed when converting date and/or time from character string '{v}'.");
    }

    public static string Text(object v) => v switch
    {
        null or DBNull => null,
        string s => s,
        double d => d.ToString("R", Inv),
        byte[] b => Convert.ToHexString(b),
        _ => Convert.ToString(v, Inv),
    };

    private static double ToDouble(object v, string type) => v switch
    {
        long l => l,
        double d => d,
        string s when double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var d) => d,
        _ => throw new TranslationException($"Conversion failed when converting the value '{Text(v)}' to data type {type}."),
    };

    /// <summary>SQLite value → SQLite value that fits the T-SQL type (variable assignment, CAST). null for NULL.</summary>
    public static object Coerce(object v, string type)
    {
        if (v == null || v is DBNull) return null;
        var b = BaseType(type);
        switch (b)
        {
            case "int": case "bigint": case "smallint": case "tinyint":
                if (v is long) return v;
                if (v is string si && long.TryParse(si.Trim(), NumberStyles.Integer, Inv, out var li)) return li;
                // A string such as '1.5' becomes 1 here, where SQL Server fails to convert it to
                // int; there is also no range check for tinyint, smallint or int, so values that
                // SQL Server rejects with an overflow error pass through.
                return (long)Math.Truncate(ToDouble(v, b));
            case "bit":
                if (v is string sb)
                {
                    if (sb.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) return 1L;
                    if (sb.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)) return 0L;
                }
                return ToDouble(v, b) != 0 ? 1L : 0L;
            case "float": case "real": case "decimal": case "numeric": case "money": case "smallmoney":
                // Decimal, numeric and money values are held as double here, so digits that SQL
                // Server keeps exactly can be lost.
                return ToDouble(v, b);
            case "uniqueidentifier":
                if (v is byte[] gb && gb.Length == 16) return new Guid(gb).ToString("D");
                if (v is string gs && Guid.TryParse(gs.Trim(), out var g)) return g.ToString("D");
                throw new TranslationException($"Conversion failed when converting from a character string to uniqueidentifier: '{Text(v)}'.");
            case "datetime2": case "datetime": case "smalldatetime":
                // datetime and smalldatetime are stored with seven fractional digits like
                // datetime2, without SQL Server's rounding to 1/300 second and to the minute.
                return ParseDate(v).ToString(DateTimeFormat, Inv);
            case "date":
                return ParseDate(v).ToString(DateFormat, Inv);
            default:
                if (IsStringType(b)) return Text(v);
                return v;
        }
    }

    /// <summary>SQLite value → CLR value as SqlClient would hand it for the T-SQL type (raw value when unknown).</summary>
    public static object FromSqlite(object v, string type)
    {
        if (v == null || v is DBNull) return DBNull.Value;
        try
        {
            switch (BaseType(type))
            {
                case "uniqueidentifier":
                    if (v is byte[] gb && gb.Length == 16) return new Guid(gb);
                    return v is string gs ? Guid.Parse(gs) : v;
                case "datetime2": case "datetime": case "smalldatetime":
                    return v is string ds && TryParseDate(ds, out var d) ? d : v;
                case "date":
                    return v is string dds && TryParseDate(dds, out var dd) ? dd.Date : v;
                case "bit": return Convert.ToDouble(Coerce(v, "bit"), Inv) != 0;
                case "int": return Convert.ToInt32(v, Inv);
                case "smallint": return Convert.ToInt16(v, Inv);
                case "tinyint": return Convert.ToByte(v, Inv);
                case "bigint": return Convert.ToInt64(v, Inv);
                case "float": return Convert.ToDouble(v, Inv);
                case "real": return Convert.ToSingle(v, Inv);
                case "decimal": case "numeric": case "money": case "smallmoney": return Convert.ToDecimal(v, Inv);
                case "varbinary": case "binary": case "image": return v is byte[] ? v : v;
                case null: return v;
                default:
                    return IsStringType(BaseType(type)) ? Text(v) : v;
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return v;
        }
    }

    public static Type ClrType(string type) => BaseType(type) switch
    {
        "uniqueidentifier" => typeof(Guid),
        "datetime2" or "datetime" or "smalldatetime" or "date" => typeof(DateTime),
        "bit" => typeof(bool),
        "int" => typeof(int),
        "smallint" => typeof(short),
        "tinyint" => typeof(byte),
        "bigint" => typeof(long),
        "float" => typeof(double),
        "real" => typeof(float),
        "decimal" or "numeric" or "money" or "smallmoney" => typeof(decimal),
        "varbinary" or "binary" or "image" => typeof(byte[]),
        var b when IsStringType(b) => typeof(string),
        _ => null,
    };

    // ---- helper functions registered on each SQLite connection -------------------------------------------

    private static object N(object v) => v is DBNull ? null : v;

    public static void RegisterHelpers(SqliteConnection c)
    {
        c.CreateFunction<object, object, object>("__tsql_add", (a, b) => Add(N(a), N(b)), true);
        c.CreateFunction<object>("__tsql_newid", () => Guid.NewGuid().ToString("D"), false);
        c.CreateFunction<object>("__tsql_getutcdate", () => DateTime.UtcNow.ToString(DateTimeFormat, Inv), false);
        c.CreateFunction<object, object, object, object>("__tsql_dateadd", (p, n, d) => DateAdd(Text(N(p)), N(n), N(d)), true);
        c.CreateFunction<object, object, object>("__tsql_datepart", (p, d) => DatePart(Text(N(p)), N(d)), true);
        c.CreateFunction<object, object, object>("__tsql_convert", (t, v) => Coerce(N(v), Text(N(t))), true);
    }

    private static object Add(object a, object b)
    {
        if (a == null || b == null) return null;
        // Any string operand makes this a concatenation, so '1' + 2 gives '12', where SQL Server
        // converts the string to int by type precedence and gives 3.
        if (a is string || b is string) return Text(a) + Text(b);
        if (a is byte[] ba && b is byte[] bb) return ba.Concat(bb).ToArray();
        // Integers stay 64-bit, so an int sum past the int range does not raise SQL Server's
        // arithmetic overflow error.
        if (a is long la && b is long lb) return la + lb;
        return ToDouble(a, "float") + ToDouble(b, "float");
    }

    // DATEADD(day, n, d): the only date part the library adds
    private static object DateAdd(string part, object n, object d)
    {
        if (n == null || d == null) return null;
        // Any other date part throws here, while SQL Server's DATEADD also takes year, month, hour
        // and more.
        if (!part.Equals("day", StringComparison.OrdinalIgnoreCase)) throw new TranslationException("not supported: DATEADD " + part);
        var text = Text(d);
        var dt = ParseDate(text).AddDays((long)Math.Truncate(ToDouble(n, "int")));
        bool dateOnly = text.Trim().Length == 10;
        return dt.ToString(dateOnly ? DateFormat : DateTimeFormat, Inv);
    }

    // DATEPART(weekday|day|dayofyear, d): the date parts the library reads
    private static object DatePart(string part, object d)
    {
        if (d == null) return null;
        var dt = ParseDate(Text(d));
        // Any other date part throws here, while SQL Server's DATEPART also supports year, month,
        // hour and more.
        return part.ToLowerInvariant() switch
        {
            "dayofyear" => (long)dt.DayOfYear,
            "day" => (long)dt.Day,
            "weekday" => (long)dt.DayOfWeek + 1, // Sunday = 1 (SQL Server default DATEFIRST 7)
            _ => throw new TranslationException("not supported: DATEPART " + part),
        };
    }
}

/// <summary>Internal: something could not be translated; wrapped with the statement text into SqlServerStandInException.</summary>
internal sealed class TranslationException : Exception
{
    public TranslationException(string message) : base(message) { }
}
