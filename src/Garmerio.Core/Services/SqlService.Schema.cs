/*
 * Keeps the SQL Server schema in line with the registered system, data and report classes.
 * CreateObjects reads the existing tables from INFORMATION_SCHEMA, pairs each SqlType's properties
 * with the existing columns through SetExistingColumns, and appends a rebuild-and-copy script for
 * each changed table. It runs all of these in one transaction together with the upserts of
 * EntityType and Report rows, then creates the GetRootId function. DeleteRemovedObjects uses the
 * same pairing to drop unmatched columns and unregistered prefixed tables. GetInsertDataScript
 * builds one parameterised insert per item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Halide;

namespace Garmerio.Core.Services
{
    public partial class SqlService : ISqlService
    {
        // creates the system, data and report tables, or brings them up to date (data kept), their EntityType and Report rows, and dbo.GetRootId
        public async Task CreateObjects()
        {
            // The tables are read once, before any script runs, so every pairing reflects the
            // schema as it stood at the start.
            var tables = await GetExistingTables();
            // With xact_abort on, a runtime error rolls back the whole batch, so no table is left
            // half-migrated. @count is declared once and reused by each existence check below.
            var sql = new StringBuilder("SET xact_abort ON; BEGIN TRANSACTION; DECLARE @count int;");
            foreach (SqlTypeMode mode in new[] { SqlTypeMode.System, SqlTypeMode.Data, SqlTypeMode.Report })
            {
                foreach (SqlType sqlType in SqlTypes(mode))
                {
                    // This must run before NoChanges is read, because it fills Columns and, for a
                    // changed table, sets the temporary CreateTableName. A table that needs no
                    // changes gets no script.
                    SetExistingColumns(sqlType, tables);
                    if (!sqlType.NoChanges)
                    {
                        sql.Append(GetCreationScriptFromType(sqlType));
                    }
                }
            }
            // An upsert keyed by class name. A new EntityTypeId is generated only on insert, so
            // existing ids survive. The table name is rewritten every time, so a class whose root
            // table changed points at the new table.
            foreach (DataType type in Types)
            {
                // GetSqlStringValue doubles any single quote in the name before it is embedded in
                // the script.
                string table = await GetSqlStringValue(await GetSqlTableFromType(type.Type));
                string name = await GetSqlStringValue(type.Type.Name);
                sql.Append($@"
                    SELECT @count = COUNT(*) FROM [dbo].[{settings.EntityLookupTable}] WHERE [EntityClass]={name};
                    IF (@count = 0)
                        INSERT INTO [dbo].[{settings.EntityLookupTable}] ([EntityTypeId], [EntityTypeName], [EntityClass]) VALUES (newid(), {table}, {name});
                    ELSE
                        UPDATE [dbo].[{settings.EntityLookupTable}] SET [EntityTypeName]={table} WHERE [EntityClass]={name};
                    ");
            }
            // Report rows are only ever inserted, never updated or removed here.
            foreach (DataType type in ReportTypes)
            {
                string name = await GetSqlStringValue(type.Type.Name);
                sql.Append($@"
                    SELECT @count = COUNT(*) FROM [dbo].[{settings.ReportTable}] WHERE [ReportType]={name};
                    IF (@count = 0)
                        INSERT INTO [dbo].[{settings.ReportTable}] ([ReportType]) VALUES ({name});
                    ");
            }
            sql.Append("COMMIT TRANSACTION;");
            using (var reader = new DataReader(sql.ToString(), settings.ConnectionString))
            {
                await reader.ExecuteAsync();
            }

            // the root of an entity's lineage through the given parent property, for the lineage operators of BuildQuery
            using (var reader = new DataReader($@"
                CREATE OR ALTER FUNCTION [dbo].[GetRootId] (@id uniqueidentifier, @property nvarchar(max), @published bit, @deleted bit)
                RETURNS uniqueidentifier
                AS
                BEGIN
                    DECLARE @parent uniqueidentifier = @id;
                    WHILE (@parent IS NOT NULL)
                    BEGIN
                        SET @id = @parent;
                        SET @parent = (
                            SELECT TOP 1 r.[ParentId]
                            FROM [dbo].[{settings.RelationshipTable}] r
                            INNER JOIN [dbo].[{settings.StatusTable}] s ON s.[EntityId] = r.[ParentId] AND r.[ParentVersion] = IIF(@published = 1, s.[PublishedVersion], s.[LatestVersion])
                            WHERE r.[ChildId] = @id AND r.[RelationshipType] = {await GetSqlStringValue(RelationshipType.Entity)} AND (@property IS NULL OR r.[ParentProperty] = @property) AND (@deleted = 1 OR s.[Deleted] = 0)
                            ORDER BY r.[DateCreated] DESC
                        );
                    END
                    RETURN @id;
                END
                ", settings.ConnectionString))
            {
                // This runs as its own command after the commit, because CREATE OR ALTER FUNCTION
                // must be alone in its batch. The function climbs Entity relationships from @id,
                // each step taking the newest link whose parent version is the published or the
                // latest one, as @published says, and skipping deleted parents unless @deleted is
                // 1. It returns the last id reached, so an id with no parent returns itself.
                await reader.ExecuteAsync();
            }
        }

        // drops the columns that no registered property holds and the data and report tables that no registered type holds
        public async Task DeleteRemovedObjects()
        {
            var tables = await GetExistingTables();
            // Holds each table's name as the database spells it; those exact keys are compared
            // when choosing tables to drop.
            var kept = new List<string>();
            var sql = new StringBuilder();
            foreach (SqlTypeMode mode in new[] { SqlTypeMode.System, SqlTypeMode.Data, SqlTypeMode.Report })
            {
                foreach (SqlType sqlType in SqlTypes(mode))
                {
                    SetExistingColumns(sqlType, tables);
                    if (sqlType.TableExists)
                    {
                        kept.Add(sqlType.ExistingTableName);
                        // Columns with no property are the leftovers SetExistingColumns adds. A
                        // column renamed through a former name is paired with its property, so it
                        // is not dropped.
                        foreach (var column in sqlType.Columns.Where(c => c.Item2 == null))
                        {
                            sql.Append($"ALTER TABLE [dbo].[{sqlType.ExistingTableName}] DROP COLUMN [{column.Item1.Name}];");
                        }
                    }
                }
            }
            // Only tables carrying the data or report prefix are candidates, so system tables and
            // unprefixed tables are never dropped here.
            foreach (string table in tables.Keys.Where(t => (t.StartsWith(settings.TablePrefix) || t.StartsWith(settings.ReportTablePrefix)) && !kept.Contains(t)))
            {
                sql.Append($"DROP TABLE [dbo].[{table}];");
            }
            // When nothing is to be dropped, no command is sent at all.
            if (sql.Length > 0)
            {
                using (var reader = new DataReader(sql.ToString(), settings.ConnectionString))
                {
                    await reader.ExecuteAsync();
                }
            }
        }

        // the database's tables and their columns
        private async Task<Dictionary<string, List<SqlColumn>>> GetExistingTables()
        {
            // Table names are looked up ignoring case, so a class named Page finds a table stored
            // as PAGE.
            var tables = new Dictionary<string, List<SqlColumn>>(StringComparer.OrdinalIgnoreCase);
            using (var reader = new DataReader(@"
                SELECT c.[TABLE_NAME], c.[COLUMN_NAME], c.[DATA_TYPE], c.[CHARACTER_MAXIMUM_LENGTH], c.[NUMERIC_PRECISION], c.[NUMERIC_SCALE], c.[IS_NULLABLE], c.[COLUMN_DEFAULT],
                    (SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k ON tc.[CONSTRAINT_NAME] = k.[CONSTRAINT_NAME] WHERE tc.[CONSTRAINT_TYPE] = 'PRIMARY KEY' AND k.[TABLE_NAME] = c.[TABLE_NAME] AND k.[COLUMN_NAME] = c.[COLUMN_NAME]) [PrimaryKey]
                FROM INFORMATION_SCHEMA.TABLES t INNER JOIN INFORMATION_SCHEMA.COLUMNS c ON c.[TABLE_NAME] = t.[TABLE_NAME]
                WHERE t.[TABLE_TYPE] = 'BASE TABLE'
                ORDER BY c.[TABLE_NAME], c.[ORDINAL_POSITION]
                ", settings.ConnectionString))
            {
                await reader.ExecuteAsync();
                while (reader.Read())
                {
                    // Rows come ordered by table and column position, so each table's list keeps
                    // the columns' order in the table.
                    if (!tables.ContainsKey(reader["TABLE_NAME"]))
                    {
                        tables.Add(reader["TABLE_NAME"], new List<SqlColumn>());
                    }
                    // DataType is rebuilt in the same spelling GetSqlType uses. A max length of -1
                    // gives "nvarchar(max)", and decimal adds precision and scale, e.g.
                    // "decimal(28, 8)". Any other length is left off, so nvarchar(50) reads as
                    // "nvarchar". Default only records whether a default exists, not its value.
                    tables[reader["TABLE_NAME"]].Add(new SqlColumn
                    {
                        Name = reader["COLUMN_NAME"],
                        DataType = reader["DATA_TYPE"].ToLower() + (reader.GetValue<int>("CHARACTER_MAXIMUM_LENGTH") == -1 ? "(max)" : reader["DATA_TYPE"].ToLower() == "decimal" ? $"({reader["NUMERIC_PRECISION"]}, {reader["NUMERIC_SCALE"]})" : string.Empty),
                        Nullable = reader["IS_NULLABLE"] == "YES",
                        PrimaryKey = reader.GetValue<int>("PrimaryKey") > 0,
                        Default = !reader.IsNullOrEmpty("COLUMN_DEFAULT")
                    });
                }
            }
            return tables;
        }

        // pairs the type's properties with the existing table's columns (by name, or by a [Formerly] name); a changed table is built anew beside the old one
        private void SetExistingColumns(SqlType sqlType, Dictionary<string, List<SqlColumn>> tables)
        {
            // Keeps the database's own spelling of the name for the later DROP, ALTER and INSERT
            // statements.
            sqlType.ExistingTableName = tables.Keys.FirstOrDefault(t => string.Equals(t, sqlType.TableName, StringComparison.OrdinalIgnoreCase));
            if (!sqlType.TableExists)
            {
                return;
            }
            var columns = tables[sqlType.ExistingTableName];
            // Each property takes a column of its own name, or failing that a column named in
            // ValidPropertyNames. For example, property Heading with no Heading column pairs with
            // a Title column when Title is among its valid names. A property with no match gets a
            // null column and becomes a new column.
            var pairs = sqlType.SqlProperties.Select(p => new Tuple<SqlColumn, SqlProperty>(
                columns.FirstOrDefault(c => string.Equals(c.Name, p.Property.Name, StringComparison.OrdinalIgnoreCase)) ?? columns.FirstOrDefault(c => p.ValidPropertyNames.Contains(c.Name, StringComparer.OrdinalIgnoreCase)), p)).ToList();
            // Columns that no property claimed stay in the pairing with a null property. They are
            // carried into a rebuilt table, and DeleteRemovedObjects drops them.
            pairs.AddRange(columns.Where(c => !pairs.Any(p => p.Item1 == c)).Select(c => new Tuple<SqlColumn, SqlProperty>(c, null)));
            sqlType.Columns = pairs;
            // A changed table is built under the suffixed name. GetCreationScriptFromType then
            // sees that name differ from the existing one and copies the data over. A table that
            // did not exist returned early and keeps TableName as its creation name.
            if (!sqlType.NoChanges)
            {
                sqlType.CreateTableName = sqlType.TableName + settings.TempTableSuffix;
            }
        }

        // creates the table as CreateTableName; with migrate, an existing table's data moves into it and it takes the table's name
        private string GetCreationScriptFromType(SqlType sqlType, bool migrate = true)
        {
            var sql = new StringBuilder($"CREATE TABLE [dbo].[{sqlType.CreateTableName}] (");
            // A paired property's column uses its SqlType, is NOT NULL only when it is Required,
            // and has a DEFAULT only when DefaultValue is set. A leftover column keeps its old
            // data type and is always nullable, so old rows still fit.
            sql.Append(string.Join(", ", sqlType.Columns.Select(c => c.Item2 != null
                ? $"[{c.Item2.Property.Name}] {c.Item2.SqlType} {(c.Item2.Required ? "NOT NULL" : "NULL")}{(c.Item2.DefaultValue != null ? " DEFAULT " + c.Item2.DefaultValue : string.Empty)}"
                : $"[{c.Item1.Name}] {c.Item1.DataType} NULL")));
            // All [PrimaryKey] properties together form one composite key, in property order.
            var keys = sqlType.SqlProperties.Where(p => p.HasAttribute(typeof(PrimaryKey)));
            if (keys.Any())
            {
                sql.Append($", PRIMARY KEY ({string.Join(", ", keys.Select(k => $"[{k.Property.Name}]"))})");
            }
            sql.Append(");");
            // Migration happens only for an existing table being rebuilt under a different name. A
            // new table is created directly under its final name.
            if (migrate && sqlType.TableExists && sqlType.CreateTableName != sqlType.ExistingTableName)
            {
                var copied = sqlType.Columns.Where(c => c.Item1 != null);
                // Only columns that already exist are copied, each under its property's current
                // name. For example, old column Title fills property Heading, and a new property
                // with no old column is left to its default or null.
                sql.Append($"INSERT INTO [dbo].[{sqlType.CreateTableName}] ({string.Join(", ", copied.Select(c => $"[{c.Item2?.Property.Name ?? c.Item1.Name}]"))}) SELECT {string.Join(", ", copied.Select(c => $"[{c.Item1.Name}]"))} FROM [dbo].[{sqlType.ExistingTableName}];");
                // The old table is dropped and the new one renamed into its place inside the
                // caller's transaction, so an error restores the old table.
                sql.Append($"DROP TABLE [dbo].[{sqlType.ExistingTableName}];");
                sql.Append($"EXEC sp_rename '{sqlType.CreateTableName}', '{sqlType.TableName}';");
            }
            return sql.ToString();
        }

        // inserts one row of the item's columns into the type's table, with its parameters (named by index)
        private async Task<Tuple<string, Dictionary<string, object>>> GetInsertDataScript(SqlType sqlType, object item, IEnumerable<SqlProperty> properties, int index = 0)
        {
            var parameters = new Dictionary<string, object>();
            var columns = new List<string>();
            foreach (SqlProperty property in properties)
            {
                object value = property.Property.GetValue(item);
                // A null value is left out entirely, so the column's database default applies, or,
                // for a password, no hash is computed from a missing value.
                if (value == null && (property.DefaultValue != null || property.HasAttribute(typeof(Password))))
                {
                    continue;
                }
                // Index 2 and property Title give @i2_Title, so inserts built with different
                // indexes keep distinct parameter names.
                string name = $"@i{index}_{property.Property.Name}";
                columns.Add($"[{property.Property.Name}]");
                // A searchable property item or list is stored as its items' joined text, and a
                // password as its HMAC hash. Any other value goes through GetSqlValue, which turns
                // enums into numbers and joins arrays.
                parameters.Add(name, IsSearchableItems(property.Property) ? GetPropertyStringData(item, property.Property.Name)
                    : property.HasAttribute(typeof(Password)) ? Secrets.ToHash(value.ToString(), settings.HMAC128ByteKey)
                    : await GetSqlValue(value));
            }
            return new Tuple<string, Dictionary<string, object>>($"INSERT INTO [dbo].[{sqlType.TableName}] ({string.Join(", ", columns)}) VALUES ({string.Join(", ", parameters.Keys)});", parameters);
        }
    }
}
