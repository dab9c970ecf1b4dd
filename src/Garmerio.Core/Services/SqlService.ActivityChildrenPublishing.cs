/*
 * Reads and writes content state through SQL text that is built by hand and run with DataReader
 * against the tables named in settings. Activity counts come from the activity log, can be grouped
 * by interval, and are then padded with zero entries so that every interval in the range appears.
 * Children of a parent property are loaded in two passes: one query finds the distinct child
 * classes linked through the relationship table, then one query per class loads their rows at the
 * published or latest version, depending on the service. Publishing and unpublishing use
 * GetRootUrl to derive the URL, collect all statements in one StringBuilder, and run them as a
 * single command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Halide;

namespace Garmerio.Core.Services {

    public partial class SqlService : ISqlService {

        // ---------------------------------------------------------------------
        public async Task<ActivityResult> GetActivity(List<int> types, Type entityType = null, DateTime? dateFrom = null, DateTime? dateTo = null, ActivityInterval interval = ActivityInterval.None, Guid? userId = null) {

            // Counts maps each interval key returned by the query to its row count, so any early
            // return still gives callers an empty dictionary rather than null.
            var result = new ActivityResult() {
                Counts = new Dictionary<DateTime, int>()
            };

            // No types, return empty result
            if(types == null || types.Count == 0) {
                return result;
            }

            // Get matching entity types
            IEnumerable<Type> applicableTypes = null;
            // When an entity type is given, the query is narrowed to that class and every known
            // data class derived from it. The classes are compared by simple Name against the
            // lookup table's EntityClass column.
            if(entityType != null) {
                var assemblies = Assemblies.GetAssemblies();
                var dataTypes = Assemblies.GetDataTypes(assemblies);
                applicableTypes = dataTypes.Where(t => t == entityType || t.IsSubclassOf(entityType));
            }

            // Get criteria
            var typeCriteria = types.Count > 1
                ? "IN (" + String.Join(',', types.Select(t => t.ToString()).ToArray()) + ")"
                : "= " + types.First();
            // Both date bounds are inclusive and converted to UTC before being embedded, so the
            // filter compares against ActivityDate as UTC. The zero-fill further down uses the
            // caller's values unconverted.
            string dateFromCriteria = dateFrom != null
                ? "AND a.[ActivityDate] >= " + await GetSqlStringValue(dateFrom.Value.ToUniversalTime(), quotes: true)
                : String.Empty;
            string dateToCriteria = dateTo != null
                ? "AND a.[ActivityDate] <= " + await GetSqlStringValue(dateTo.Value.ToUniversalTime(), quotes: true)
                : String.Empty;
            string userCriteria = userId != null
                ? "AND a.[UserId] = " + await GetSqlStringValue(userId, quotes: true)
                : String.Empty;

            // Build query
            string sql = $@"
                SELECT COUNT(*) [Count], {GetActivityIntervalString("a", interval)} [Range]
                FROM [dbo].[{settings.ActivityLogTable}] a
                INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON a.[EntityTypeId] = et.[EntityTypeId]
                WHERE a.[ActivityType] {typeCriteria} {dateFromCriteria} {dateToCriteria} {userCriteria}
                {((applicableTypes != null && applicableTypes.Any()) ? "AND et.[EntityClass] IN (" + String.Join(',', applicableTypes.Select(t => "'" + t.Name + "'").ToArray()) + ")" : String.Empty)}
                {(interval != ActivityInterval.None ? "GROUP BY " + GetActivityIntervalString("a", interval) : String.Empty)}
                ORDER BY {GetActivityIntervalString("a", interval)}
                ";

            // Retrieve data
            using(var reader = new DataReader(sql, settings.ConnectionString)) {
                // Every row becomes one entry keyed by its Range value. A second row with the same
                // Range key would make Add throw.
                await reader.ExecuteAsync();
                while(reader.Read()) {
                    result.Counts.Add(reader.GetValue<DateTime>("Range"), reader.GetValue<int>("Count"));
                }
            }

            // Add blank entries for intervals missing from the filtered results
            if(interval != ActivityInterval.None) {
                // Padding needs a start and an end. These come from the supplied dates or, failing
                // those, from the earliest and latest returned keys. If there are no rows, both
                // dates are required, which also guarantees that first.Value and last.Value are
                // only read when rows exist.
                if(result.Counts.Any() || (dateFrom != null && dateTo != null)) {
                    var from = DateTime.Now;
                    var to = DateTime.Now;
                    var first = (result.Counts.Keys.OrderBy(k => k).FirstOrDefault() as DateTime?);
                    var last = (result.Counts.Keys.OrderByDescending(k => k).FirstOrDefault() as DateTime?);
                    switch(interval){
                        case ActivityInterval.Day:
                            from = dateFrom ?? first.Value;
                            to = dateTo ?? last.Value;
                            break;
                        // Week bounds are moved back to the preceding Sunday, because DayOfWeek
                        // counts from Sunday as 0. For example, a Wednesday (3) moves back three
                        // days.
                        case ActivityInterval.Week:
                            from = (dateFrom ?? first.Value).AddDays(-(int)(dateFrom ?? first.Value).DayOfWeek);
                            to = (dateTo ?? last.Value).AddDays(-(int)(dateTo ?? last.Value).DayOfWeek);
                            break;
                        // Month bounds snap to day 1: a date on the 17th gets AddDays(-16).
                        case ActivityInterval.Month:
                            from = (dateFrom ?? first.Value).AddDays(1 - (dateFrom ?? first.Value).Day);
                            to = (dateTo ?? last.Value).AddDays(1 - (dateTo ?? last.Value).Day);
                            break;
                        // Year bounds snap to January 1: a date with DayOfYear 40 gets
                        // AddDays(-39).
                        case ActivityInterval.Year:
                            from = (dateFrom ?? first.Value).AddDays(1 - (dateFrom ?? first.Value).DayOfYear);
                            to = (dateTo ?? last.Value).AddDays(1 - (dateTo ?? last.Value).DayOfYear);
                            break;
                    }
                    // Only the start is truncated to midnight, so a time of day on the end bound
                    // still lets the final interval's start be included by the loop condition.
                    var current = from.Date;

                    var unifiedResult = new ActivityResult() {
                        Counts = new Dictionary<DateTime, int>()
                    };

                    // The loop walks from the snapped start in interval steps up to the end. Each
                    // step copies a query entry whose key equals the step date exactly, and
                    // otherwise inserts zero. Query rows whose keys fall between steps are
                    // therefore not carried into the padded result.
                    while(current <= to) {
                        if(result.Counts.Any(c => c.Key == current)) {
                            var found = result.Counts.First(c => c.Key == current);
                            unifiedResult.Counts.Add(found.Key, found.Value);
                        }
                        else {
                            unifiedResult.Counts.Add(current, 0);
                        }
                        switch(interval) {
                            case ActivityInterval.Day:
                                current = current.AddDays(1);
                                break;
                            case ActivityInterval.Week:
                                current = current.AddDays(7);
                                break;
                            case ActivityInterval.Month:
                                current = current.AddMonths(1);
                                break;
                            case ActivityInterval.Year:
                                current = current.AddYears(1);
                                break;
                        }
                    }

                    // The padded dictionary replaces the raw query result, so with an interval the
                    // caller receives keys in ascending step order.
                    result = unifiedResult;
                }
            }

            // Return activity
            return result;
        }

        // ---------------------------------------------------------------------
        public async Task<EntityList<T>> GetChildren<T>(Guid parentId, Guid? parentVersion,
            ICRUDService service, string parentProperty,
            bool fillEntities = true, Type[] loadTypes = null, int levels = 0,
            bool showDeleted = false
        ) where T : DataEntity, new() {

            // Empty list to return
            var children = new EntityList<T>();

            // Determine parent type
            Type parentType = null;
            // The parent's class is looked up from the status table's entity row. If the parent
            // has no status row, or its class name matches none of the registered Types, the
            // method returns an empty list.
            using (var reader = new DataReader($@"
                SELECT et.[EntityClass]
                FROM [dbo].[{settings.StatusTable}] s
                INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                WHERE s.[EntityId] = {await GetSqlStringValue(parentId, quotes: true)}
                ", settings.ConnectionString)) {
                await reader.ExecuteAsync();
                if (reader.Read()) {
                    // Registered types are matched by simple class Name, so two classes sharing a
                    // name in different namespaces cannot be told apart here.
                    parentType = Types.Select(t => t.Type).FirstOrDefault(t => t.Name == reader["EntityClass"]);
                }
            }

            // If parent type is known, proceed to retrieving children
            if (parentType != null) {

                // Find matching property
                var parentTypeProperty = parentType.GetProperty(parentProperty);

                // Matching property was found
                if (parentTypeProperty != null) {

                    // Determine property underlying type
                    var propertyType = parentTypeProperty.PropertyType.GetGenericTypeDefinition();

                    // Determine child generic type
                    var childGenericType = parentTypeProperty.PropertyType.GetGenericArguments()[0];

                    // Determine relationship type
                    var relationshipType =
                        propertyType == typeof(EntityList<>)
                        || propertyType == typeof(EntityItem<>) ? RelationshipType.Entity :
                        propertyType == typeof(PropertyList<>)
                        || propertyType == typeof(PropertyItem<>) ? RelationshipType.Property :
                        RelationshipType.Pointer;

                    // Check if retrieving as list or item
                    bool isSingle = propertyType == typeof(EntityItem<>)
                        || propertyType == typeof(PropertyItem<>)
                        || propertyType == typeof(PointerItem<>);

                    // Get list of child types
                    var childTypes = new List<Type>();
                    // The first pass finds the distinct child class names linked to this parent
                    // under the property. The property name is compared in lower case on both
                    // sides, so the match ignores case. Here ParentVersion narrows the match only
                    // for Property relationships.
                    using (var reader = new DataReader($@"
                        SELECT DISTINCT et.[EntityClass]
                        FROM [dbo].[{settings.StatusTable}] s
                        INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                        INNER JOIN [dbo].[{settings.RelationshipTable}] r ON 
                            s.[EntityId] = r.[ChildId] AND r.[RelationshipType]={await GetSqlStringValue(relationshipType, quotes: true)} AND LOWER(r.[ParentProperty])={await GetSqlStringValue(parentProperty.ToLower(), quotes: true)} {((relationshipType == RelationshipType.Property && parentVersion != null) ? $"AND r.[ParentVersion]={await GetSqlStringValue(parentVersion, quotes: true)}" : string.Empty)}
                        WHERE r.[ParentId]={await GetSqlStringValue(parentId, quotes: true)} {(showDeleted ? "" : " AND s.[Deleted] = 0")}
                        ", settings.ConnectionString)) {
                        await reader.ExecuteAsync();
                        while (reader.Read()) {
                            var type = Types.Select(t => t.Type).FirstOrDefault(t => t.Name == reader["EntityClass"]);
                            // Only classes equal to, or derived from, the property's generic
                            // argument are kept. This is what keeps the cast to T at load time
                            // consistent with the declared property.
                            if (type != null && (type == childGenericType || type.IsSubclassOf(childGenericType))) {
                                childTypes.Add(type);
                            }
                        }
                    }

                    // Retrieve children
                    foreach (var childType in childTypes) {
                        // Each child class needs the first data SQL type that is the class itself
                        // or one of its bases; that type gives the table to read. Classes with no
                        // match are skipped silently.
                        var sqlType = SqlTypes(SqlTypeMode.Data).Where(t => childType == t.Type || childType.IsSubclassOf(t.Type)).FirstOrDefault();
                        if (sqlType != null) {
                            string joinCriteria = string.Empty;
                            string filterCriteria = string.Empty;
                            string selectQuery = string.Empty;
                            // BuildQuery turns the class's select criteria into extra JOIN, WHERE
                            // and SELECT fragments using the c and s aliases of the main query.
                            // They stay empty when the class has no criteria.
                            var selectCriteria = GetSelectCriteria(childType);
                            if (selectCriteria != null && selectCriteria.Count > 0) {
                                (joinCriteria, filterCriteria, selectQuery) = await BuildQuery("c", "s", "c", selectCriteria, service);
                            }
                            // The content row is joined to its status at PublishedVersion for an
                            // IPublishedService and at LatestVersion otherwise, so each service
                            // sees one version per child. VersionEverPublished is 1 when the
                            // activity log holds a Published entry for that exact version. The
                            // COUNT(*) = 0 subquery keeps a relationship row only if no newer row
                            // links the same child, parent, type and property. For lists the order
                            // is SortOrder, then content creation date. For single items only the
                            // newest relationship comes first.
                            using (var typeReader = new DataReader(
                                $@"
                                SELECT c.*, s.*, r.[ParentId], r.[ParentVersion], r.[ParentProperty], r.[SortOrder],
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
                                    WHERE a.[EntityId]=c.[Id] AND a.[EntityVersion]=c.[Version] AND a.[ActivityType]={await GetSqlStringValue(ActivityType.Published, quotes: true)}
                                ) [VersionEverPublished]
                                {selectQuery}
                                FROM [dbo].[{sqlType.TableName}] c
                                INNER JOIN [dbo].[{settings.StatusTable}] s ON s.[EntityId] = c.[Id] {(
                                    (service is IPublishedService)
                                    ? $@"AND s.[PublishedVersion] = c.[Version]"
                                    : $@"AND s.[LatestVersion] = c.[Version]"
                                )}
                                INNER JOIN [dbo].[{settings.RelationshipTable}] r ON 
                                    s.[EntityId] = r.[ChildId] AND r.[RelationshipType]={await GetSqlStringValue(relationshipType, quotes: true)} AND LOWER(r.[ParentProperty])={await GetSqlStringValue(parentProperty.ToLower(), quotes: true)} {(parentVersion != null ? $"AND r.[ParentVersion]={await GetSqlStringValue(parentVersion, quotes: true)}" : string.Empty)}
                                INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                                {joinCriteria}
                                WHERE r.[ParentId]={await GetSqlStringValue(parentId, quotes: true)} {(showDeleted ? "" : " AND s.[Deleted] = 0")} {filterCriteria} AND et.[EntityClass]={await GetSqlStringValue(childType.Name, quotes: true)} AND
                                (
                                    SELECT COUNT(*)
                                    FROM [dbo].[{settings.RelationshipTable}] r2
                                    INNER JOIN [dbo].[{settings.StatusTable}] s2 ON s2.[EntityId]=r2.[ChildId] {(
                                        (service is IPublishedService)
                                        ? $@"AND s2.[PublishedVersion] = r2.[ChildVersion]"
                                        : string.Empty
                                    )}
                                    WHERE 
                                    r2.[ChildId] = r.[ChildId] AND 
                                    r2.[ParentId] = r.[ParentId] AND 
                                    r2.[RelationshipType] = r.[RelationshipType] AND
                                    LOWER(r2.[ParentProperty]) = LOWER(r.[ParentProperty]) AND
                                    {(parentVersion != null ? $"r2.[ParentVersion] = {await GetSqlStringValue(parentVersion, quotes: true)} AND" : string.Empty)}
                                    r2.[DateCreated] > r.[DateCreated]
                                    {(showDeleted ? "" : " AND s2.[Deleted] = 0")}
                                ) = 0
                                ORDER BY {(isSingle ? "" : "r.[SortOrder] ASC, c.[DateCreated] ASC,")} r.[DateCreated] DESC;
                                ", settings.ConnectionString)) {
                                await typeReader.ExecuteAsync();
                                while (typeReader.Read()) {
                                    // Classes that pass the loadTypes filter, or all classes when
                                    // the filter is null, are fully populated. When levels is
                                    // above zero, their own children are loaded recursively to
                                    // that depth.
                                    if (loadTypes == null || loadTypes.Any(t => childType == t || childType.IsSubclassOf(t))) {
                                        var child = await PopulateEntityFromReader<T>(childType, typeReader, service, fillEntities);
                                        if(levels > 0) {
                                            await PopulateChildren(child, levels, levels, service, loadTypes: loadTypes, showDeleted: showDeleted);
                                        }
                                        children.Add(child);
                                    }
                                    else {
                                        // Classes outside loadTypes get a lightweight instance
                                        // carrying only its identity, version, parent link and
                                        // SortOrder, read straight from the row.
                                        var child = (T)Activator.CreateInstance(childType);
                                        sqlType.Type.GetProperty("Id").SetValue(child, typeReader.GetValue<Guid>("Id"));
                                        sqlType.Type.GetProperty("Version").SetValue(child, typeReader.GetValue<Guid>("Version"));
                                        // The parent fields are looked up with NonPublic and
                                        // Public flags, so they can be set even when these
                                        // properties are not public on the type.
                                        sqlType.Type.GetProperty("ParentId", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).SetValue(child, typeReader.GetValue<Guid>("ParentId"));
                                        sqlType.Type.GetProperty("ParentVersion", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).SetValue(child, typeReader.GetValue<Guid>("ParentVersion"));
                                        sqlType.Type.GetProperty("ParentProperty", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).SetValue(child, typeReader.GetValue<string>("ParentProperty"));
                                        sqlType.Type.GetProperty("SortOrder").SetValue(child, typeReader.GetValue<int>("SortOrder"));
                                        children.Add(child);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Return children
            return children;
        }

        // ---------------------------------------------------------------------
        public async Task<string> GetRootUrl(Guid id) {
            // The root URL is built from the entity's ancestors, in the order GetContentLineage
            // returns them. The entity itself and any entry without a slug are skipped. For
            // example, a lineage with slugs a, b and the entity c gives "/a/b". A null or empty
            // lineage gives "/".
            var lineage = await GetContentLineage(id);
            var root = "/";
            if (lineage != null && lineage.Count > 0) {
                foreach (var content in lineage.Where(e => e.Slug.HasValue() && e.Id != id)) {
                    // A separator is added only once root holds more than the leading slash, which
                    // avoids a doubled "//" at the start.
                    root += (root.Length > 1 ? "/" : "") + content.Slug;
                }
            }
            return root;
        }

        // ---------------------------------------------------------------------
        public async Task SaveActivity(int type, Guid? entityId = null, Guid? userId = null) {
            // Values defined in ActivityType go into the ActivityType column; any other integer
            // goes into CustomActivityType, and the unused column gets null. With an entity id,
            // the row copies that entity's type and PublishedVersion from the status table.
            // Without one, TOP 1 over all status rows only supplies a single row of nulls, so
            // nothing is inserted if the status table is empty.
            using (var reader = new DataReader($@"
                INSERT INTO [dbo].[{settings.ActivityLogTable}] ([ActivityType], [UserId], [EntityId], [EntityTypeId], [EntityVersion], [CustomActivityType])
                SELECT TOP 1
                    {(Enum.IsDefined(typeof(ActivityType), type) ? type.ToString() : "null")},
                    {await GetSqlStringValue(userId, quotes: true)},
                    {(entityId != null ? "s.[EntityId]" : "null")},
                    {(entityId != null ? "s.[EntityTypeId]" : "null")},
                    {(entityId != null ? "s.[PublishedVersion]" : "null")},
                    {(!Enum.IsDefined(typeof(ActivityType), type) ? type.ToString() : "null")}
                FROM
                    [dbo].[{settings.StatusTable}] s
                WHERE
                    {(entityId != null ? $"s.[EntityId]={await GetSqlStringValue(entityId, quotes: true)}" : "1=1")}
                ", settings.ConnectionString)) {
                await reader.ExecuteAsync();
            }
        }

        // ---------------------------------------------------------------------
        public async Task PublishEntity(Guid id, bool includeDescendants = false, Guid? userId = null) {
            // All statements are collected in one builder so the status update, the log entry and
            // any descendant work are sent to the server as a single batch.
            var sql = new StringBuilder();
            
            // Determine URL
            var url = await GetRootUrl(id);

            // Set published version
            sql.Append($@"
                DECLARE @Url nvarchar(max) = (SELECT TOP 1 (CASE WHEN [LatestSlug] IS NULL OR [LatestSlug] = '' THEN {await GetSqlStringValue(url, true)} ELSE {await GetSqlStringValue(url + (url.Length > 1 ? "/" : ""), true)} + [LatestSlug] END) FROM [dbo].[{settings.StatusTable}] WHERE [EntityId]={await GetSqlStringValue(id, true)});
                UPDATE [dbo].[{settings.StatusTable}] 
                SET [PublishedVersion]=[LatestVersion], [PublishedSlug]=[LatestSlug], [PublishedName]=[LatestName], [Url]=(CASE WHEN [LatestSlug] IS NULL OR [LatestSlug]='' THEN NULL ELSE @Url END) 
                WHERE [EntityId]={await GetSqlStringValue(id, true)};
                ");

            // Log activity
            if (userId != null) {
                // This insert runs after the UPDATE in the same batch, so the LatestVersion it
                // records is the version that has just been published. No log entry is written
                // without a user id.
                sql.Append($@"
                    INSERT INTO [dbo].[{settings.ActivityLogTable}] ([ActivityId], [ActivityType], [ActivityDate], [UserId], [EntityId], [EntityTypeId], [EntityVersion])
                    SELECT newid(), {await GetSqlStringValue(ActivityType.Published, quotes: true)}, getutcdate(), {await GetSqlStringValue(userId, quotes: true)}, [EntityId], [EntityTypeId], [LatestVersion]
                    FROM [dbo].[{settings.StatusTable}]
                    WHERE [EntityId]={await GetSqlStringValue(id, quotes: true)};
                    ");
            }

            // Get descendants
            await SetDescendantPublishStatus(id, true, sql, new List<Guid>() { id }, nameof(ContentStatus.Url), includeDescendants, true, userId);

            // Execute SQL
            using (var reader = new DataReader(sql.ToString(), settings.ConnectionString)) {
                // Nothing reaches the database until this point, so any exception raised while
                // building the batch leaves the stored status unchanged.
                await reader.ExecuteAsync();
            }
        }

        // ---------------------------------------------------------------------
        public async Task UnpublishEntity(Guid id, bool includeDescendants = false, Guid? userId = null) {
            var sql = new StringBuilder();

            // Determine URL
            var url = await GetRootUrl(id);

            // Set published version
            sql.Append($@"
                DECLARE @Url nvarchar(max) = {await GetSqlStringValue(url, true)};
                UPDATE [dbo].[{settings.StatusTable}] 
                SET [PublishedVersion]=null, [PublishedSlug]=null, [PublishedName]=null, [Url]=null 
                WHERE [EntityId]={await GetSqlStringValue(id, true)};
                ");

            // Log activity
            if (userId != null) {
                // The Unpublished log entry records LatestVersion, because PublishedVersion has
                // already been set to null earlier in the batch.
                sql.Append($@"
                    INSERT INTO [dbo].[{settings.ActivityLogTable}] ([ActivityId], [ActivityType], [ActivityDate], [UserId], [EntityId], [EntityTypeId], [EntityVersion])
                    SELECT newid(), {await GetSqlStringValue(ActivityType.Unpublished, quotes: true)}, getutcdate(), {await GetSqlStringValue(userId, quotes: true)}, [EntityId], [EntityTypeId], [LatestVersion]
                    FROM [dbo].[{settings.StatusTable}]
                    WHERE [EntityId]={await GetSqlStringValue(id, quotes: true)};
                    ");
            }

            // Get descendants
            await SetDescendantPublishStatus(id, false, sql, new List<Guid>() { id }, nameof(ContentStatus.Url), includeDescendants, true, userId);

            // Execute SQL
            using (var reader = new DataReader(sql.ToString(), settings.ConnectionString)) {
                // The whole batch runs as one command here, in the same way as in PublishEntity.
                await reader.ExecuteAsync();
            }
        }

    }
}
