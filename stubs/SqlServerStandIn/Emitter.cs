// Stand-in for SQL Server: a small replacement that runs the project's T-SQL on SQLite, for tests and the example.
// It is NOT a SQL Server. This file: translation of T-SQL queries and expressions (ScriptDom AST) into SQLite SQL text.
// Only the node types the library uses are handled; anything else throws "not supported: <kind>".
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

internal sealed class Emitter
{
    public const string NoNamePrefix = "__standin_noname_";
    private readonly Session _s;
    private readonly Interpreter _vars;
    public readonly List<SqliteParameter> Args = new List<SqliteParameter>();
    private readonly Dictionary<string, string> _paramNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public Emitter(Session s, Interpreter vars)
    {
        _s = s;
        _vars = vars;
    }

    public static TranslationException NotSupported(string what) => new TranslationException("not supported: " + what);

    public static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
    public static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    // ---- names ----------------------------------------------------------------------------------------------

    /// <summary>The SQLite name of a table: dbo and no schema map to the table itself, INFORMATION_SCHEMA.X to a temp view.</summary>
    public static string TableName(SchemaObjectName n)
    {
        if (n.ServerIdentifier != null) throw NotSupported("linked server name " + n.ServerIdentifier.Value);
        var schema = n.SchemaIdentifier?.Value;
        var name = n.BaseIdentifier.Value;
        if (schema != null && schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
        {
            var view = Session.CatalogViews.FirstOrDefault(v => v.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw NotSupported("catalog view INFORMATION_SCHEMA." + name);
            return "__is_" + view;
        }
        // Only dbo or no schema is accepted. Any other schema throws here, unlike SQL Server,
        // which has other schemas.
        if (schema != null && !schema.Equals("dbo", StringComparison.OrdinalIgnoreCase)) throw NotSupported("schema " + schema);
        return name;
    }

    public static string Table(SchemaObjectName n) => Q(TableName(n));

    public static string TypeText(DataTypeReference dt)
    {
        switch (dt)
        {
            case SqlDataTypeReference s:
                var name = s.Name.BaseIdentifier.Value.ToLowerInvariant();
                if (s.Parameters.Count == 0) return name;
                return name + "(" + string.Join(",", s.Parameters.Select(p => p is MaxLiteral ? "max" : p.Value)) + ")";
            case UserDataTypeReference u:
                return u.Name.BaseIdentifier.Value.ToLowerInvariant();
            case null:
                throw NotSupported("missing data type");
            default:
                throw NotSupported("data type " + dt.GetType().Name);
        }
    }

    // ---- variables ------------------------------------------------------------------------------------------

    private string Var(string name)
    {
        if (!_paramNames.TryGetValue(name, out var p))
        {
            var v = _vars.GetVar(name);
            p = "@p" + _paramNames.Count;
            _paramNames[name] = p;
            Args.Add(new SqliteParameter(p, v.Value ?? DBNull.Value));
        }
        return p;
    }

    // ---- expressions ----------------------------------------------------------------------------------------

    private static bool IsNumericLiteral(ScalarExpression e) => e switch
    {
        IntegerLiteral or NumericLiteral or RealLiteral => true,
        ParenthesisExpression p => IsNumericLiteral(p.Expression),
        UnaryExpression u => IsNumericLiteral(u.Expression),
        _ => false,
    };

    public string Expr(ScalarExpression e)
    {
        switch (e)
        {
            case NullLiteral: return "NULL";
            case StringLiteral s: return Quote(s.Value);
            case IntegerLiteral i: return i.Value;
            case NumericLiteral n: return n.Value;
            case RealLiteral r: return r.Value;
            case VariableReference v: return Var(v.Name);
            case ColumnReferenceExpression c: return Column(c);
            case ParenthesisExpression p: return "(" + Expr(p.Expression) + ")";
            case UnaryExpression u:
                return u.UnaryExpressionType switch
                {
                    UnaryExpressionType.Negative => "(-" + Expr(u.Expression) + ")",
                    UnaryExpressionType.Positive => Expr(u.Expression),
                    _ => "(~" + Expr(u.Expression) + ")",
                };
            case BinaryExpression b:
                var l = Expr(b.FirstExpression);
                var r2 = Expr(b.SecondExpression);
                switch (b.BinaryExpressionType)
                {
                    case BinaryExpressionType.Add:
                        // T-SQL '+': string concatenation when either side is a string, else a sum; decided at run time.
                        if (IsNumericLiteral(b.FirstExpression) || IsNumericLiteral(b.SecondExpression)) return "(" + l + " + " + r2 + ")";
                        return "__tsql_add(" + l + ", " + r2 + ")";
                    case BinaryExpressionType.Subtract: return "(" + l + " - " + r2 + ")";
                    case BinaryExpressionType.Multiply: return "(" + l + " * " + r2 + ")";
                    case BinaryExpressionType.Divide: return "(" + l + " / " + r2 + ")";
                    default: throw NotSupported("operator " + b.BinaryExpressionType);
                }
            case ScalarSubquery q: return "(" + Query(q.QueryExpression, null) + ")";
            case FunctionCall f: return Function(f);
            case CastCall c: return Cast(c.Parameter, c.DataType);
            case ConvertCall c: return Cast(c.Parameter, c.DataType);
            case IIfCall i: return "(CASE WHEN " + Bool(i.Predicate) + " THEN " + Expr(i.ThenExpression) + " ELSE " + Expr(i.ElseExpression) + " END)";
            case CoalesceExpression c: return "coalesce(" + string.Join(", ", c.Expressions.Select(Expr)) + ")";
            case SearchedCaseExpression sc:
            {
                var sb = new StringBuilder("(CASE");
                foreach (var w in sc.WhenClauses) sb.Append(" WHEN ").Append(Bool(w.WhenExpression)).Append(" THEN ").Append(Expr(w.ThenExpression));
                if (sc.ElseExpression != null) sb.Append(" ELSE ").Append(Expr(sc.ElseExpression));
                return sb.Append(" END)").ToString();
            }
            case null: throw NotSupported("empty expression");
            default: throw NotSupported("expression " + e.GetType().Name);
        }
    }

    private string Column(ColumnReferenceExpression c)
    {
        if (c.ColumnType == ColumnType.Wildcard) return c.MultiPartIdentifier == null ? "*" : Q(c.MultiPartIdentifier.Identifiers.Last().Value) + ".*";
        if (c.ColumnType != ColumnType.Regular) throw NotSupported("column reference " + c.ColumnType);
        var ids = c.MultiPartIdentifier.Identifiers;
        if (ids.Count == 1) return Q(ids[0].Value);
        return Q(ids[ids.Count - 2].Value) + "." + Q(ids[ids.Count - 1].Value);
    }

    private string Cast(ScalarExpression x, DataTypeReference dt)
    {
        var type = TypeText(dt);
        var b = TSqlValues.BaseType(type);
        var v = Expr(x);
        switch (b)
        {
            case "int": case "bigint": case "smallint": case "tinyint":
                return "CAST(" + v + " AS INTEGER)";
            case "float": case "real":
                return "CAST(" + v + " AS REAL)";
            // The value becomes a SQLite REAL rounded to the scale, unlike SQL Server's exact
            // decimal and money types, so large or many-digit values lose precision. With no scale
            // given, 0 is used for decimal and 4 for money, as in SQL Server.
            case "decimal": case "numeric": case "money": case "smallmoney":
                int scale = b is "money" or "smallmoney" ? 4 : 0;
                if (dt is SqlDataTypeReference sd && sd.Parameters.Count == 2 && int.TryParse(sd.Parameters[1].Value, out var sc)) scale = sd.Parameters[1] is MaxLiteral ? 0 : sc;
                return "round(CAST(" + v + " AS REAL), " + scale + ")";
            case "varbinary": case "binary":
                return "CAST(" + v + " AS BLOB)";
            case "bit": case "uniqueidentifier": case "date": case "datetime": case "datetime2": case "smalldatetime":
                return "__tsql_convert('" + b + "', " + v + ")";
            default:
                if (TSqlValues.IsStringType(b))
                {
                    if (dt is SqlDataTypeReference sd2 && sd2.Parameters.Count == 1 && sd2.Parameters[0] is IntegerLiteral len)
                        return "substr(__tsql_convert('" + b + "', " + v + "), 1, " + len.Value + ")";
                    // A string CAST or CONVERT without a length is not cut here. SQL Server, by
                    // contrast, gives char and varchar a length of 30 in that case.
                    return "__tsql_convert('" + b + "', " + v + ")";
                }
                throw NotSupported("CAST/CONVERT to " + type);
        }
    }

    private static string DatePartName(ScalarExpression e) => e switch
    {
        ColumnReferenceExpression c when c.MultiPartIdentifier?.Identifiers.Count == 1 => c.MultiPartIdentifier.Identifiers[0].Value,
        StringLiteral s => s.Value,
        IdentifierLiteral il => il.Value,
        _ => throw NotSupported("date part " + e?.GetType().Name),
    };

    private void Arity(FunctionCall f, int min, int max)
    {
        if (f.Parameters.Count < min || f.Parameters.Count > max)
            throw new TranslationException($"The {f.FunctionName.Value} function requires {min}{(max != min ? "-" + max : "")} argument(s).");
    }

    private string Args1(FunctionCall f) => string.Join(", ", f.Parameters.Select(Expr));

    private string Function(FunctionCall f)
    {
        // Window functions throw here, unlike SQL Server, which accepts OVER clauses. Apart from
        // dbo user functions, only the eight built-in functions below are translated, and any
        // other throws.
        if (f.OverClause != null) throw NotSupported("window function " + f.FunctionName.Value + " OVER (...)");
        var name = f.FunctionName.Value;
        if (f.CallTarget != null)
        {
            if (f.CallTarget is not MultiPartIdentifierCallTarget mt || mt.MultiPartIdentifier.Identifiers.Count != 1
                || !mt.MultiPartIdentifier.Identifiers[0].Value.Equals("dbo", StringComparison.OrdinalIgnoreCase))
                throw NotSupported("function call target for " + name);
            var fn = _s.EnsureUserFunction(name);
            if (fn.Parameters.Count != f.Parameters.Count)
                throw new TranslationException($"An insufficient number of arguments were supplied for the function dbo.{name}.");
            return fn.Name + "(" + Args1(f) + ")";
        }
        bool distinct = f.UniqueRowFilter == UniqueRowFilter.Distinct;
        switch (name.ToLowerInvariant())
        {
            case "count":
            case "count_big":
                Arity(f, 1, 1);
                if (f.Parameters[0] is ColumnReferenceExpression w && w.ColumnType == ColumnType.Wildcard) return "count(*)";
                return "count(" + (distinct ? "DISTINCT " : "") + Expr(f.Parameters[0]) + ")";
            case "lower":
                Arity(f, 1, 1);
                return "lower(" + Expr(f.Parameters[0]) + ")";
            case "concat_ws": Arity(f, 3, 254); return "concat_ws(" + Args1(f) + ")";
            case "newid": Arity(f, 0, 0); return "__tsql_newid()";
            case "getutcdate": Arity(f, 0, 0); return "__tsql_getutcdate()";
            case "dateadd":
                Arity(f, 3, 3);
                return "__tsql_dateadd(" + Quote(DatePartName(f.Parameters[0])) + ", " + Expr(f.Parameters[1]) + ", " + Expr(f.Parameters[2]) + ")";
            case "datepart":
                Arity(f, 2, 2);
                return "__tsql_datepart(" + Quote(DatePartName(f.Parameters[0])) + ", " + Expr(f.Parameters[1]) + ")";
            default:
                throw NotSupported("function " + name);
        }
    }

    // ---- conditions -----------------------------------------------------------------------------------------

    public string Bool(BooleanExpression b)
    {
        switch (b)
        {
            case BooleanComparisonExpression c:
                var op = c.ComparisonType switch
                {
                    BooleanComparisonType.Equals => "=",
                    BooleanComparisonType.GreaterThan => ">",
                    BooleanComparisonType.LessThan => "<",
                    BooleanComparisonType.GreaterThanOrEqualTo => ">=",
                    BooleanComparisonType.LessThanOrEqualTo => "<=",
                    BooleanComparisonType.NotEqualToBrackets => "<>",
                    BooleanComparisonType.NotEqualToExclamation => "<>",
                    BooleanComparisonType.NotLessThan => ">=",
                    BooleanComparisonType.NotGreaterThan => "<=",
                    _ => throw NotSupported("comparison " + c.ComparisonType),
                };
                return "(" + Expr(c.FirstExpression) + " " + op + " " + Expr(c.SecondExpression) + ")";
            case BooleanBinaryExpression bb:
                return "(" + Bool(bb.FirstExpression) + (bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + Bool(bb.SecondExpression) + ")";
            case BooleanNotExpression n: return "(NOT " + Bool(n.Expression) + ")";
            case BooleanParenthesisExpression p: return "(" + Bool(p.Expression) + ")";
            case BooleanIsNullExpression isn: return "(" + Expr(isn.Expression) + (isn.IsNot ? " IS NOT NULL)" : " IS NULL)");
            case InPredicate inp:
                var lhs = Expr(inp.Expression) + (inp.NotDefined ? " NOT IN (" : " IN (");
                if (inp.Subquery != null) return "(" + lhs + Query(inp.Subquery.QueryExpression, null) + "))";
                return "(" + lhs + string.Join(", ", inp.Values.Select(Expr)) + "))";
            case LikePredicate like: return Like(like);
            case null: throw NotSupported("empty condition");
            default: throw NotSupported("condition " + b.GetType().Name);
        }
    }

    private string Like(LikePredicate like)
    {
        var lhs = Expr(like.FirstExpression) + (like.NotDefined ? " NOT LIKE " : " LIKE ");
        if (like.EscapeExpression != null) return "(" + lhs + Expr(like.SecondExpression) + " ESCAPE " + Expr(like.EscapeExpression) + ")";
        if (like.SecondExpression is not StringLiteral pat) return "(" + lhs + Expr(like.SecondExpression) + ")";
        // T-SQL bracket escapes ([%], [_], [[], [x]) become SQLite's ESCAPE form; SQLite LIKE is case-insensitive (ASCII).
        var s = pat.Value;
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '[')
            {
                if (i + 2 < s.Length && s[i + 2] == ']' && s[i + 1] != '^') { sb.Append('\\').Append(s[i + 1]); i += 2; continue; }
                // A real character class such as [a-z] or [^x] throws here, unlike SQL Server,
                // which matches it. Only a single bracketed character is turned into an escaped
                // literal.
                throw NotSupported("LIKE character class in pattern '" + s + "'");
            }
            if (ch == '\\') { sb.Append("\\\\"); continue; }
            sb.Append(ch);
        }
        return "(" + lhs + Quote(sb.ToString()) + " ESCAPE '\\')";
    }

    // ---- queries --------------------------------------------------------------------------------------------

    /// <summary>Emits a query; when hints is given, fills it with T-SQL types of the output columns by output name.</summary>
    public string Query(QueryExpression q, Dictionary<string, string> hints, bool assign = false)
    {
        string body;
        switch (q)
        {
            case QuerySpecification qs:
                return QuerySpec(qs, hints, assign);
            case QueryParenthesisExpression p:
                body = Query(p.QueryExpression, hints);
                break;
            default:
                // UNION, EXCEPT and INTERSECT queries throw here, unlike SQL Server.
                throw NotSupported("query " + q?.GetType().Name);
        }
        return body + OrderAndLimit(q, null);
    }

    private string OrderAndLimit(QueryExpression q, TopRowFilter top)
    {
        var sb = new StringBuilder();
        if (q.OrderByClause != null)
            sb.Append(" ORDER BY ").Append(string.Join(", ", q.OrderByClause.OrderByElements.Select(o =>
                Expr(o.Expression) + (o.SortOrder == SortOrder.Descending ? " DESC" : o.SortOrder == SortOrder.Ascending ? " ASC" : ""))));
        if (top != null)
        {
            // TOP PERCENT and WITH TIES throw here, unlike SQL Server.
            if (top.Percent || top.WithTies) throw NotSupported("TOP PERCENT / WITH TIES");
            sb.Append(" LIMIT ").Append(Expr(top.Expression));
        }
        if (q.OffsetClause != null)
        {
            sb.Append(" LIMIT ").Append(q.OffsetClause.FetchExpression != null ? Expr(q.OffsetClause.FetchExpression) : "-1");
            sb.Append(" OFFSET ").Append(Expr(q.OffsetClause.OffsetExpression));
        }
        if (q.ForClause != null) throw NotSupported("FOR XML/JSON");
        return sb.ToString();
    }

    private string QuerySpec(QuerySpecification qs, Dictionary<string, string> hints, bool assign)
    {
        var aliases = hints != null ? Aliases(qs.FromClause) : null;
        var sb = new StringBuilder("SELECT ");
        if (qs.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
        var elements = new List<string>();
        for (int i = 0; i < qs.SelectElements.Count; i++)
        {
            switch (qs.SelectElements[i])
            {
                case SelectStarExpression star:
                    elements.Add(star.Qualifier == null ? "*" : Q(star.Qualifier.Identifiers.Last().Value) + ".*");
                    break;
                case SelectScalarExpression se:
                    string name = se.ColumnName?.Value;
                    if (name == null && se.Expression is ColumnReferenceExpression cr && cr.ColumnType == ColumnType.Regular)
                        name = cr.MultiPartIdentifier.Identifiers.Last().Value;
                    name ??= NoNamePrefix + i;
                    elements.Add(Expr(se.Expression) + " AS " + Q(name));
                    if (hints != null && !hints.ContainsKey(name)) hints[name] = Hint(se.Expression, aliases);
                    break;
                case SelectSetVariable sv when assign:
                    if (sv.AssignmentKind != AssignmentKind.Equals) throw NotSupported("compound assignment " + sv.AssignmentKind);
                    elements.Add(Expr(sv.Expression) + " AS " + Q("__v" + i));
                    break;
                default:
                    throw NotSupported("select element " + qs.SelectElements[i].GetType().Name);
            }
        }
        sb.Append(string.Join(", ", elements));
        if (qs.FromClause != null) sb.Append(" FROM ").Append(From(qs.FromClause));
        if (qs.WhereClause != null) sb.Append(" WHERE ").Append(Where(qs.WhereClause));
        if (qs.GroupByClause != null)
        {
            if (qs.GroupByClause.GroupByOption != GroupByOption.None) throw NotSupported("GROUP BY " + qs.GroupByClause.GroupByOption);
            sb.Append(" GROUP BY ").Append(string.Join(", ", qs.GroupByClause.GroupingSpecifications.Select(g =>
                g is ExpressionGroupingSpecification eg ? Expr(eg.Expression) : throw NotSupported("grouping " + g.GetType().Name))));
        }
        // HAVING throws here, unlike SQL Server.
        if (qs.HavingClause != null) throw NotSupported("HAVING");
        if (qs.TopRowFilter != null && qs.OffsetClause != null) throw NotSupported("TOP with OFFSET");
        sb.Append(OrderAndLimit(qs, qs.TopRowFilter));
        return sb.ToString();
    }

    public string Where(WhereClause w)
    {
        if (w.Cursor != null) throw NotSupported("WHERE CURRENT OF");
        return Bool(w.SearchCondition);
    }

    public string From(FromClause f) => string.Join(", ", f.TableReferences.Select(TableRef));

    public string TableRef(TableReference t)
    {
        switch (t)
        {
            case NamedTableReference n:
                return Table(n.SchemaObject) + (n.Alias != null ? " AS " + Q(n.Alias.Value) : "");
            case QualifiedJoin j:
                // Only INNER and LEFT joins are translated. RIGHT and FULL outer joins throw here,
                // unlike SQL Server.
                var kind = j.QualifiedJoinType switch
                {
                    QualifiedJoinType.Inner => " INNER JOIN ",
                    QualifiedJoinType.LeftOuter => " LEFT JOIN ",
                    _ => throw NotSupported("join " + j.QualifiedJoinType),
                };
                return TableRef(j.FirstTableReference) + kind + TableRef(j.SecondTableReference) + " ON " + Bool(j.SearchCondition);
            case JoinParenthesisTableReference p:
                return "(" + TableRef(p.Join) + ")";
            default:
                throw NotSupported("table reference " + t?.GetType().Name);
        }
    }

    /// <summary>All named tables of a FROM clause: alias (or table name) → SQLite table name.</summary>
    public static List<(string Alias, string Table, NamedTableReference Ref)> NamedTables(FromClause f)
    {
        var list = new List<(string, string, NamedTableReference)>();
        void Walk(TableReference t)
        {
            switch (t)
            {
                case NamedTableReference n: list.Add((n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value, TableName(n.SchemaObject), n)); break;
                case JoinTableReference j: Walk(j.FirstTableReference); Walk(j.SecondTableReference); break;
                case JoinParenthesisTableReference p: Walk(p.Join); break;
            }
        }
        if (f != null) foreach (var t in f.TableReferences) Walk(t);
        return list;
    }

    private static Dictionary<string, string> Aliases(FromClause f)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (alias, table, _) in NamedTables(f)) d.TryAdd(alias, table);
        return d;
    }

    // ---- types of expression columns ------------------------------------------------------------------------

    private string Hint(ScalarExpression e, Dictionary<string, string> aliases)
    {
        try
        {
            return HintCore(e, aliases);
        }
        catch (TranslationException)
        {
            return null;
        }
    }

    private string HintCore(ScalarExpression e, Dictionary<string, string> aliases)
    {
        switch (e)
        {
            case CastCall c: return TypeText(c.DataType);
            case ConvertCall c: return TypeText(c.DataType);
            case IntegerLiteral: return "int";
            // A string literal is typed nvarchar even when it has no N prefix, where SQL Server
            // would type it varchar.
            case StringLiteral: return "nvarchar";
            case ParenthesisExpression p: return HintCore(p.Expression, aliases);
            case VariableReference v: return _vars.GetVar(v.Name).Type;
            case ColumnReferenceExpression c when c.ColumnType == ColumnType.Regular:
            {
                var ids = c.MultiPartIdentifier.Identifiers;
                var col = ids.Last().Value;
                if (ids.Count >= 2)
                    return aliases.TryGetValue(ids[ids.Count - 2].Value, out var t) ? _s.ColumnType(t, col) : null;
                foreach (var t in aliases.Values.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var type = _s.ColumnType(t, col);
                    if (type != null) return type;
                }
                return null;
            }
            case IIfCall i: return HintCore(i.ThenExpression, aliases) ?? HintCore(i.ElseExpression, aliases);
            case UnaryExpression u: return HintCore(u.Expression, aliases);
            case BinaryExpression bin:
            {
                var h1 = TSqlValues.BaseType(HintCore(bin.FirstExpression, aliases));
                var h2 = TSqlValues.BaseType(HintCore(bin.SecondExpression, aliases));
                if (h1 == null || h2 == null) return null;
                if (TSqlValues.IsStringType(h1) || TSqlValues.IsStringType(h2)) return bin.BinaryExpressionType == BinaryExpressionType.Add ? "nvarchar" : null;
                // Money ranks above decimal and numeric in this list, so decimal plus money is
                // typed money here. SQL Server's precedence gives decimal instead.
                string[] order = { "bit", "tinyint", "smallint", "int", "bigint", "decimal", "numeric", "money", "real", "float" };
                int i1 = Array.IndexOf(order, h1), i2 = Array.IndexOf(order, h2);
                if (i1 < 0 || i2 < 0) return null;
                var top = order[Math.Max(Math.Max(i1, i2), 3)];     // bit/tinyint/smallint arithmetic gives int
                return top;
            }
            case SearchedCaseExpression sc:
                return sc.WhenClauses.Select(w => HintCore(w.ThenExpression, aliases)).FirstOrDefault(h => h != null)
                    ?? (sc.ElseExpression != null ? HintCore(sc.ElseExpression, aliases) : null);
            case CoalesceExpression c: return c.Expressions.Select(x => HintCore(x, aliases)).FirstOrDefault(h => h != null);
            case ScalarSubquery sq when sq.QueryExpression is QuerySpecification qs && qs.SelectElements.Count == 1 && qs.SelectElements[0] is SelectScalarExpression se:
            {
                var inner = new Dictionary<string, string>(aliases, StringComparer.OrdinalIgnoreCase);
                foreach (var (alias, table, _) in NamedTables(qs.FromClause)) inner[alias] = table;
                return HintCore(se.Expression, inner);
            }
            case FunctionCall f:
                if (f.CallTarget != null) return _s.EnsureUserFunction(f.FunctionName.Value).ReturnType;
                switch (f.FunctionName.Value.ToLowerInvariant())
                {
                    case "count": case "datepart": return "int";
                    case "count_big": return "bigint";
                    case "dateadd": return f.Parameters.Count == 3 ? HintCore(f.Parameters[2], aliases) : null;
                    case "getutcdate": return "datetime";
                    case "newid": return "uniqueidentifier";
                    case "lower": case "concat_ws": return "nvarchar";
                    default: return null;
                }
            default: return null;
        }
    }
}
