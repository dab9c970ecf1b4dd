/*
 * Code in this part of SqlService walks parent-child links in the configured relationship table,
 * runs a weighted free-text search over one data type's table, changes a single column on an
 * entity's newest row, and reads or rebuilds report tables. Each method builds T-SQL text by
 * putting configured table names and values formatted by GetSqlStringValue into the string, then
 * runs it with a DataReader on settings.ConnectionString. GetLineage, GetContentLineage and
 * GetAncestors run one query per parent level and call themselves for the next level. GetData runs
 * caller SQL fragments through ReplaceTableNames. UpdateReport fills a temporary table and swaps
 * it for the live report table inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.IO.Compression;
using Halide;

using Microsoft.Extensions.Configuration;

using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using System.Collections.Concurrent;
using System.Dynamic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing.Processors.Drawing;

namespace Garmerio.Core.Services
{
    public partial class SqlService : ISqlService
    {
        #region Data methods

        /// <summary>
        /// Depth-first search upward from item until ancestor is reached. Returns the path ordered
        /// from ancestor down to item, or null if no path exists. Example: with links A→B→C,
        /// GetLineage(C, A) finds parent B, then GetLineage(B, A) finds A, and GetLineage(A, A)
        /// returns [A]. The calls then unwind, adding B and then C, to give [A, B, C]. The first
        /// parent whose branch reaches the ancestor wins, and the other parents are not tried.
        /// </summary>
        public async Task<EntityList<DataEntity>> GetLineage(DataEntity item, DataEntity ancestor)
        {
            string sql;

            #region Quick check for parent-child (during batch updates)
            // Both Id and Version must match. An entity with the same Id but a different Version
            // is treated as a separate node, and the search goes on upward from it.
            if (item.Id == ancestor.Id && item.Version == ancestor.Version)
            {
                return new EntityList<DataEntity>() { item };
            }
            #endregion

            string relationshipTable = settings.RelationshipTable,
                statusTable = settings.StatusTable,
                currentId = await GetSqlStringValue(item.Id, true),
                currentVersion = await GetSqlStringValue(item.Version, true),
                parentChildRelation = await GetSqlStringValue(RelationshipType.Entity, true);

            #region Find all possible parent-versions that have this entity as a child [only latest parent versions]
            // The COUNT subquery keeps a link row only when no later-created row links the same
            // parent to the same child version. Each parent therefore contributes only its most
            // recent link. The slug is the published slug when one exists, otherwise the latest
            // slug.
            sql =
                $@"
                SELECT r.[ParentId], r.[ParentVersion], 
                    (CASE WHEN s.[PublishedSlug] IS NULL THEN s.[LatestSlug] ELSE s.[PublishedSlug] END) [Slug]
                FROM [dbo].[{relationshipTable}] r
                INNER JOIN [dbo].[{statusTable}] s ON r.[ParentId] = s.[EntityId]
                WHERE r.[ChildId]={currentId} AND r.[ChildVersion]={currentVersion} AND r.[RelationshipType]={parentChildRelation}
                AND (
                    SELECT COUNT(*)
                    FROM [dbo].[{relationshipTable}] r2
                    WHERE 
                    r2.[ParentId]=r.[ParentId] AND r2.[DateCreated]>r.[DateCreated] AND
                    r2.[ChildId]=r.[ChildId] AND r2.[ChildVersion]=r.[ChildVersion]
                ) = 0;
                ";
            #endregion

            #region Loop through all parent-versions [in recursion] until the ancestor is found
            EntityList<DataEntity> potentialParents = new EntityList<DataEntity>();
            using (DataReader reader = new DataReader(sql, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
                while (reader.Read())
                {
                    // Parents with a slug are built as Content so that the slug survives into the
                    // returned lineage. Parents without one are built as plain DataEntity holding
                    // only Id and Version.
                    if (reader["Slug"].HasValue())
                    {
                        potentialParents.Add(new Content()
                        {
                            Id = Guid.Parse(reader["ParentId"]),
                            Version = Guid.Parse(reader["ParentVersion"]),
                            Slug = reader["Slug"]
                        });
                    }
                    else
                    {
                        potentialParents.Add(new DataEntity()
                        {
                            Id = Guid.Parse(reader["ParentId"]),
                            Version = Guid.Parse(reader["ParentVersion"])
                        });
                    }
                }
            }
            foreach (DataEntity potentialParent in potentialParents)
            {
                // A null result means this parent's branch never reaches the ancestor, so the loop
                // moves on to the next candidate.
                EntityList<DataEntity> lineage = await GetLineage(potentialParent, ancestor);
                if (lineage != null)
                {
                    // The item is appended after its ancestors, which keeps the list ordered
                    // root-first.
                    lineage.Add(item);
                    return lineage;
                }
            }
            #endregion

            return null;
        }
        /// <summary>
        /// Builds the chain of content parents above id, root first, without the item itself. It
        /// returns null when the item has no parent. Example: X has parent P and P has parent R.
        /// GetContentLineage(R) returns null, so the P level returns [R], and the X level appends P
        /// to give [R, P].
        /// </summary>
        public async Task<EntityList<Content>> GetContentLineage(Guid id)
        {
            string sql;

            string relationshipTable = settings.RelationshipTable,
                statusTable = settings.StatusTable,
                currentId = await GetSqlStringValue(id, true),
                parentChildRelation = await GetSqlStringValue(RelationshipType.Entity, true);

            #region Find all possible parent-versions that have this entity as a child [only latest parent versions]
            // Unlike GetLineage, this query skips deleted parents and children. It matches the
            // child's link only at the child's current LatestVersion, so no version is passed in.
            sql =
                $@"
                SELECT r.[ParentId], r.[ParentVersion], 
                    (CASE WHEN s.[PublishedSlug] IS NULL THEN s.[LatestSlug] ELSE s.[PublishedSlug] END) [Slug]
                FROM [dbo].[{relationshipTable}] r
                INNER JOIN [dbo].[{statusTable}] s ON r.[ParentId] = s.[EntityId]
                INNER JOIN [dbo].[{statusTable}] s2 ON r.[ChildId] = s2.[EntityId]
                WHERE s.[Deleted] = 0 AND s2.[Deleted] = 0 AND
                r.[ChildId]={currentId} AND r.[ChildVersion]=s2.[LatestVersion] AND r.[RelationshipType]={parentChildRelation}
                AND (
                    SELECT COUNT(*)
                    FROM [dbo].[{relationshipTable}] r2
                    WHERE 
                    r2.[ParentId]=r.[ParentId] AND r2.[DateCreated]>r.[DateCreated] AND
                    r2.[ChildId]=r.[ChildId] AND r2.[ChildVersion]=r.[ChildVersion]
                ) = 0;
                ";
            #endregion

            #region Loop through all possible parent-versions to find parent content-item
            Content parent = null;
            using (DataReader reader = new DataReader(sql, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
                // Only the first row returned is used, so each level follows a single parent.
                if (reader.Read())
                {
                    parent = new Content()
                    {
                        Id = Guid.Parse(reader["ParentId"]),
                        Version = Guid.Parse(reader["ParentVersion"]),
                        Slug = reader["Slug"]
                    };
                }
            }
            if (parent != null)
            {
                EntityList<Content> contentLineage = await GetContentLineage(parent.Id.Value);
                if (contentLineage != null)
                {
                    contentLineage.Add(parent);
                    return contentLineage;
                }
                else
                {
                    // The top of the chain: the parent has no parent of its own, so the list
                    // starts with it.
                    return new EntityList<Content> { parent };
                }
            }
            #endregion

            return null;
        }
        /// <summary>
        /// Returns the parents of entityId nearest first, ending at the root, which is the reverse
        /// of the lineage methods. It returns an empty list when there is no parent.
        /// </summary>
        public async Task<EntityList<DataEntity>> GetAncestors(Guid entityId, ICRUDService service)
        {
            string sql;
            EntityList<DataEntity> ancestors = new EntityList<DataEntity>();
            Guid? parentId = null;
            string relationshipTable = settings.RelationshipTable,
                statusTable = settings.StatusTable,
                entityTable = settings.EntityLookupTable,
                currentId = await GetSqlStringValue(entityId, true),
                parentChildRelation = await GetSqlStringValue(RelationshipType.Entity, true);
            // Published services match the parent's PublishedVersion and read PublishedName. Other
            // services use LatestVersion and LatestName. TOP 1 with ORDER BY DateCreated DESC
            // picks the newest link.
            sql =
                $@"
                SELECT TOP 1 r.[ParentId], r.[ParentVersion], et.[EntityTypeName], s.{((service is IPublishedService) ? "[PublishedName]" : "[LatestName]")} [Name]
                FROM [dbo].[{relationshipTable}] r
                INNER JOIN [dbo].[{statusTable}] s ON r.[ParentId] = s.[EntityId] AND r.[ParentVersion]=s.{((service is IPublishedService) ? "[PublishedVersion]" : "[LatestVersion]")}
                INNER JOIN [dbo].[{entityTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                WHERE r.[ChildId]={currentId} AND r.[RelationshipType]={parentChildRelation}
                ORDER BY r.[DateCreated] DESC
                ";
            using (DataReader reader = new DataReader(sql, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
                if (reader.Read())
                {
                    // The entity type is found by matching the stored EntityTypeName against each
                    // data SqlType's TableName. If no type matches, nothing is added and the
                    // recursion stops at this level.
                    SqlType sqlType = SqlTypes(SqlTypeMode.Data).FirstOrDefault(t => t.TableName == reader.GetValue<string>("EntityTypeName"));
                    if (sqlType != null)
                    {
                        // The instance is built by reflection, so the matched type needs a
                        // parameterless constructor and settable Id, Version and Name properties.
                        // The result is cast to DataEntity.
                        object entity = Activator.CreateInstance(sqlType.Type);
                        entity.GetType().GetProperty("Id").SetValue(entity, reader.GetValue<Guid>("ParentId"));
                        entity.GetType().GetProperty("Version").SetValue(entity, reader.GetValue<Guid>("ParentVersion"));
                        string name = reader.GetValue<string>("Name");
                        // A blank name is not written, so the property keeps the type's default
                        // value.
                        if (name.HasValue()) entity.GetType().GetProperty("Name").SetValue(entity, name);
                        ancestors.Add((DataEntity)entity);
                        parentId = reader.GetValue<Guid>("ParentId");
                    }
                }
            }
            if (parentId.HasValue)
            {
                // Recursion continues only after a parent was actually materialised. The rest of
                // the chain is appended behind the nearer ancestor.
                ancestors.AddRange(await GetAncestors(parentId.Value, service));
            }
            return ancestors;
        }

        /// <summary>
        /// Finds non-deleted entities of type T that match any search term in any eligible field,
        /// then scores each hit. Results come back unsorted, in reader order, each with its score.
        /// </summary>
        public async Task<EntityList<SearchResult>> Search<T>(List<SearchField> fields, string query, ICRUDService service, Guid? parentId = null, string parentProperty = null) where T : DataEntity, new()
        {
            EntityList<SearchResult> results = new EntityList<SearchResult>();

            // Splits the lowercased query into terms: quoted phrases are kept whole with the
            // quotes removed, and other text splits on whitespace. Example: `Red "big box" car`
            // gives red, big box and car.
            IEnumerable<string> terms = Regex.Matches(query.ToLower().Trim(), @"""[^""]*""|\S+").Select(m => m.Value.Replace("\"", ""));

            // T may be the table's own type or a subclass of it, so subclasses share the base
            // type's table.
            SqlType sqlType = SqlTypes(SqlTypeMode.Data).FirstOrDefault(t => (typeof(T) == t.Type || typeof(T).IsSubclassOf(t.Type)));
            if (sqlType != null)
            {
                StringBuilder fieldQuery = new StringBuilder();
                foreach (SearchField field in fields)
                {
                    // A field with a null Type applies to every T. Otherwise it applies only when
                    // T is that type or derives from it.
                    if (field.Type == null || typeof(T) == field.Type || typeof(T).IsSubclassOf(field.Type))
                    {
                        // field.Field is compared with the lowercased property name, so it has to
                        // be given in lowercase to match. The property qualifies if it carries
                        // Searchable or is a primitive, DateTime or string, or an array of those.
                        if (typeof(T).GetProperties().Where(p => p.Name.ToLower() == field.Field &&
                                (
                                    p.GetCustomAttribute<Searchable>() != null || // explicitly searchable field
                                    p.PropertyType.IsPrimitive || p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(string) || // primitive searchable fields
                                    (p.PropertyType.IsArray && (p.PropertyType.GetElementType().IsPrimitive || p.PropertyType.GetElementType() == typeof(DateTime) || p.PropertyType.GetElementType() == typeof(string))) // array of searchable primitives
                                )
                            ).FirstOrDefault() != null)
                        {
                            foreach (string term in terms)
                            {
                                // Each term adds one OR clause. In the term, % is wrapped in
                                // brackets so LIKE treats it as a literal character, and single
                                // quotes are doubled.
                                fieldQuery.Append($" OR c.[{field.Field}] LIKE '%{term.Replace("%", "[%]").Replace("'", "''")}%'");
                            }
                        }
                    }
                }
                string version = (service is IPublishedService) ? "s.[PublishedVersion]" : "s.[LatestVersion]";
                string sqlJoin;
                if (parentId != null)
                {
                    // The optional parentProperty filter is compared case-insensitively by
                    // lowercasing both sides.
                    string parentProp = parentProperty.HasValue() ? "AND LOWER(r.[ParentProperty]) = " + await GetSqlStringValue(parentProperty.ToLower(), true) : string.Empty;
                    // Restricts results to children of parentId. The child's link version must
                    // equal its published or latest version, and the parent's link version must
                    // equal the parent's published or latest version, chosen by the same service
                    // check.
                    sqlJoin =
                        $@"
                            INNER JOIN [dbo].[{settings.RelationshipTable}] r ON s.[EntityId] = r.[ChildId] AND r.[ChildVersion] = {version} AND r.[ParentId] = {await GetSqlStringValue(parentId, true)} {parentProp}
                            INNER JOIN [dbo].[{settings.StatusTable}] s2 ON s2.[EntityId] = r.[ParentId] AND r.[ParentVersion] = {(service is IPublishedService ? "s2.[PublishedVersion]" : "s2.[LatestVersion]")}
                            ";
                }
                else
                {
                    sqlJoin = string.Empty;
                }
                // VersionEverPublished is a bit that is 1 when the activity log holds a Published
                // entry for this exact id and version. The WHERE clause starts from 0=1, so when
                // no field qualified the condition is false and the result is empty. For a
                // subclass T, rows are also filtered by EntityClass equal to T's class name.
                string sql =
                    $@"
                    SELECT c.*, s.*, et.[EntityClass],
                    (
                        SELECT 
                        (
                            CASE
                                WHEN COUNT(*) > 0
                                THEN CAST(1 as bit)
                                ELSE CAST(0 as bit)
                            END
                        )
                        FROM [dbo].[{settings.ActivityLogTable}] a
                        WHERE a.[EntityId]=c.[Id] AND a.[EntityVersion]=c.[Version] AND a.[ActivityType]={await GetSqlStringValue(ActivityType.Published, true)}
                    ) [VersionEverPublished]
                    FROM [dbo].[{sqlType.TableName}] c 
                    INNER JOIN [dbo].[{settings.StatusTable}] s ON c.Id = s.EntityId AND c.[Version]={version} 
                    INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                    {sqlJoin}
                    WHERE s.[Deleted] = 0 {(typeof(T) == sqlType.Type ? string.Empty : $"AND et.[EntityClass]='{typeof(T).Name}'")} AND (0=1{fieldQuery});
                    ";
                using (DataReader reader = new DataReader(sql, settings.ConnectionString))
                {
                    await reader.ExecuteAsync();
                    while (reader.Read())
                    {
                        // The concrete class is chosen by matching the row's EntityClass to a
                        // registered type name. Children are loaded before scoring.
                        T entity = await PopulateEntityFromReader<T>(Types.Select(t => t.Type).FirstOrDefault(t => t.Name == reader.GetString("EntityClass")), reader, service);
                        await PopulateChildren(entity, 0, 0, service, RelationshipType.Entity);
                        int score = 0;
                        foreach (SearchField field in fields)
                        {
                            if (field.Type == null || typeof(T) == field.Type || typeof(T).IsSubclassOf(field.Type))
                            {
                                // Only string properties count toward the score, even though the
                                // SQL match also uses other primitive and Searchable fields. A row
                                // found through a non-string field can therefore score 0.
                                PropertyInfo fieldProperty = typeof(T).GetProperties().Where(p => p.Name.ToLower() == field.Field && p.PropertyType == typeof(string)).FirstOrDefault();
                                if (fieldProperty != null)
                                {
                                    string fieldValue = fieldProperty.GetValue(entity)?.ToString();
                                    if (!string.IsNullOrEmpty(fieldValue))
                                    {
                                        // Adds the weight once for each term found anywhere in the
                                        // value, ignoring case. Example: weight 3, value "Red Car"
                                        // and terms red, car, blue give 3 × 2 = 6.
                                        score += field.Weight * terms.Count(t => fieldValue.ToLower().IndexOf(t) > -1);
                                    }
                                }
                            }
                        }
                        SearchResult result = new SearchResult()
                        {
                            Entity = entity,
                            Score = score
                        };
                        results.Add(result);
                    }
                }
            }

            return results;
        }
        /// <summary>
        /// Sets one column on the entity's newest row. The table comes from the entity's
        /// EntityTypeName in the status table, and if the entity has no status row nothing is run.
        /// </summary>
        public async Task UpdateField(Guid id, string field, object value)
        {
            string table = null;

            string currentId = await GetSqlStringValue(id, true);
            string sql =
                $@"
                SELECT et.[EntityTypeName]
                FROM [dbo].[{settings.StatusTable}] s 
                INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                WHERE s.[EntityId]={currentId}
                ";
            using (DataReader reader = new DataReader(sql, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
                if (reader.Read())
                {
                    table = reader.GetValue<string>("EntityTypeName");
                }
            }
            if (!string.IsNullOrEmpty(table))
            {
                string currentField = EscapeIdentifier(field);
                string currentValue = await GetSqlStringValue(value, true);
                // Only rows with no later LastUpdated for the same Id are changed. Normally that
                // is the newest version, but every row that shares the maximum LastUpdated is
                // updated.
                sql =
                    $@"
                    UPDATE c
                    SET c.[{currentField}] = {currentValue}
                    FROM [dbo].[{table}] c
                    WHERE
                        [Id] = {currentId} AND
                        (
                            SELECT COUNT(*)
                            FROM [dbo].[{table}] c2
                            WHERE c2.[Id] = c.[Id] AND c2.[LastUpdated] > c.[LastUpdated]
                        ) = 0;
                    ";
                using (DataReader reader = new DataReader(sql, settings.ConnectionString))
                {
                    await reader.ExecuteAsync();
                }
            }
        }
        /// <summary>
        /// Adds amount to a numeric column on the entity's newest row, found the same way as in
        /// UpdateField.
        /// </summary>
        public async Task AddToField(Guid id, string field, int amount)
        {
            string table = null;

            string currentId = await GetSqlStringValue(id, true);
            string sql =
                $@"
                SELECT et.[EntityTypeName]
                FROM [dbo].[{settings.StatusTable}] s 
                INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                WHERE s.[EntityId]={currentId}
                ";
            using (DataReader reader = new DataReader(sql, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
                if (reader.Read())
                {
                    table = reader.GetValue<string>("EntityTypeName");
                }
            }
            if (!string.IsNullOrEmpty(table))
            {
                string currentField = EscapeIdentifier(field);
                // COALESCE treats a NULL column as 0. For example, NULL plus 5 stores 5, and 7
                // plus -2 stores 5.
                sql =
                    $@"
                    UPDATE c
                    SET c.[{currentField}] = COALESCE(c.[{currentField}], 0) + {amount}
                    FROM [dbo].[{table}] c
                    WHERE
                        [Id] = {currentId} AND
                        (
                            SELECT COUNT(*)
                            FROM [dbo].[{table}] c2
                            WHERE c2.[Id] = c.[Id] AND c2.[LastUpdated] > c.[LastUpdated]
                        ) = 0;
                    ";
                using (DataReader reader = new DataReader(sql, settings.ConnectionString))
                {
                    await reader.ExecuteAsync();
                }
            }
        }

        /// <summary>
        /// Replaces {ClassName} placeholders in caller SQL with real table names, looking up each
        /// class by its RootType so that subclasses map to the root table. For example, a type
        /// named Order becomes whatever table its root type is stored in.
        /// </summary>
        private string ReplaceTableNames(string sql)
        {
            List<IEnumerable<DataType>> typeSets = new List<IEnumerable<DataType>>
            {
                Types,
                SystemTypes,
                ReportTypes
            };
            // The sets are searched in order: data, then system, then report. A placeholder
            // already replaced by an earlier set is gone, so if a class name appears in more than
            // one set, the earliest set decides its table.
            for (int i = 0; i < typeSets.Count; i++)
            {
                foreach (DataType type in typeSets[i])
                {
                    SqlType sqlType = SqlTypes((i == 0) ? SqlTypeMode.Data : (i == 1) ? SqlTypeMode.System : SqlTypeMode.Report).FirstOrDefault(t => t.Type == type.RootType);
                    if (sqlType != null)
                    {
                        sql = sql.Replace($"{{{type.Type.Name}}}", sqlType.TableName);
                    }
                }
            }
            return sql;
        }
        /// <summary>
        /// Runs two queries built from the same fragments: a count first, then the page of rows.
        /// The count fills TotalResults and the rows fill Content.
        /// </summary>
        public async Task<ListResult<T>> GetData<T>(ICRUDService service, bool includeDefaultType = true, string selectSql = null, string fromSql = null, string whereSql = null, string groupSql = null, string groupId = null, string orderSql = null, int start = 0, int? total = null)
        {
            ListResult<T> result = new ListResult<T>()
            {
                Content = new List<T>()
            };

            // With no default table and no select list there is nothing to query, so an empty
            // result is returned and TotalResults is left unset.
            if (!includeDefaultType && !selectSql.HasValue()) return result;

            selectSql = selectSql.HasValue() ? ReplaceTableNames(selectSql) : string.Empty;
            // When includeDefaultType is set, T's report table comes first under the alias main,
            // and any extra fromSql, such as joins, is appended after it.
            fromSql = (includeDefaultType ? await GetSqlTableFromType(typeof(T), SqlTypeMode.Report) + " main " : string.Empty) + (fromSql.HasValue() ? ReplaceTableNames(fromSql) : string.Empty);
            if (whereSql.HasValue()) whereSql = ReplaceTableNames(whereSql);
            if (groupSql.HasValue()) groupSql = ReplaceTableNames(groupSql);
            if (orderSql.HasValue()) orderSql = ReplaceTableNames(orderSql);
            for (short i = 0; i < 2; i++)
            {
                // The count pass uses COUNT(DISTINCT groupId) when a groupId is given, so the
                // total counts groups rather than joined rows. GROUP BY, ORDER BY and paging are
                // added only on the second pass. OFFSET and FETCH are emitted only with an ORDER
                // BY, which T-SQL requires; start defaults to 0 and a null total fetches all
                // remaining rows.
                string sql =
                    $@"
                    SELECT {((i==1) ? selectSql : "COUNT(" + ((groupId.HasValue()) ? "DISTINCT " + groupId : "*") + ") [Count]")}
                    {((fromSql.HasValue()) ? ("FROM " + fromSql) : string.Empty)}
                    {((whereSql.HasValue()) ? ("WHERE " + whereSql) : string.Empty)}
                    {((groupSql.HasValue() && i == 1) ? ("GROUP BY " + ((i == 0) ? groupId : groupSql)) : string.Empty)}
                    {((i == 1 && orderSql.HasValue()) ? "ORDER BY " + orderSql : string.Empty)}
                    {((i == 1 && orderSql.HasValue()) ? "OFFSET " + start + " ROWS" : string.Empty)}
                    {((i == 1 && orderSql.HasValue() && total != null) ? "FETCH NEXT " + total + " ROWS ONLY" : string.Empty)}
                    ";
                using (DataReader reader = new DataReader(sql, settings.ConnectionString))
                {
                    try
                    {
                        await reader.ExecuteAsync();
                        if (i == 0)
                        {
                            // Count
                            if (reader.Read())
                            {
                                result.TotalResults = reader.GetValue<int>("Count");
                            }
                        }
                        else
                        {
                            // Paginated results
                            while (reader.Read())
                            {
                                T entity = await PopulateEntityFromReader<T>(typeof(T), reader, service, false);
                                ((List<T>)result.Content).Add(entity);
                            }
                        }
                    }
                    catch { }
                }
            }

            return result;
        }
        /// <summary>
        /// Replaces the whole report table for T with the given lines. Everything is sent as one
        /// batch in a single transaction.
        /// </summary>
        public async Task UpdateReport<T>(List<T> report)
        {
            SqlType sqlType = SqlTypes(SqlTypeMode.Report).FirstOrDefault(t => (typeof(T) == t.Type || typeof(T).IsSubclassOf(t.Type)));
            if (sqlType != null)
            {
                StringBuilder sql = new StringBuilder();
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                IEnumerable<SqlProperty> properties = await GetSqlProperties(typeof(T));
                // The temporary table copies the live table's columns and naming, with
                // TempTableSuffix added to the report table name. It is the table that the inserts
                // write to.
                SqlType tempSqlType = new SqlType()
                {
                    Type = sqlType.Type,
                    ExistingTableName = settings.ReportTablePrefix + sqlType.RootTableName,
                    CreateTableName = settings.ReportTablePrefix + sqlType.RootTableName + settings.TempTableSuffix,
                    TableName = settings.ReportTablePrefix + sqlType.RootTableName + settings.TempTableSuffix,
                    RootTableName = sqlType.RootTableName,
                    Columns = sqlType.Columns,
                    ExistingLookupValueId = sqlType.ExistingLookupValueId
                };
                sql.Append("BEGIN TRANSACTION;");
                sql.Append(GetCreationScriptFromType(tempSqlType, false));
                // The line index is passed to GetInsertDataScript for each line. Parameters from
                // every line go into one dictionary, and Add throws if two lines return the same
                // parameter name.
                for (int i = 0; i < report.Count; i++)
                {
                    T line = report.ElementAt(i);
                    Tuple<string, Dictionary<string, object>> lineInsert = await GetInsertDataScript(tempSqlType, line, properties, i);
                    sql.Append(lineInsert.Item1);
                    foreach (KeyValuePair<string, object> param in lineInsert.Item2)
                    {
                        parameters.Add(param.Key, param.Value);
                    }
                }
                // After all inserts, the live table is dropped and the temporary table renamed to
                // its name before the commit, so the swap is in the same transaction as the
                // inserts. An empty list still swaps in an empty table.
                sql.Append($"DROP TABLE [dbo].[{tempSqlType.ExistingTableName}];");
                sql.Append($"EXEC sp_rename '{tempSqlType.CreateTableName}', '{tempSqlType.ExistingTableName}';");
                sql.Append("COMMIT TRANSACTION;");
                using (DataReader reader = new DataReader(sql.ToString(), settings.ConnectionString, parameters))
                {
                    try
                    {
                        await reader.ExecuteAsync();
                    }
                    catch { }
                }
            }
        }

        #endregion
    }
}
