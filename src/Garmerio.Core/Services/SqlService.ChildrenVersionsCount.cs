/*
 * Loads related entities into an entity's relationship properties by reflection, and reads version
 * history and live entity counts from SQL. PopulateChildren first walks the list-typed
 * relationship properties and then the single-item ones. For each property it checks the remaining
 * depth, the relationship flags and the type filter, fetches matches through the generic
 * GetChildren and recurses into every loaded child. GetAllVersions resolves the entity's class
 * name, maps it to a data table and reads one row per stored version. GetEntityCount adds up the
 * live rows across every data table that matches the type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Halide;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Garmerio.Core.Services
{
    public partial class SqlService : ISqlService
    {
        /// <summary>
        /// level is the remaining depth for EntityList and EntityItem links and goes down by one
        /// per recursion; at zero or below only property and pointer links can load, and only under
        /// the extra conditions below. totalLevels, restrictProperties and listMode pass unchanged
        /// to every recursive call, so they hold for the whole tree.
        /// </summary>
        private async Task PopulateChildren(DataEntity entity, int level, int totalLevels, ICRUDService service, RelationshipType relationshipTypes = RelationshipType.Entity | RelationshipType.Property | RelationshipType.Pointer, Type[] loadTypes = null, bool showDeleted = false, bool restrictProperties = false, bool listMode = false)
        {
            if (entity == null)
                return;

            // GetChildren is closed over DataEntity so children of any concrete type come back
            // through one result shape; the reflected call cannot be checked at compile time.
            var getChildren = GetType().GetMethod("GetChildren").MakeGenericMethod(typeof(DataEntity));

            var listChildProperties = await GetListContentProperties(entity.GetType());
            foreach (var property in listChildProperties)
            {
                // The element type feeds the loadTypes filter and picks the Add overload further
                // down.
                var listType = property.PropertyType.GetGenericArguments()[0];
                var propertyType = property.PropertyType.GetGenericTypeDefinition();
                // EntityList properties are skipped outright once the depth is used up;
                // PropertyList and PointerList still go on to the main condition.
                if (level <= 0 &&
                    property.PropertyType.GetGenericTypeDefinition() ==
                        typeof(EntityList<>))
                        continue;
                // With a loadTypes filter, a PropertyList is skipped unless its element type is
                // one of the filter types or derives from one; EntityList and PointerList are not
                // filtered here.
                if (loadTypes != null &&
                    !loadTypes.Any(t => listType == t || listType.IsSubclassOf(t)) &&
                    property.PropertyType.GetGenericTypeDefinition() ==
                        typeof(PropertyList<>))
                        continue;

                var instance = property.GetValue(entity);

                // In list mode, properties marked IgnoreInLists are left untouched.
                if (listMode && property.GetCustomAttribute<IgnoreInLists>() != null)
                    continue;

                // EntityList loads only with level above zero and the Entity flag. PropertyList
                // loads when level is above zero, or the load is unrestricted and either in list
                // mode or totalLevels is 0, or the entity's own type is in loadTypes; it also
                // needs that type in loadTypes or the Property flag. PointerList needs level above
                // zero or an unrestricted load with totalLevels 0, plus the Pointer flag. Example:
                // level 0, totalLevels 2, unrestricted, not list mode, no loadTypes means no list
                // is loaded.
                if ((level > 0 && propertyType == typeof(EntityList<>) &&
                        relationshipTypes.HasFlag(RelationshipType.Entity)) ||
                    ((level > 0 || !restrictProperties && (listMode || totalLevels == 0) || (loadTypes != null && loadTypes.Contains(entity.GetType()))) && propertyType == typeof(PropertyList<>) &&
                        (
                            (loadTypes != null && loadTypes.Contains(entity.GetType())) ||
                            relationshipTypes.HasFlag(RelationshipType.Property)
                        )
                    ) ||
                    ((level > 0 || !restrictProperties && totalLevels == 0) && propertyType == typeof(PointerList<>) &&
                        (
                            relationshipTypes.HasFlag(RelationshipType.Pointer)
                        )
                    )
                   )
                {
                    // The list is marked populated and emptied before the query, so earlier
                    // contents are replaced, and it stays marked even when nothing is returned.
                    property.PropertyType.GetProperty("Populated", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).SetValue(instance, true);
                    property.PropertyType.GetMethod("Clear").Invoke(instance, null);

                    // These arguments are matched by position to GetChildren's parameters, so
                    // changing that signature fails only at run time.
                    var task = (Task)getChildren.Invoke(this, new object[] { entity.Id,
                                                entity.Version,
                                                service,
                                                property.Name,
                                                loadTypes != null || level > 0,
                                                loadTypes,
                                                0,
                                                showDeleted});
                    await task;
                    // The awaited task is typed only as Task, so its Result is read by reflection.
                    var response = task.GetType().GetProperty("Result").GetValue(task);

                    var items = (IEnumerable<DataEntity>)response.GetType().GetProperty("DataItems", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(response);

                    // Children are added in ascending SortOrder, whatever order the query returned
                    // them in.
                    foreach (var item in items.OrderBy(d => d.SortOrder))
                    {
                        property.PropertyType.GetMethod("Add", new Type[] { listType }).Invoke(instance, new object[] { item });

                        // Pointer targets recurse with level 0, so their own EntityList links are
                        // never followed. Entity children get level - 1. Property children recurse
                        // even at level 0, giving negative levels, which the checks above treat
                        // the same as 0. Example: level 1 gives entity children level 0.
                        if (property.PropertyType.GetGenericTypeDefinition() == typeof(PointerList<>))
                            await PopulateChildren(item, 0, totalLevels, service, relationshipTypes, loadTypes, showDeleted, restrictProperties, listMode);
                        else if (level > 0 || property.PropertyType.GetGenericTypeDefinition() == typeof(PropertyList<>))
                            await PopulateChildren(item, level - 1, totalLevels, service, relationshipTypes, loadTypes, showDeleted, restrictProperties, listMode);
                    }
                }
            }

            // Second pass, over single-item relationships, with the same skip and depth rules as
            // the lists.
            var itemChildProperties = await GetSingleContentProperties(entity.GetType());
            foreach (var property in itemChildProperties)
            {
                var entityType = property.PropertyType.GetGenericArguments()[0];
                var propertyType = property.PropertyType.GetGenericTypeDefinition();
                if (level <= 0 &&
                    property.PropertyType.GetGenericTypeDefinition() ==
                        typeof(EntityItem<>))
                        continue;
                // Same loadTypes filter as for lists, applied here to PropertyItem.
                if (loadTypes != null &&
                    !loadTypes.Any(t => entityType == t || entityType.IsSubclassOf(t)) &&
                    property.PropertyType.GetGenericTypeDefinition() ==
                        typeof(PropertyItem<>))
                    continue;

                var instance = property.GetValue(entity);

                if (listMode && property.GetCustomAttribute<IgnoreInLists>() != null)
                    continue;

                // Differs from the list condition: a PropertyItem whose target derives from Media
                // loads even when restricted, and a PointerItem whose target derives from User
                // loads at any depth; there is no list-mode clause.
                if ((level > 0 && propertyType == typeof(EntityItem<>) &&
                        relationshipTypes.HasFlag(RelationshipType.Entity)) ||
                    ((level > 0 || !restrictProperties || entityType.IsSubclassOf(typeof(Media)) || (loadTypes != null && loadTypes.Contains(entity.GetType()))) &&
                    propertyType == typeof(PropertyItem<>) &&
                        (
                            (loadTypes != null && loadTypes.Contains(entity.GetType())) ||
                            relationshipTypes.HasFlag(RelationshipType.Property)
                        )
                    ) ||
                    ((level > 0 || !restrictProperties && totalLevels == 0 || entityType.IsSubclassOf(typeof(User))) &&
                    propertyType == typeof(PointerItem<>) &&
                        (
                            relationshipTypes.HasFlag(RelationshipType.Pointer)
                        )
                    )
                   )
                {
                    // No clear step here; if the query returns nothing, Entity, EntityId and
                    // EntityVersion keep whatever values they had.
                    property.PropertyType.GetProperty("Populated", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).SetValue(instance, true);

                    var task = (Task)getChildren.Invoke(this, new object[] { entity.Id,
                                                entity.Version,
                                                service,
                                                property.Name,
                                                loadTypes != null || level > 0,
                                                loadTypes,
                                                0,
                                                showDeleted});
                    await task;
                    var response = task.GetType().GetProperty("Result").GetValue(task);

                    var items = (IEnumerable<DataEntity>)response.GetType().GetProperty("DataItems", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(response);

                    // Only the first returned item is used, taken in GetChildren's order with no
                    // sort.
                    if (items.Any())
                    {
                        var item = items.First();
                        property.PropertyType.GetProperty("Entity").SetValue(instance, item);
                        // The id and version are copied from the loaded item so they agree with
                        // Entity.
                        property.PropertyType.GetProperty("EntityId", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).SetValue(instance, item.Id);
                        property.PropertyType.GetProperty("EntityVersion", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).SetValue(instance, item.Version);

                        // Recursion follows the same depth rules as for list children.
                        if (property.PropertyType.GetGenericTypeDefinition() == typeof(PointerItem<>))
                            await PopulateChildren(item, 0, totalLevels, service, relationshipTypes, loadTypes, showDeleted, restrictProperties, listMode);
                        else if (level > 0 || property.PropertyType.GetGenericTypeDefinition() == typeof(PropertyItem<>))
                            await PopulateChildren(item, level - 1, totalLevels, service, relationshipTypes, loadTypes, showDeleted, restrictProperties, listMode);
                    }
                }
            }
        }
        /// <summary>
        /// Returns an empty list when the id has no non-deleted status row, its class name matches
        /// no known type, or no data table covers that type.
        /// </summary>
        public async Task<EntityList<DataEntity>> GetAllVersions(Guid id, ICRUDService service, int levels = 0)
        {
            var versions = new EntityList<DataEntity>();

            // All users, deleted ones included, are loaded once, so each version's saver can be
            // looked up in memory and versions saved by removed users still resolve.
            var users = await GetAllEntities<User>(service, showDeleted: true);

            string type = null;

            // Finds the stored class name for the id, using only a non-deleted status row.
            var sql =
                $@"
                SELECT TOP 1 et.[EntityClass]
                FROM [dbo].[{settings.StatusTable}] s
                INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.EntityTypeId = et.EntityTypeId
                WHERE s.[EntityId]={await GetSqlStringValue(id, true)} AND s.[Deleted]=0
                ";
            using (var reader = new DataReader(sql, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
                if (reader.Read())
                {
                    type = reader.GetString("EntityClass");
                }
            }

            if (!string.IsNullOrEmpty(type))
            {
                // Types are matched by simple Name only, not by namespace.
                var entityType = Types.Select(t => t.Type).FirstOrDefault(t => t.Name == type);
                if (entityType != null)
                {
                    // Takes the first data table whose type equals the entity type or is one of
                    // its base types, so the order of SqlTypes decides which table is read when
                    // several match.
                    var sqlType = SqlTypes(SqlTypeMode.Data).FirstOrDefault(t => entityType == t.Type || entityType.IsSubclassOf(t.Type));
                    if (sqlType != null)
                    {
                        // One row per stored version, newest LastUpdated first.
                        // VersionEverPublished is 1 if the log has any Published entry for that
                        // exact id and version. The left join to Created or Updated entries
                        // supplies UserId.
                        sql =
                            $@"
                            SELECT c.*, s.*, a.UserId,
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
                            INNER JOIN [dbo].[{settings.StatusTable}] s ON c.[Id] = s.[EntityId]
                            LEFT JOIN [dbo].[{settings.ActivityLogTable}] a ON c.[Id] = a.[EntityId] AND c.[Version] = a.[EntityVersion] AND a.[ActivityType] in ({await GetSqlStringValue(ActivityType.Created, true)}, {await GetSqlStringValue(ActivityType.Updated, true)})
                            WHERE c.[Id]={await GetSqlStringValue(id, true)} AND s.[Deleted]=0 
                            ORDER BY c.[LastUpdated] DESC
                            ";
                        using (var reader = new DataReader(sql, settings.ConnectionString))
                        {
                            await reader.ExecuteAsync();
                            while (reader.Read())
                            {
                                // VersionSavedByUser stays null when userId is null or no loaded
                                // user has that id.
                                Guid? userId = reader.GetValue<Guid>("UserId");

                                // Each version becomes a bare DataEntity holding only id, version,
                                // dates and publish state, not the typed content fields.
                                versions.Add(
                                    new DataEntity
                                    {
                                        Id = reader.GetValue<Guid>("Id"),
                                        Version = reader.GetValue<Guid>("Version"),
                                        DateCreated = reader.GetValue<DateTime>("DateCreated"),
                                        LastUpdated = reader.GetValue<DateTime>("LastUpdated"),
                                        PublishedVersion = reader.GetValue<Guid>("PublishedVersion"),
                                        LatestVersion = reader.GetValue<Guid>("LatestVersion"),
                                        VersionEverPublished = reader.GetValue<bool>("VersionEverPublished"),
                                        VersionSavedByUser = userId != null ? users.Content.FirstOrDefault(u => u.Id == userId) : null,
                                    },
                                    false
                                );
                            }
                        }
                    }
                }
            }

            return versions;
        }
        /// <summary>
        /// Adds up the live rows in every data table whose type equals T or is a base of T.
        /// Example: two matching tables with 3 and 5 live rows give 8.
        /// </summary>
        public async Task<long> GetEntityCount<T>(ICRUDService service) where T : DataEntity, new()
        {
            long count = 0;

            var types = SqlTypes(SqlTypeMode.Data).Where(t => typeof(T) == t.Type || typeof(T).IsSubclassOf(t.Type));
            // No matching table gives 0 without a query.
            if (!types.Any())
                return 0;
            foreach (var type in types)
            {
                // For a published service a row counts only if its version is the status row's
                // PublishedVersion, otherwise only if it is the LatestVersion; deleted entities
                // are excluded.
                var sql = $@"
                    SELECT COUNT_BIG(*) count
                    FROM [dbo].[{type.TableName}] c 
                    INNER JOIN [dbo].[{settings.StatusTable}] s ON c.Id = s.EntityId AND c.[Version]={(service is IPublishedService ? "s.[PublishedVersion]" : "s.[LatestVersion]")} 
                    WHERE s.[Deleted] = 0;
                    ";
                using (var reader = new DataReader(sql, settings.ConnectionString))
                {
                    await reader.ExecuteAsync();
                    // COUNT_BIG returns a single row, read as a long so large tables do not
                    // overflow.
                    if (reader.Read())
                    {
                        count += reader.GetValue<long>("count");
                    }
                }
            }

            return count;
        }
    }
}
