// Stand-in for SQL Server: a small replacement that runs the project's T-SQL on SQLite, for tests and the example.
// It is NOT a SQL Server. This file: the statement interpreter (variables, control flow, DML, DDL, functions).
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>
/// Runs a parsed T-SQL batch statement by statement, keeping declared variables in a
/// case-insensitive map and turning each data or schema statement into SQLite text for the session
/// to execute. Blocks, IF, WHILE, BREAK, CONTINUE and RETURN are walked here, with each condition
/// or expression evaluated by a one-column SELECT built by Emitter. BREAK and CONTINUE travel as a
/// private exception that the nearest WHILE catches, and RETURN sets a flag that stops the
/// enclosing blocks and loops. Each leaf statement runs inside Leaf, which reports failures
/// together with the statement's source text. Only part of T-SQL is handled: OUTPUT, TOP in data
/// changes, common table expressions, SELECT INTO, IDENTITY and computed columns, and every
/// procedure but sp_rename are refused, although SQL Server accepts them.
/// </summary>
internal sealed class Variable
{
    public string Type;
    public object Value;        // SQLite-side value (long, double, string, byte[]) or null
    public TSqlFragment DeclaredBy;
}

internal sealed class Interpreter
{
    /// <summary>
    /// A WHILE loop here fails with an error after a million passes, while SQL Server puts no such
    /// cap on loops.
    /// </summary>
    private const int MaxLoopIterations = 1_000_000;
    private const string TargetAlias = "__standin_target";
    private readonly Session _s;
    private readonly string _source;
    private readonly Dictionary<string, Variable> _vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
    public readonly BatchResult Result = new BatchResult();
    public object ReturnValue;
    private bool _returned;

    private sealed class LoopSignal : Exception
    {
        public readonly bool Break;
        public LoopSignal(bool isBreak) { Break = isBreak; }
    }

    public Interpreter(Session s, string source)
    {
        _s = s;
        _source = source;
    }

    // ---- variables ------------------------------------------------------------------------------------------

    public void Declare(string name, string type, object value, TSqlFragment declaredBy)
    {
        if (_vars.TryGetValue(name, out var v))
        {
            if (declaredBy == null || v.DeclaredBy != declaredBy)
                throw new TranslationException($"The variable name '{name}' has already been declared. Variable names must be unique within a query batch or stored procedure.");
            // When a DECLARE is reached again, as in a WHILE body, its value is overwritten. A
            // declaration with no initializer therefore resets the variable to NULL on each pass,
            // whereas SQL Server keeps the earlier value.
            v.Value = value;
            return;
        }
        _vars[name] = new Variable { Type = type, Value = value, DeclaredBy = declaredBy };
    }

    public Variable GetVar(string name)
        => _vars.TryGetValue(name, out var v) ? v : throw new TranslationException($"Must declare the scalar variable \"{name}\".");

    private void SetVar(string name, object sqliteValue)
    {
        var v = GetVar(name);
        v.Value = v.Type == null ? sqliteValue : TSqlValues.Coerce(sqliteValue, v.Type);
    }

    // ---- running --------------------------------------------------------------------------------------------

    public void Run(IList<TSqlStatement> statements)
    {
        foreach (var st in statements)
        {
            if (_returned) return;
            Exec(st);
        }
    }

    private string Text(TSqlFragment f)
    {
        if (_source != null && f.StartOffset >= 0 && f.StartOffset + f.FragmentLength <= _source.Length)
            return _source.Substring(f.StartOffset, f.FragmentLength);
        return f.GetType().Name;
    }

    /// <summary>Runs one unit of work; SQLite and translation errors become SqlServerStandInException with the statement text.</summary>
    private void Leaf(TSqlFragment st, Action work)
    {
        try
        {
            work();
        }
        catch (SqliteException e)
        {
            throw new SqlServerStandInException($"SQLite refused the translated statement: {e.Message} [statement: {Text(st)}]", e);
        }
        catch (TranslationException e)
        {
            throw new SqlServerStandInException($"{e.Message} [statement: {Text(st)}]", e);
        }
        catch (InvalidOperationException e)
        {
            throw new SqlServerStandInException($"{e.Message} [statement: {Text(st)}]", e);
        }
    }

    private bool Cond(TSqlFragment st, BooleanExpression b)
    {
        bool result = false;
        Leaf(st, () =>
        {
            var em = new Emitter(_s, this);
            var rs = _s.Query("SELECT CASE WHEN " + em.Bool(b) + " THEN 1 ELSE 0 END", em.Args, null, false);
            result = rs.Rows.Count > 0 && rs.Rows[0][0] is long l && l == 1;
        });
        return result;
    }

    private object Scalar(ScalarExpression e)
    {
        var em = new Emitter(_s, this);
        var rs = _s.Query("SELECT " + em.Expr(e), em.Args, null, false);
        return rs.Rows.Count > 0 ? rs.Rows[0][0] : null;
    }

    private void Affected(int n) => Result.RecordsAffected = Math.Max(Result.RecordsAffected, 0) + n;

    private void Exec(TSqlStatement st)
    {
        switch (st)
        {
            case BeginEndBlockStatement b:
                foreach (var s in b.StatementList.Statements)
                {
                    if (_returned) return;
                    Exec(s);
                }
                return;
            case IfStatement i:
                if (Cond(i.Predicate, i.Predicate)) Exec(i.ThenStatement);
                else if (i.ElseStatement != null) Exec(i.ElseStatement);
                return;
            case WhileStatement w:
                for (int n = 0; Cond(w.Predicate, w.Predicate); n++)
                {
                    if (n >= MaxLoopIterations) throw new SqlServerStandInException($"WHILE loop ran more than {MaxLoopIterations} times [statement: {Text(w)}]");
                    try { Exec(w.Statement); }
                    catch (LoopSignal sig) { if (sig.Break) break; }
                    if (_returned) return;
                }
                return;
            case BreakStatement: throw new LoopSignal(true);
            case ContinueStatement: throw new LoopSignal(false);
            case ReturnStatement r:
                Leaf(r, () => ReturnValue = r.Expression == null ? null : Scalar(r.Expression));
                _returned = true;
                return;
            // BEGIN TRANSACTION and COMMIT open and commit nothing here, and SET NOCOUNT, SET
            // XACT_ABORT and isolation levels have no effect, unlike SQL Server. ROLLBACK is not
            // among these cases, so it falls through to ExecLeaf and is refused as unsupported.
            case BeginTransactionStatement:
            case CommitTransactionStatement:
            case PredicateSetStatement:                  // SET XACT_ABORT ON, SET NOCOUNT ON, ...
            case SetTransactionIsolationLevelStatement:
                return;                                  // the whole batch already runs in one SQLite transaction
            default:
                Leaf(st, () => ExecLeaf(st));
                return;
        }
    }

    private void ExecLeaf(TSqlStatement st)
    {
        switch (st)
        {
            case DeclareVariableStatement d:
                foreach (var el in d.Declarations)
                {
                    var type = Emitter.TypeText(el.DataType);
                    var value = el.Value != null ? TSqlValues.Coerce(Scalar(el.Value), type) : null;
                    Declare(el.VariableName.Value, type, value, el);
                }
                return;
            case SetVariableStatement sv:
                if (sv.AssignmentKind != AssignmentKind.Equals || sv.Expression == null) throw Emitter.NotSupported("SET statement form");
                SetVar(sv.Variable.Name, Scalar(sv.Expression));
                return;
            case SelectStatement sel: Select(sel); return;
            case InsertStatement ins: Insert(ins); return;
            case UpdateStatement upd: Update(upd); return;
            case DeleteStatement del: Delete(del); return;
            case CreateTableStatement ct: CreateTable(ct); return;
            case AlterTableAddTableElementStatement add: AlterAdd(add); return;
            case AlterTableDropTableElementStatement drop: AlterDrop(drop); return;
            case DropTableStatement dt:
                foreach (var o in dt.Objects) _s.Exec("DROP TABLE " + (dt.IsIfExists ? "IF EXISTS " : "") + Emitter.Table(o));
                _s.ForgetSchema();
                return;
            case ExecuteStatement ex: Execute(ex); return;
            case FunctionStatementBody fn when fn is CreateFunctionStatement or CreateOrAlterFunctionStatement or AlterFunctionStatement:
                CreateFunction(fn);
                return;
            default:
                throw Emitter.NotSupported(st.GetType().Name.Replace("Statement", "") + " statement");
        }
    }

    // ---- SELECT ---------------------------------------------------------------------------------------------

    private void Select(SelectStatement sel)
    {
        if (sel.Into != null) throw Emitter.NotSupported("SELECT INTO");
        if (sel.WithCtesAndXmlNamespaces != null) throw Emitter.NotSupported("WITH (common table expressions)");
        var em = new Emitter(_s, this);
        if (sel.QueryExpression is QuerySpecification qs && qs.SelectElements.Any(e => e is SelectSetVariable))
        {
            if (!qs.SelectElements.All(e => e is SelectSetVariable)) throw new TranslationException("A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
            var rs = _s.Query(em.Query(qs, null, assign: true), em.Args, null, false);
            if (rs.Rows.Count == 0) return;                      // no row: variables unchanged
            var last = rs.Rows[rs.Rows.Count - 1];
            for (int i = 0; i < qs.SelectElements.Count; i++) SetVar(((SelectSetVariable)qs.SelectElements[i]).Variable.Name, last[i]);
            return;
        }
        var hints = new Dictionary<string, string>(StringComparer.Ordinal);
        var sql = em.Query(sel.QueryExpression, hints);
        Result.ResultSets.Add(_s.Query(sql, em.Args, hints));
    }

    // ---- INSERT / UPDATE / DELETE ---------------------------------------------------------------------------

    private static string ColumnName(ColumnReferenceExpression c) => Emitter.Q(c.MultiPartIdentifier.Identifiers.Last().Value);

    private void Insert(InsertStatement ins)
    {
        var spec = ins.InsertSpecification;
        if (ins.WithCtesAndXmlNamespaces != null) throw Emitter.NotSupported("WITH (common table expressions)");
        if (spec.OutputClause != null || spec.OutputIntoClause != null) throw Emitter.NotSupported("OUTPUT clause");
        if (spec.TopRowFilter != null) throw Emitter.NotSupported("INSERT TOP");
        if (spec.Target is not NamedTableReference target) throw Emitter.NotSupported("INSERT target " + spec.Target?.GetType().Name);
        var em = new Emitter(_s, this);
        var sb = new StringBuilder("INSERT INTO ").Append(Emitter.Table(target.SchemaObject));
        if (spec.Columns.Count > 0) sb.Append(" (").Append(string.Join(", ", spec.Columns.Select(ColumnName))).Append(')');
        switch (spec.InsertSource)
        {
            case ValuesInsertSource v when v.IsDefaultValues:
                sb.Append(" DEFAULT VALUES");
                break;
            case ValuesInsertSource v:
                sb.Append(" VALUES ").Append(string.Join(", ", v.RowValues.Select(r => "(" + string.Join(", ", r.ColumnValues.Select(em.Expr)) + ")")));
                break;
            case SelectInsertSource s:
                sb.Append(' ').Append(em.Query(s.Select, null));
                break;
            default:
                throw Emitter.NotSupported("INSERT source " + spec.InsertSource?.GetType().Name);
        }
        Affected(_s.NonQuery(sb.ToString(), em.Args));
    }

    private sealed class ColumnRefFinder : TSqlFragmentVisitor
    {
        public bool Found;
        public override void Visit(ColumnReferenceExpression node) => Found = true;
    }

    private static bool HasColumnRef(TSqlFragment f)
    {
        var v = new ColumnRefFinder();
        f.Accept(v);
        return v.Found;
    }

    /// <summary>For UPDATE/DELETE ... FROM: the FROM entry the target names (by alias or by table name).</summary>
    private static (string Alias, string Table)? FindTarget(NamedTableReference target, FromClause from)
    {
        var named = Emitter.NamedTables(from);
        var t = target.SchemaObject;
        if (t.SchemaIdentifier == null)
            foreach (var n in named)
                if (n.Ref.Alias != null && n.Alias.Equals(t.BaseIdentifier.Value, StringComparison.OrdinalIgnoreCase)) return (n.Alias, n.Table);
        var table = Emitter.TableName(t);
        foreach (var n in named)
            if (n.Table.Equals(table, StringComparison.OrdinalIgnoreCase)) return (n.Alias, n.Table);
        return null;
    }

    private void Update(UpdateStatement upd)
    {
        var spec = upd.UpdateSpecification;
        if (upd.WithCtesAndXmlNamespaces != null) throw Emitter.NotSupported("WITH (common table expressions)");
        if (spec.OutputClause != null || spec.OutputIntoClause != null) throw Emitter.NotSupported("OUTPUT clause");
        if (spec.TopRowFilter != null) throw Emitter.NotSupported("UPDATE TOP");
        if (spec.Target is not NamedTableReference target) throw Emitter.NotSupported("UPDATE target " + spec.Target?.GetType().Name);
        var em = new Emitter(_s, this);
        var clauses = spec.SetClauses.Select(c =>
            c is AssignmentSetClause a && a.Column != null && a.Variable == null && a.AssignmentKind == AssignmentKind.Equals
                ? a : throw Emitter.NotSupported("SET clause " + c.GetType().Name)).ToList();

        if (spec.FromClause == null)
        {
            var sql = "UPDATE " + Emitter.Table(target.SchemaObject) + (target.Alias != null ? " AS " + Emitter.Q(target.Alias.Value) : "")
                + " SET " + string.Join(", ", clauses.Select(a => ColumnName(a.Column) + " = " + em.Expr(a.NewValue)))
                + (spec.WhereClause != null ? " WHERE " + em.Where(spec.WhereClause) : "");
            Affected(_s.NonQuery(sql, em.Args));
            return;
        }

        var fromSql = em.From(spec.FromClause);
        var whereSql = spec.WhereClause != null ? em.Where(spec.WhereClause) : null;
        var found = FindTarget(target, spec.FromClause);
        string stmt;
        if (found is (string alias, string table))
        {
            // UPDATE a SET a.x = e FROM t a JOIN ... WHERE w  →  UPDATE t SET x = (e for the same row) WHERE rowid IN (rows of the join)
            var rowid = Emitter.Q(alias) + ".rowid";
            var sets = clauses.Select(a => ColumnName(a.Column) + " = " + (HasColumnRef(a.NewValue)
                ? "(SELECT " + em.Expr(a.NewValue) + " FROM " + fromSql + " WHERE " + rowid + " = " + Emitter.Q(TargetAlias) + ".rowid"
                    + (whereSql != null ? " AND " + whereSql : "") + " LIMIT 1)"
                : em.Expr(a.NewValue)));
            stmt = "UPDATE " + Emitter.Q(table) + " AS " + Emitter.Q(TargetAlias) + " SET " + string.Join(", ", sets)
                + " WHERE rowid IN (SELECT " + rowid + " FROM " + fromSql + (whereSql != null ? " WHERE " + whereSql : "") + ")";
        }
        else
        {
            // target not in FROM: T-SQL joins it implicitly, as SQLite's UPDATE ... FROM does
            stmt = "UPDATE " + Emitter.Table(target.SchemaObject) + " SET " + string.Join(", ", clauses.Select(a => ColumnName(a.Column) + " = " + em.Expr(a.NewValue)))
                + " FROM " + fromSql + (whereSql != null ? " WHERE " + whereSql : "");
        }
        Affected(_s.NonQuery(stmt, em.Args));
    }

    private void Delete(DeleteStatement del)
    {
        var spec = del.DeleteSpecification;
        if (del.WithCtesAndXmlNamespaces != null) throw Emitter.NotSupported("WITH (common table expressions)");
        if (spec.OutputClause != null || spec.OutputIntoClause != null) throw Emitter.NotSupported("OUTPUT clause");
        if (spec.TopRowFilter != null) throw Emitter.NotSupported("DELETE TOP");
        if (spec.Target is not NamedTableReference target) throw Emitter.NotSupported("DELETE target " + spec.Target?.GetType().Name);
        var em = new Emitter(_s, this);
        string sql;
        if (spec.FromClause == null)
        {
            sql = "DELETE FROM " + Emitter.Table(target.SchemaObject) + (spec.WhereClause != null ? " WHERE " + em.Where(spec.WhereClause) : "");
        }
        else
        {
            // SQL Server also accepts a DELETE whose target is missing from its FROM clause and
            // joins the target in; here that form is refused.
            var found = FindTarget(target, spec.FromClause) ?? throw Emitter.NotSupported("DELETE whose target is not in its FROM clause");
            sql = "DELETE FROM " + Emitter.Q(found.Table) + " WHERE rowid IN (SELECT " + Emitter.Q(found.Alias) + ".rowid FROM " + em.From(spec.FromClause)
                + (spec.WhereClause != null ? " WHERE " + em.Where(spec.WhereClause) : "") + ")";
        }
        Affected(_s.NonQuery(sql, em.Args));
    }

    // ---- DDL ------------------------------------------------------------------------------------------------

    private sealed class ColumnSpec
    {
        public string Name, Type, Collation, Default;
        public bool NotNull;
    }

    private static string DefaultCollation(string type)
    {
        var b = TSqlValues.BaseType(type);
        return b == "uniqueidentifier" || TSqlValues.IsStringType(b) ? "NOCASE" : null;
    }

    private const string UtcNowSql = "(strftime('%Y-%m-%d %H:%M:%f', 'now') || '0000')";
    private const string NewIdSql = "(lower(hex(randomblob(4))) || '-' || lower(hex(randomblob(2))) || '-4' || substr(lower(hex(randomblob(2))), 2) || '-' "
        + "|| substr('89ab', 1 + (abs(random()) % 4), 1) || substr(lower(hex(randomblob(2))), 2) || '-' || lower(hex(randomblob(6))))";

    private static string DefaultSql(ScalarExpression e) => e switch
    {
        NullLiteral => "NULL",
        StringLiteral s => Emitter.Quote(s.Value),
        IntegerLiteral or NumericLiteral or RealLiteral => ((Literal)e).Value,
        UnaryExpression { UnaryExpressionType: UnaryExpressionType.Negative } u => "-" + DefaultSql(u.Expression),
        ParenthesisExpression p => DefaultSql(p.Expression),
        FunctionCall f when f.Parameters.Count == 0 && f.CallTarget == null => f.FunctionName.Value.ToLowerInvariant() switch
        {
            "getutcdate" => UtcNowSql,
            "newid" => NewIdSql,
            var other => throw Emitter.NotSupported("DEFAULT " + other + "()"),
        },
        _ => throw Emitter.NotSupported("DEFAULT expression " + e?.GetType().Name),
    };

    private static ColumnSpec Column(ColumnDefinition cd, List<string> pk)
    {
        if (cd.ComputedColumnExpression != null) throw Emitter.NotSupported("computed column");
        if (cd.IdentityOptions != null) throw Emitter.NotSupported("IDENTITY column");
        var spec = new ColumnSpec { Name = cd.ColumnIdentifier.Value, Type = Emitter.TypeText(cd.DataType) };
        spec.Collation = cd.Collation != null
            ? (cd.Collation.Value.Contains("_CS", StringComparison.OrdinalIgnoreCase) || cd.Collation.Value.EndsWith("_BIN", StringComparison.OrdinalIgnoreCase) ? "BINARY" : "NOCASE")
            : DefaultCollation(spec.Type);
        foreach (var c in cd.Constraints)
        {
            switch (c)
            {
                case NullableConstraintDefinition n: spec.NotNull = !n.Nullable; break;
                case UniqueConstraintDefinition u when u.IsPrimaryKey == true: pk.Add(spec.Name); break;
                default: throw Emitter.NotSupported("column constraint " + c.GetType().Name);
            }
        }
        if (cd.DefaultConstraint != null) spec.Default = DefaultSql(cd.DefaultConstraint.Expression);
        return spec;
    }

    /// <summary>SQLite's type syntax takes numbers only: nvarchar(max) is declared as nvarchar(-1) (the catalog reports -1 as SQL Server does).</summary>
    private static string SqliteTypeName(string type) => type.Replace("(max)", "(-1)", StringComparison.OrdinalIgnoreCase);

    private static string CreateSql(string table, List<ColumnSpec> cols, List<string> pk)
    {
        var parts = cols.Select(c =>
        {
            bool notNull = c.NotNull || pk.Contains(c.Name, StringComparer.OrdinalIgnoreCase);   // SQL Server PK columns are NOT NULL
            return Emitter.Q(c.Name) + " " + SqliteTypeName(c.Type) + (c.Collation != null ? " COLLATE " + c.Collation : "")
                + (notNull ? " NOT NULL" : "") + (c.Default != null ? " DEFAULT " + c.Default : "");
        }).ToList();
        if (pk.Count > 0) parts.Add("PRIMARY KEY (" + string.Join(", ", pk.Select(Emitter.Q)) + ")");
        return "CREATE TABLE " + Emitter.Q(table) + " (" + string.Join(", ", parts) + ")";
    }

    private void CreateTable(CreateTableStatement ct)
    {
        if (ct.SelectStatement != null || ct.AsFileTable || ct.AsNode || ct.AsEdge) throw Emitter.NotSupported("CREATE TABLE form");
        var name = Emitter.TableName(ct.SchemaObjectName);
        // SQL Server allows table names with these prefixes, but here they are refused.
        if (name.StartsWith("__is_", StringComparison.Ordinal) || name.StartsWith("__standin_", StringComparison.OrdinalIgnoreCase)) throw Emitter.NotSupported("table name " + name);
        var pk = new List<string>();
        var cols = ct.Definition.ColumnDefinitions.Select(cd => Column(cd, pk)).ToList();
        foreach (var tc in ct.Definition.TableConstraints)
        {
            if (tc is UniqueConstraintDefinition u && u.IsPrimaryKey == true)
                pk.AddRange(u.Columns.Select(c => c.Column.MultiPartIdentifier.Identifiers.Last().Value));
            else throw Emitter.NotSupported("table constraint " + tc.GetType().Name);
        }
        if (ct.Definition.Indexes.Count > 0) throw Emitter.NotSupported("inline index");
        _s.Exec(CreateSql(name, cols, pk));
        _s.ForgetSchema();
    }

    private string RealTableName(string table)
    {
        var rs = _s.Query("SELECT name FROM main.sqlite_master WHERE type = 'table' AND name = @t COLLATE NOCASE",
            new List<SqliteParameter> { new SqliteParameter("@t", table) }, null, false);
        return rs.Rows.Count > 0 ? (string)rs.Rows[0][0] : throw new TranslationException($"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
    }

    private void AlterAdd(AlterTableAddTableElementStatement add)
    {
        var table = RealTableName(Emitter.TableName(add.SchemaObjectName));
        var def = add.Definition;
        if (def.TableConstraints.Count > 0 || def.Indexes.Count > 0) throw Emitter.NotSupported("ALTER TABLE ADD constraint/index");
        var pk = new List<string>();
        var added = def.ColumnDefinitions.Select(cd => Column(cd, pk)).ToList();
        if (pk.Count > 0) throw Emitter.NotSupported("ALTER TABLE ADD PRIMARY KEY column");
        if (added.All(c => c.Default == null))
        {
            foreach (var c in added)
                _s.Exec("ALTER TABLE " + Emitter.Q(table) + " ADD COLUMN " + Emitter.Q(c.Name) + " " + SqliteTypeName(c.Type)
                    + (c.Collation != null ? " COLLATE " + c.Collation : "") + (c.NotNull ? " NOT NULL" : ""));
        }
        else
        {
            // SQL Server: existing rows get NULL in an added NULL column (default only for new rows), the default in a NOT NULL one.
            // SQLite can't add non-constant defaults and would fill the default everywhere, so the table is rebuilt.
            var info = _s.Query("SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@t) ORDER BY cid",
                new List<SqliteParameter> { new SqliteParameter("@t", table) }, null, false);
            var cols = info.Rows.Select(r => new ColumnSpec
            {
                Name = (string)r[0], Type = (string)r[1], NotNull = (long)r[2] != 0, Default = r[3] as string, Collation = DefaultCollation((string)r[1]),
            }).ToList();
            var keys = info.Rows.Where(r => (long)r[4] > 0).OrderBy(r => (long)r[4]).Select(r => (string)r[0]).ToList();
            foreach (var c in added)
                if (cols.Any(x => x.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new TranslationException($"Column names in each table must be unique. Column name '{c.Name}' in table '{table}' is specified more than once.");
            const string tmp = "__standin_rebuild";
            _s.Exec("DROP TABLE IF EXISTS " + Emitter.Q(tmp));
            _s.Exec(CreateSql(tmp, cols.Concat(added).ToList(), keys));
            var nullCols = added.Where(c => !c.NotNull).ToList();
            var targetCols = cols.Select(c => Emitter.Q(c.Name)).Concat(nullCols.Select(c => Emitter.Q(c.Name)));
            var sourceCols = cols.Select(c => Emitter.Q(c.Name)).Concat(nullCols.Select(_ => "NULL"));
            _s.Exec("INSERT INTO " + Emitter.Q(tmp) + " (" + string.Join(", ", targetCols) + ") SELECT " + string.Join(", ", sourceCols) + " FROM " + Emitter.Q(table));
            _s.Exec("DROP TABLE " + Emitter.Q(table));
            _s.Exec("ALTER TABLE " + Emitter.Q(tmp) + " RENAME TO " + Emitter.Q(table));
        }
        _s.ForgetSchema();
    }

    private void AlterDrop(AlterTableDropTableElementStatement drop)
    {
        var table = Emitter.Table(drop.SchemaObjectName);
        var kind = TableElementType.NotSpecified;
        foreach (var el in drop.AlterTableDropTableElements)
        {
            if (el.TableElementType != TableElementType.NotSpecified) kind = el.TableElementType;   // "DROP COLUMN a, b": b is a column too
            if (kind != TableElementType.Column) throw Emitter.NotSupported("ALTER TABLE DROP " + (kind == TableElementType.NotSpecified ? "CONSTRAINT" : kind.ToString()));
            _s.Exec("ALTER TABLE " + table + " DROP COLUMN " + Emitter.Q(el.Name.Value));
        }
        _s.ForgetSchema();
    }

    private void Execute(ExecuteStatement ex)
    {
        if (ex.ExecuteSpecification?.ExecutableEntity is not ExecutableProcedureReference proc || proc.ProcedureReference?.ProcedureReference == null)
            throw Emitter.NotSupported("EXEC form");
        var name = proc.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        if (!name.Equals("sp_rename", StringComparison.OrdinalIgnoreCase)) throw Emitter.NotSupported("procedure " + name);
        var args = proc.Parameters.Select(p => TSqlValues.Text(Scalar(p.ParameterValue))).ToList();
        if (args.Count < 2 || args.Count > 3) throw new TranslationException("sp_rename expects 2 or 3 arguments.");
        static string Strip(string s) => s.Trim().Trim('[', ']', '"');
        var parts = args[0].Split('.').Select(Strip).ToList();
        // Only OBJECT and COLUMN renames are carried out, and any schema or database parts of the
        // name are dropped. SQL Server's sp_rename also renames indexes and other object kinds.
        var kind = args.Count == 3 ? args[2].Trim().ToUpperInvariant() : "OBJECT";
        var newName = Strip(args[1]);
        if (kind == "COLUMN")
        {
            if (parts.Count < 2) throw new TranslationException("sp_rename COLUMN expects 'table.column'.");
            var table = RealTableName(parts[parts.Count - 2]);
            _s.Exec("ALTER TABLE " + Emitter.Q(table) + " RENAME COLUMN " + Emitter.Q(parts[parts.Count - 1]) + " TO " + Emitter.Q(newName));
        }
        else if (kind == "OBJECT")
        {
            var table = RealTableName(parts[parts.Count - 1]);
            _s.Exec("ALTER TABLE " + Emitter.Q(table) + " RENAME TO " + Emitter.Q(newName));
        }
        else throw Emitter.NotSupported("sp_rename of kind " + kind);
        _s.ForgetSchema();
    }

    private void CreateFunction(FunctionStatementBody fn)
    {
        // Only scalar functions, with no schema or the dbo schema, are stored; SQL Server also
        // creates table-valued functions and functions in other schemas.
        if (fn.ReturnType is not ScalarFunctionReturnType) throw Emitter.NotSupported("table-valued function");
        var name = fn.Name.BaseIdentifier.Value;
        var schema = fn.Name.SchemaIdentifier?.Value;
        if (schema != null && !schema.Equals("dbo", StringComparison.OrdinalIgnoreCase)) throw Emitter.NotSupported("schema " + schema);
        if (fn is AlterFunctionStatement && _s.StoredFunctionDefinition(name) == null)
            throw new TranslationException($"Cannot alter '{name}' because it does not exist.");
        _s.StoreFunction(name, Text(fn), replace: fn is not CreateFunctionStatement);
        _s.EnsureUserFunction(name);
    }
}
