/*
 * Saves one data entity and its relationship rows to SQL Server. It first reads the stored version
 * from the status table, then runs an optional check that rejects values already taken in unique
 * columns. One transaction then upserts the entity row, updates its status, optionally logs the
 * activity, and rewrites the relationship table for the entity's parent links and content
 * properties. The batch executes under the shared saving lock, which is held only while it runs.
 * After commit, the entity objects are initialised and each queued child is saved through the
 * service that GetServiceFromEntityType picks for its type, with one level less.
 */
using Halide;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Garmerio.Core.Models.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garmerio.Core.Services {

    public partial class SqlService : ISqlService {

        /// <summary>
        /// Returns without writing anything when no data SqlType matches the entity's type or a
        /// base of it, or when the entity has no Id. At levels 0, EntityList and EntityItem
        /// properties are left alone and the entity's existing Entity relationship rows are kept.
        /// Above 0 those properties are rewritten and their children are saved with levels - 1.
        /// When parentId and parentProperty are both given, they link the entity to the parent's
        /// latest version; otherwise the entity's own ParentId and ParentVersion are used. A
        /// non-null userId adds an activity log row.
        /// </summary>
        public async Task SaveEntity(
            DataEntity entity,
            ICRUDService service,
            int levels = 0,
            Guid? userId = null,
            Guid? parentId = null,
            string parentProperty = null,
            RelationshipType parentRelationship = RelationshipType.Entity
        ) {

            // The first matching type wins, so when both a registered base type and a subclass
            // match, the order in which SqlTypes returns them decides which table is written.
            SqlType sqlType = SqlTypes(SqlTypeMode.Data).Where(t => entity.GetType() == t.Type || entity.GetType().IsSubclassOf(t.Type)).FirstOrDefault();
            if (sqlType == null || entity.Id == null)
                return;
            StringBuilder sql = new StringBuilder();
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            // PrimaryKey properties build the match and WHERE clauses. Unique and GloballyUnique
            // properties feed the conflict check. Every non-key property is a candidate for the
            // UPDATE branch.
            IEnumerable<SqlProperty> properties = await GetSqlProperties(entity.GetType());
            IEnumerable<SqlProperty> primaryKeys = properties.Where(p => p.HasAttribute(typeof(PrimaryKey)));
            IEnumerable<SqlProperty> uniqueFields = properties.Where(p => p.HasAttribute(typeof(Unique)) || p.HasAttribute(typeof(GloballyUnique)));
            IEnumerable<SqlProperty> fields = properties.Where(p => !p.HasAttribute(typeof(PrimaryKey)));
            // Stays null when the status table has no row for this Id. That marks the save as a
            // create for the activity log and skips the final copy of Entity relationships to a
            // new parent version.
            Guid? existingVersion = null;

            // This read runs before the transaction below is opened, so existingVersion holds the
            // version as it stood before the batch is sent.
            using (DataReader reader = new DataReader($"SELECT [LatestVersion] FROM [dbo].[{settings.StatusTable}] WHERE EntityId={await GetSqlStringValue(entity.Id)}", settings.ConnectionString)) {
                await reader.ExecuteAsync();
                if (reader.Read())
                    existingVersion = Guid.Parse(reader["LatestVersion"]);
            }

            if (uniqueFields.Any()) {
                // The WHERE excludes rows with this entity's own Id, so an entity never conflicts
                // with its own stored row. The trailing "AND (1=0" seeds an OR chain: when no
                // unique value is set, the test stays (1=0) and the count is zero.
                sql.Append($@"
                    SELECT COUNT(*) [Count]
                    FROM [dbo].[{sqlType.TableName}] c
                    INNER JOIN [dbo].[{settings.StatusTable}] s ON c.[Id] = s.[EntityId]
                    INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                    WHERE {(
                        entity.Id==null ? "1=1" : "c.[Id] != "+await GetSqlStringValue(entity.Id)
                    )} AND (1=0
                    ");
                // Null unique values add no clause, so an empty unique field never conflicts.
                for (int i = 0; i < uniqueFields.Count(); i++) {
                    SqlProperty property = uniqueFields.ElementAt(i);
                    if (property.Property.GetValue(entity) != null) {
                        // A Unique field only clashes with rows whose EntityClass equals the
                        // entity's runtime type name. A GloballyUnique field clashes with any row
                        // in the table. Example: an Email property marked Unique and set to a
                        // value adds OR (c.[Email]=@ufEmail AND et.[EntityClass]=<type name
                        // literal>), with @ufEmail bound to that value.
                        sql.Append($" OR (c.[{property.Property.Name}]=@uf{property.Property.Name}{(!property.HasAttribute(typeof(GloballyUnique)) ? " AND et.[EntityClass]="+await GetSqlStringValue(entity.GetType().Name) : "")})");
                        parameters.Add("@uf" + property.Property.Name, await GetSqlValue(property.Property.GetValue(entity)));
                    }
                }
                sql.Append(')');
                bool conflict = false;
                using (DataReader reader = new DataReader(sql.ToString(), settings.ConnectionString, parameters))
                {
                    await reader.ExecuteAsync();
                    if (reader.Read())
                        conflict = reader.Value<int>("Count") > 0;
                }
                // A conflict throws before any transaction is opened, so nothing has been written
                // at that point.
                if (conflict)
                    throw new UniqueFieldConflictException();
                // The builder and parameter map are reused for the main batch. Clearing them keeps
                // the check's text and its @uf parameters out of it.
                sql.Clear();
                parameters.Clear();
            }

            // With xact_abort on, a runtime error rolls back the whole transaction, so the row,
            // status, log and relationship changes land together or not at all. Snapshot isolation
            // gives the batch a consistent view of the tables it reads.
            sql.Append("SET xact_abort ON; SET TRANSACTION ISOLATION LEVEL SNAPSHOT; BEGIN TRANSACTION;");
            // @count is declared once here and reused by every later relationship existence check
            // in the same batch.
            sql.Append($"DECLARE @count int = (SELECT COUNT(*) FROM [dbo].[{sqlType.TableName}] WHERE ");
            // Only key properties that have a value join the match; each is bound as an @pk
            // parameter.
            for (int i = 0; i < primaryKeys.Count(); i++) {
                SqlProperty property = primaryKeys.ElementAt(i);
                if (property.Property.GetValue(entity) != null) {
                    sql.Append($"{(i > 0 ? " AND " : string.Empty)}[{property.Property.Name}]=@pk{property.Property.Name}");
                    parameters.Add("@pk" + property.Property.Name, await GetSqlValue(property.Property.GetValue(entity)));
                }
            }
            sql.Append(");");
            // When a row with the same key exists, it is updated in place; otherwise the script
            // from GetInsertDataScript runs in the ELSE branch.
            sql.Append("IF (@count > 0) BEGIN ");
            sql.Append($"UPDATE {sqlType.TableName} SET ");
            bool first = true;
            foreach (SqlProperty field in fields) {
                // Searchable PropertyItem and PropertyList fields are written as the string from
                // GetPropertyStringData rather than as the value itself.
                if (
                    field.Property.PropertyType.IsGenericType &&
                    field.Property.GetCustomAttribute<Searchable>() != null &&
                    (field.Property.PropertyType.GetGenericTypeDefinition() == typeof(PropertyItem<>) ||
                    field.Property.PropertyType.GetGenericTypeDefinition() == typeof(PropertyList<>))
                ) {
                    string searchableData = GetPropertyStringData(entity, field.Property.Name);
                    sql.Append($"{(first ? string.Empty : ",")}[{field.Property.Name}]=@u{field.Property.Name}");
                    parameters.Add("@u" + field.Property.Name, searchableData);
                } else if (!field.HasAttribute(typeof(Password)) || field.Property.GetValue(entity) != null) {
                    sql.Append($"{(first ? string.Empty : ",")}[{field.Property.Name}]=@u{field.Property.Name}");
                    parameters.Add("@u" + field.Property.Name, field.HasAttribute(typeof(Password)) ? Secrets.ToHash(field.Property.GetValue(entity).ToString(), settings.HMAC128ByteKey) : await GetSqlValue(field.Property.GetValue(entity)));
                } else
                    continue;
                // first stays true until a column is actually written, so skipped password fields
                // never leave a stray comma at the start of the list.
                first = false;
            }
            sql.Append(" WHERE ");
            first = true;
            // The WHERE binds the key values again under @u names. They cannot clash with the SET
            // parameters, because fields excludes primary keys.
            foreach (SqlProperty property in primaryKeys) {
                if (property.Property.GetValue(entity) != null) {
                    sql.Append($"{(first ? string.Empty : " AND ")}[{property.Property.Name}]=@u{property.Property.Name}");
                    parameters.Add("@u" + property.Property.Name, await GetSqlValue(property.Property.GetValue(entity)));
                    first = false;
                }
            }
            sql.Append("; END ELSE BEGIN ");
            // The insert parameters are merged into the same map. Dictionary.Add throws if a name
            // repeats one already added.
            Tuple<string, Dictionary<string, object>> insert = await GetInsertDataScript(sqlType, entity, properties);
            sql.Append(insert.Item1);
            foreach (KeyValuePair<string, object> param in insert.Item2)
                parameters.Add(param.Key, param.Value);
            sql.Append("END;");

            // The activity log below reads EntityTypeId and LatestVersion from the status table.
            // It follows the status update script so that it sees whatever that script wrote
            // within the same transaction.
            sql.Append(await GetStatusUpdateScript(entity));

            // Created versus Updated depends only on whether a status row existed before the save
            // began.
            if (userId != null)
            {
                sql.Append($@"
                    INSERT INTO [dbo].[{settings.ActivityLogTable}] ([ActivityId], [ActivityType], [ActivityDate], [UserId], [EntityId], [EntityTypeId], [EntityVersion])
                    SELECT
                        newid(), {await GetSqlStringValue(existingVersion.HasValue ? ActivityType.Updated : ActivityType.Created)}, getutcdate(), {await GetSqlStringValue(userId)}, [EntityId], [EntityTypeId], [LatestVersion]
                    FROM
                        [dbo].[{settings.StatusTable}]
                    WHERE
                        [EntityId]={await GetSqlStringValue(entity.Id)};
                    ");
            }

            // Explicit parent arguments take precedence over the entity's own ParentId. The link
            // points at whatever version the parent's status row lists as latest. The row is
            // inserted if absent; otherwise only its SortOrder is refreshed. If the parent has no
            // status row, the INSERT ... SELECT adds nothing.
            if (parentId != null && !string.IsNullOrEmpty(parentProperty)) {
                sql.Append($@"
                    SELECT @count = COUNT(*) FROM [dbo].[{settings.RelationshipTable}] r INNER JOIN [dbo].[{settings.StatusTable}] s ON r.[ParentId]=s.[EntityId]
                    WHERE r.[ChildId]={await GetSqlStringValue(entity.Id)} AND r.[ChildVersion]={await GetSqlStringValue(entity.Version)} AND r.[ParentId]={await GetSqlStringValue(parentId)} AND r.[ParentVersion]=s.[LatestVersion] AND r.[ParentProperty]={await GetSqlStringValue(parentProperty)} AND r.[RelationshipType]={await GetSqlStringValue(parentRelationship)};
                    IF (@count = 0)
                        INSERT INTO [dbo].[{settings.RelationshipTable}] ([ChildId], [ChildVersion], [ParentId], [ParentVersion], [ParentProperty], [RelationshipType], [SortOrder])
                        SELECT {await GetSqlStringValue(entity.Id)}, {await GetSqlStringValue(entity.Version)}, {await GetSqlStringValue(parentId)}, [LatestVersion], {await GetSqlStringValue(parentProperty)}, {await GetSqlStringValue(parentRelationship)}, {await GetSqlStringValue(entity.SortOrder)}
                        FROM [dbo].[{settings.StatusTable}]
                        WHERE [EntityId]={await GetSqlStringValue(parentId)}
                    ELSE
                        UPDATE r
                        SET r.[SortOrder]={await GetSqlStringValue(entity.SortOrder)}
                        FROM [dbo].[{settings.RelationshipTable}] r INNER JOIN [dbo].[{settings.StatusTable}] s ON r.[ParentId]=s.[EntityId]
                        WHERE r.[ChildId]={await GetSqlStringValue(entity.Id)} AND r.[ChildVersion]={await GetSqlStringValue(entity.Version)} AND r.[ParentId]={await GetSqlStringValue(parentId)} AND r.[ParentVersion]=s.[LatestVersion] AND r.[ParentProperty]={await GetSqlStringValue(parentProperty)} AND r.[RelationshipType]={await GetSqlStringValue(parentRelationship)};
                    ");
            }
            else if (entity.ParentId != null && entity.ParentVersion != null) {
                // Used when no parent arguments are passed but the entity carries ParentId and
                // ParentVersion, such as the values set on children in the loops below. Here the
                // exact stored parent version is linked, not the parent's latest.
                sql.Append($@"
                    SELECT @count = COUNT(*) FROM [dbo].[{settings.RelationshipTable}] 
                    WHERE [ChildId]={await GetSqlStringValue(entity.Id)} AND [ChildVersion]={await GetSqlStringValue(entity.Version)} AND [ParentId]={await GetSqlStringValue(entity.ParentId)} AND [ParentVersion]={await GetSqlStringValue(entity.ParentVersion)} AND [ParentProperty]={await GetSqlStringValue(entity.ParentProperty)} AND [RelationshipType]={await GetSqlStringValue(entity.RelationshipType)};
                    IF (@count = 0)
                        INSERT INTO [dbo].[{settings.RelationshipTable}]
                        ([ChildId], [ChildVersion], [ParentId], [ParentVersion], [ParentProperty], [RelationshipType], [SortOrder])
                        VALUES
                        ({await GetSqlStringValue(entity.Id)}, {await GetSqlStringValue(entity.Version)}, {await GetSqlStringValue(entity.ParentId)}, {await GetSqlStringValue(entity.ParentVersion)}, {await GetSqlStringValue(entity.ParentProperty)}, {await GetSqlStringValue(entity.RelationshipType)}, {await GetSqlStringValue(entity.SortOrder)});
                    ELSE
                        UPDATE [dbo].[{settings.RelationshipTable}]
                        SET [SortOrder]={await GetSqlStringValue(entity.SortOrder)}
                        WHERE [ChildId]={await GetSqlStringValue(entity.Id)} AND [ChildVersion]={await GetSqlStringValue(entity.Version)} AND [ParentId]={await GetSqlStringValue(entity.ParentId)} AND [ParentVersion]={await GetSqlStringValue(entity.ParentVersion)} AND [ParentProperty]={await GetSqlStringValue(entity.ParentProperty)} AND [RelationshipType]={await GetSqlStringValue(entity.RelationshipType)};
                    ");
            }
            
            // Carries the entity's existing parent links forward to its new version. Each row
            // where it was the child at existingVersion is copied with ChildVersion set to
            // entity.Version. This happens only when the parent side is at the parent's latest
            // version, the link is not a Pointer, and the new-version row does not already exist.
            // When the version has not changed, the subquery finds the source row itself, so
            // nothing is copied.
            sql.Append($@"
                INSERT INTO [dbo].[{settings.RelationshipTable}] ([ChildId], [ChildVersion], [ParentId], [ParentVersion], [ParentProperty], [RelationshipType], [SortOrder])
                SELECT r1.[ChildId], {await GetSqlStringValue(entity.Version)}, r1.[ParentId], r1.[ParentVersion], r1.[ParentProperty], r1.[RelationshipType], r1.[SortOrder]
                FROM [dbo].[{settings.RelationshipTable}] r1
                INNER JOIN [dbo].[{settings.StatusTable}] s ON r1.[ParentId] = s.[EntityId] AND r1.[ParentVersion] = s.[LatestVersion]
                WHERE r1.[ChildId]={await GetSqlStringValue(entity.Id)} AND r1.[ChildVersion]={await GetSqlStringValue(existingVersion)} AND r1.[RelationshipType] != {await GetSqlStringValue(RelationshipType.Pointer)}
                AND (
                    SELECT COUNT(*)
                    FROM [dbo].[{settings.RelationshipTable}] r2
                    WHERE 
                        r2.[ParentId]=r1.[ParentId] AND 
                        r2.[ParentVersion]=r1.[ParentVersion] AND
                        r2.[ParentProperty]=r1.[ParentProperty] AND
                        r2.[RelationshipType]=r1.[RelationshipType] AND
                        r2.[ChildId]=r1.[ChildId] AND 
                        r2.[ChildVersion]={await GetSqlStringValue(entity.Version)}
                ) = 0;
                ");

            // Entity and Property children gathered below are saved one by one only after the
            // batch has committed and the lock has been released.
            List<DataEntity> childrenToSave = new List<DataEntity>();

            // Clears this version's outgoing links so the loops below can rebuild them. At levels
            // 0 Entity links are kept, because EntityList and EntityItem properties are skipped
            // and would not be rewritten. At any other level, negative included, every link for
            // this version is removed.
            sql.Append($@"
                DELETE FROM [dbo].[{settings.RelationshipTable}]
                WHERE [ParentId]={await GetSqlStringValue(entity.Id)} AND [ParentVersion]={await GetSqlStringValue(entity.Version)} {(levels == 0 ? $"AND [RelationshipType]!={await GetSqlStringValue(RelationshipType.Entity)}" : string.Empty)};
                ");

            List<PropertyInfo> listContentProperties = await GetListContentProperties(entity.GetType());
            List<PropertyInfo> singleContentProperties = await GetSingleContentProperties(entity.GetType());

            foreach (PropertyInfo property in listContentProperties) {
                // When levels is 0 or below, EntityList properties are skipped; PropertyList and
                // other list types are always processed.
                if (levels > 0 || property.PropertyType.GetGenericTypeDefinition() != typeof(EntityList<>)) {
                    object value = property.GetValue(entity);
                    if (value != null) {
                        // The list wrapper is stamped with this entity's Id and Version through
                        // reflection. Non-public setters are included.
                        property.PropertyType.GetProperty("ParentId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(value, entity.Id);
                        property.PropertyType.GetProperty("ParentVersion", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(value, entity.Version);
                        // Each item in DataItems gets its parent fields set. Its relationship type
                        // follows the property's generic type: EntityList gives Entity,
                        // PropertyList gives Property, and anything else gives Pointer.
                        foreach (DataEntity child in (IEnumerable<DataEntity>)value.GetType().GetProperty("DataItems", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(value)) {
                            child.ParentId = entity.Id;
                            child.ParentVersion = entity.Version;
                            child.ParentProperty = property.Name;
                            child.RelationshipType = property.PropertyType.GetGenericTypeDefinition() == typeof(EntityList<>) ? RelationshipType.Entity : (property.PropertyType.GetGenericTypeDefinition() == typeof(PropertyList<>) ? RelationshipType.Property : RelationshipType.Pointer);
                            // Entity and Property children are queued for their own save. A
                            // Pointer child is only linked, by an upsert in this batch that leaves
                            // the child's own row untouched. It is linked only when it already has
                            // an Id and a Version; otherwise it gets no link.
                            if (child.RelationshipType != RelationshipType.Pointer)
                                childrenToSave.Add(child);
                            else if (child.Id != null && child.Version != null) {
                                sql.Append($@"
                                    SELECT @count = COUNT(*) FROM [dbo].[{settings.RelationshipTable}] 
                                    WHERE [ChildId]={await GetSqlStringValue(child.Id)} AND [ChildVersion]={await GetSqlStringValue(child.Version)} AND [ParentId]={await GetSqlStringValue(entity.Id)} AND [ParentVersion]={await GetSqlStringValue(entity.Version)} AND [ParentProperty]={await GetSqlStringValue(property.Name)} AND [RelationshipType]={await GetSqlStringValue(child.RelationshipType)};
                                    IF (@count = 0)
                                        INSERT INTO [dbo].[{settings.RelationshipTable}]
                                        ([ChildId], [ChildVersion], [ParentId], [ParentVersion], [ParentProperty], [RelationshipType], [SortOrder])
                                        VALUES
                                        ({await GetSqlStringValue(child.Id)}, {await GetSqlStringValue(child.Version)}, {await GetSqlStringValue(entity.Id)}, {await GetSqlStringValue(entity.Version)}, {await GetSqlStringValue(property.Name)}, {await GetSqlStringValue(child.RelationshipType)}, {await GetSqlStringValue(child.SortOrder)});
                                    ELSE
                                        UPDATE [dbo].[{settings.RelationshipTable}]
                                        SET [SortOrder]={await GetSqlStringValue(child.SortOrder)}
                                        WHERE [ChildId]={await GetSqlStringValue(child.Id)} AND [ChildVersion]={await GetSqlStringValue(child.Version)} AND [ParentId]={await GetSqlStringValue(entity.Id)} AND [ParentVersion]={await GetSqlStringValue(entity.Version)} AND [ParentProperty]={await GetSqlStringValue(property.Name)} AND [RelationshipType]={await GetSqlStringValue(child.RelationshipType)};
                                    ");
                            }
                        }
                    }
                }
            }
            
            // Single-valued properties get the same treatment. EntityItem is skipped when levels
            // is 0 or below, the child is read from the wrapper's Entity property, and a null
            // child adds nothing.
            foreach (PropertyInfo property in singleContentProperties) {
                if (levels > 0 || property.PropertyType.GetGenericTypeDefinition() != typeof(EntityItem<>)) {
                    object value = property.GetValue(entity);
                    if (value != null) {
                        property.PropertyType.GetProperty("ParentId",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).SetValue(value, entity.Id);
                        property.PropertyType.GetProperty("ParentVersion",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).SetValue(value, entity.Version);
                        DataEntity child = (DataEntity)value.GetType().GetProperty("Entity").GetValue(value);
                        if (child != null) {
                            child.ParentId = entity.Id;
                            child.ParentVersion = entity.Version;
                            child.ParentProperty = property.Name;
                            // EntityItem gives Entity, PropertyItem gives Property, and any other
                            // wrapper gives Pointer.
                            child.RelationshipType = property.PropertyType.GetGenericTypeDefinition() == typeof(EntityItem<>) ? RelationshipType.Entity : (property.PropertyType.GetGenericTypeDefinition() == typeof(PropertyItem<>) ? RelationshipType.Property : RelationshipType.Pointer);
                            if (child.RelationshipType != RelationshipType.Pointer)
                                childrenToSave.Add(child);
                            else if (child.Id != null && child.Version != null) {
                                sql.Append($@"
                                    SELECT @count = COUNT(*) FROM [dbo].[{settings.RelationshipTable}] 
                                    WHERE [ChildId]={await GetSqlStringValue(child.Id)} AND [ChildVersion]={await GetSqlStringValue(child.Version)} AND [ParentId]={await GetSqlStringValue(entity.Id)} AND [ParentVersion]={await GetSqlStringValue(entity.Version)} AND [ParentProperty]={await GetSqlStringValue(property.Name)} AND [RelationshipType]={await GetSqlStringValue(child.RelationshipType)};
                                    IF (@count = 0)
                                        INSERT INTO [dbo].[{settings.RelationshipTable}]
                                        ([ChildId], [ChildVersion], [ParentId], [ParentVersion], [ParentProperty], [RelationshipType], [SortOrder])
                                        VALUES
                                        ({await GetSqlStringValue(child.Id)}, {await GetSqlStringValue(child.Version)}, {await GetSqlStringValue(entity.Id)}, {await GetSqlStringValue(entity.Version)}, {await GetSqlStringValue(property.Name)}, {await GetSqlStringValue(child.RelationshipType)}, {await GetSqlStringValue(child.SortOrder)});
                                    ELSE
                                        UPDATE [dbo].[{settings.RelationshipTable}]
                                        SET [SortOrder]={await GetSqlStringValue(child.SortOrder)}
                                        WHERE [ChildId]={await GetSqlStringValue(child.Id)} AND [ChildVersion]={await GetSqlStringValue(child.Version)} AND [ParentId]={await GetSqlStringValue(entity.Id)} AND [ParentVersion]={await GetSqlStringValue(entity.Version)} AND [ParentProperty]={await GetSqlStringValue(property.Name)} AND [RelationshipType]={await GetSqlStringValue(child.RelationshipType)};
                                    ");
                            }
                        }
                    }
                }
            }

            // At levels 0 the Entity children are not re-saved, so when the version has changed
            // their links are copied from existingVersion to the new version. The first subquery
            // keeps only the newest row by DateCreated for each child, parent version, property
            // and type. The second skips children already linked to the new version. Example:
            // child C is linked to old version A at child versions 1 and 2, and the version 2 row
            // was created later. Only that row is copied, now pointing at the new parent version.
            if (levels == 0 && existingVersion != null && entity.Version != existingVersion) {
                sql.Append($@"
                    INSERT INTO [dbo].[{settings.RelationshipTable}] ([ChildId], [ChildVersion], [ParentId], [ParentVersion], [ParentProperty], [RelationshipType], [SortOrder])
                    SELECT r1.[ChildId], r1.[ChildVersion], r1.[ParentId], {await GetSqlStringValue(entity.Version)}, r1.[ParentProperty], r1.[RelationshipType], r1.[SortOrder]
                    FROM [dbo].[{settings.RelationshipTable}] r1
                    WHERE r1.[ParentId]={await GetSqlStringValue(entity.Id)} AND r1.[ParentVersion]={await GetSqlStringValue(existingVersion)} AND r1.[RelationshipType]={await GetSqlStringValue(RelationshipType.Entity)}
                    AND (
                        SELECT COUNT(*)
                        FROM [dbo].[{settings.RelationshipTable}] r2
                        WHERE 
                            r2.[ChildId]=r1.[ChildId] AND 
                            r2.[DateCreated]>r1.[DateCreated] AND
                            r2.[ParentId]=r1.[ParentId] AND 
                            r2.[ParentVersion]=r1.[ParentVersion] AND 
                            r2.[ParentProperty]=r1.[ParentProperty] AND 
                            r2.[RelationshipType]=r1.[RelationshipType]
                    ) = 0
	                AND
	                (
		                SELECT COUNT(*)
		                FROM [dbo].[{settings.RelationshipTable}] r2
		                WHERE
			                r2.[ChildId]=r1.[ChildId] AND
			                r2.[ChildVersion]=r1.[ChildVersion] AND
			                r2.[ParentId]=r1.[ParentId] AND
			                r2.[ParentVersion]={await GetSqlStringValue(entity.Version)} AND
                            r2.[ParentProperty]=r1.[ParentProperty] AND 
                            r2.[RelationshipType]=r1.[RelationshipType]
	                ) = 0;
                ");
            }

            sql.Append("COMMIT TRANSACTION;");

            // wait until another request has finished saving
            await saving.WaitAsync();

            // The batch text and all parameters collected from the update, key and insert steps
            // are sent together in one call.
            using (DataReader reader = new DataReader(sql.ToString(), settings.ConnectionString, parameters))
            {
                // An error reported through LastError, or thrown by ExecuteAsync, is held until
                // the lock is released in finally and then rethrown. A failed batch therefore
                // never leaves the lock held, and neither InitializeEntityObjects nor the child
                // saves run after a failure.
                Exception sqlException = null;
                try {
                    await reader.ExecuteAsync();
                    if (!string.IsNullOrEmpty(reader.LastError))
                        sqlException = new Exception(reader.LastError);
                } catch(Exception e) {
                    sqlException = e;
                } finally {
                    saving.Release();
                }
                if (sqlException != null)
                    throw sqlException;
            }

            // Runs only after a successful commit; levels == 0 is passed as its third argument.
            await InitializeEntityObjects(entity, service, levels == 0);

            // Each child's service is chosen from its runtime type.
            foreach (DataEntity child in childrenToSave) {
                ICRUDService childService = GetServiceFromEntityType(child);
                if (childService != null) {
                    // The six-parameter generic Save is found by name and invoked by reflection
                    // with the child's type as the type argument. It is passed the child, levels -
                    // 1, the same userId, null parent id and property, and
                    // RelationshipType.Property. With null parent arguments, the parent fields set
                    // on the child above are the ones the entity's own branch reads. Example: a
                    // levels 1 save passes 0, so grandchildren under EntityList or EntityItem are
                    // not saved.
                    await (Task)childService.GetType().GetMethods().Where(m => m.Name == "Save" && m.GetParameters().Length == 6).FirstOrDefault().MakeGenericMethod(child.GetType()).Invoke(childService, new object[] { child, levels - 1, userId, null, null, RelationshipType.Property });
                }
            }
        }

        /// <summary>
        /// Builds a new service on each call, sharing cacheService and this SqlService. The checks
        /// run in the order Content, Media, User, Role, with EntityService as the fallback.
        /// </summary>
        private ICRUDService GetServiceFromEntityType(DataEntity entity) {
            Type entityType = entity.GetType();
            // IsSubclassOf is false for the type itself, so an entity whose runtime type is
            // exactly Content, Media, User or Role gets an EntityService.
            if (entityType.IsSubclassOf(typeof(Content)))
                return new ContentService(cacheService, this);
            if (entityType.IsSubclassOf(typeof(Media)))
                return new MediaService(cacheService, this, settings);
            if (entityType.IsSubclassOf(typeof(User)))
                return new UserService(cacheService, this);
            if (entityType.IsSubclassOf(typeof(Role)))
                return new RoleService(cacheService, this);
            else
                return new EntityService(cacheService, this);
        }
    }
}
