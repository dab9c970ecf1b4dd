/*
 * Reads and maintains entity data in SQL Server: it lists distinct values of one field, rebuilds
 * the in-memory map from entity id to URL, deletes stored data for chosen types and records or
 * reads report refresh times. Each method builds SQL text from table names held in settings, runs
 * it through a DataReader on the configured connection string and, where rows come back, reads
 * them in a loop. The status table ties content rows to entity ids, versions and deletion flags,
 * and the lookup table maps an entity type id to its table and class names. Queries and deletes on
 * content go through joins on these two tables.
 */
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Halide;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Garmerio.Core.Services
{
    public partial class SqlService: ISqlService
    {
        /// <summary>
        /// Returns the distinct non-null values of one property across the current, non-deleted
        /// entities of the given type and its subclasses, in the order the database sorts them.
        /// Elements of an array-valued property become separate entries. If no data SQL type
        /// matches the type, the list comes back empty.
        /// </summary>
        public async Task<EntityList<UniqueValue<T>>> GetUniqueValues<T>(ICRUDService service, Type type, string field, string search = null)
        {
            EntityList<UniqueValue<T>> values = new EntityList<UniqueValue<T>>();
            Type propertyType = type.GetProperty(field).PropertyType;
            // Picks the SQL type registered for this type or for one of its base types, so a
            // subclass is read from its base's table.
            var sqlType = SqlTypes(SqlTypeMode.Data).FirstOrDefault(t => type == t.Type || type.IsSubclassOf(t.Type));
            if (sqlType != null)
            {
                // String and string-array columns also exclude empty strings, which would
                // otherwise show up as a blank unique value.
                var additionalCriteria = propertyType == typeof(string) || (propertyType.IsArray && propertyType.GetElementType() == typeof(string))
                    ? " AND c.[" + field + "] != ''" 
                    : string.Empty;
                var searchCriteria = Strings.HasValue(search) 
                    ? " AND c.[" + field + "] LIKE " + await GetSqlStringValue("%" + search + "%", true)
                    : string.Empty;
                // The status join keeps only the published version for a published service, or the
                // latest version otherwise, and drops deleted entities. The lookup join supplies
                // the class name of each row for filtering below.
                var sql = $@"
                    SELECT DISTINCT c.[{field}], et.[EntityClass]
                    FROM [dbo].[{sqlType.TableName}] c 
                    INNER JOIN [dbo].[{settings.StatusTable}] s ON c.Id = s.EntityId AND c.[Version]=s.{(service is IPublishedService ? "[PublishedVersion]" : "[LatestVersion]")} AND s.[Deleted] = 0
                    INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                    WHERE c.[{field}] IS NOT NULL {additionalCriteria}{searchCriteria}
                    ORDER BY c.[{field}] ASC
                    ";
                using (var reader = new DataReader(sql, settings.ConnectionString))
                {
                    await reader.ExecuteAsync();
                    while (reader.Read())
                    {
                        // One table can hold rows of several classes. This maps the stored class
                        // name back to a registered type and keeps only rows of the requested type
                        // or a subclass. Rows whose class is not registered are skipped.
                        var entityType = Types.Select(t => t.Type).FirstOrDefault(t => t.Name == reader.GetValue<string>("EntityClass"));
                        if (entityType != null && (entityType == type || entityType.IsSubclassOf(type)))
                        {
                            var value = await GetTypeValue(reader.GetValue<T>(field), propertyType);
                            if (value != null)
                            {
                                // For arrays, the SQL LIKE matched the stored value as a whole, so
                                // each element is checked again against search, ignoring case. For
                                // example, elements "Red" and "Blue" with search "re" keep only
                                // "Red".
                                if (value.GetType().IsArray)
                                {
                                    foreach(T val in ((System.Collections.IEnumerable)value))
                                    {
                                        // Deduplication is needed here because DISTINCT applies to
                                        // the value and class pair, and array elements can repeat
                                        // across rows. The Any check scans the list, so its cost
                                        // grows with the number of values found.
                                        if(!values.Any(v => v.Value.Equals(val)))
                                        {
                                            if(!Strings.HasValue(search) || val.ToString().ToLower().Contains(search.ToLower()))
                                            {
                                                values.Add(new UniqueValue<T>
                                                {
                                                    Value = val
                                                });
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The same value stored under two entity classes arrives as
                                    // two rows despite DISTINCT, so the repeat is dropped here.
                                    if (!values.Any(v => v.Value.Equals(value)))
                                    {
                                        values.Add(new UniqueValue<T>
                                        {
                                            Value = (T)value
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return values;
        }

        public async Task RegenerateUrlMap()
        {
            var sql = $@"
                SELECT s.[EntityId], s.[Url]
                FROM [dbo].[{settings.StatusTable}] s 
                WHERE s.[Url] IS NOT NULL AND s.[Url] != ''
                ";
            using (var reader = new DataReader(sql, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
                // A new dictionary replaces the old one before filling, so entities that no longer
                // have a URL drop out of the map.
                UrlMap = new Dictionary<Guid, string>();
                while (reader.Read())
                {
                    // Add throws on a repeated EntityId, so the status table must hold at most one
                    // row with a URL per entity.
                    UrlMap.Add(Guid.Parse(reader["EntityId"]), reader["Url"]);
                }
            }
        }

        /// <summary>
        /// Deletes the stored data of each given type in one batch, then removes relationship and
        /// activity-log rows whose entities are no longer in the status table. Types without a
        /// matching SQL type are skipped. The cleanup runs even when no types are passed.
        /// </summary>
        public async Task ClearData(params Type[] types)
        {
            StringBuilder sql = new StringBuilder();
            foreach(var type in types)
            {
                // Types marked SystemObject are looked up among system SQL types, and other types
                // among data types.
                var isSystem = type.GetCustomAttribute<SystemObject>() != null;
                var sqlType = SqlTypes(isSystem ? SqlTypeMode.System : SqlTypeMode.Data).FirstOrDefault(t => type == t.Type || type.IsSubclassOf(t.Type));
                // When the type is the table's own type, every class in that table is deleted. For
                // a subclass, the EntityClass filter limits the delete to that class, so clearing
                // a subclass leaves its base-class rows in place.
                var all = sqlType?.Type == type;
                if (sqlType != null)
                {
                    if(isSystem)
                    {
                        // System tables are not joined to status rows here, so the whole table is
                        // emptied.
                        sql.Append($"DELETE FROM [dbo].[{sqlType.TableName}];");
                    }
                    else
                    {
                        // Content rows are deleted before status rows because the content delete
                        // finds its rows through the status join. In the reverse order, no content
                        // row would match.
                        sql.Append($@"
                            DELETE c 
                            FROM [dbo].[{sqlType.TableName}] c
                            INNER JOIN [dbo].[{settings.StatusTable}] s ON c.[Id] = s.[EntityId]
                            INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                            WHERE et.[EntityTypeName]={await GetSqlStringValue(sqlType.TableName, true)} {(all ? "" : "AND et.[EntityClass] = '" + type.Name + "'")};
                            
                            DELETE s 
                            FROM [dbo].[{settings.StatusTable}] s
                            INNER JOIN [dbo].[{settings.EntityLookupTable}] et ON s.[EntityTypeId] = et.[EntityTypeId]
                            WHERE et.[EntityTypeName]={await GetSqlStringValue(sqlType.TableName, true)} {(all ? "" : "AND et.[EntityClass] = '" + type.Name + "'")};
                            ");
                    }
                }
            }
            // This is appended last so that it runs after the status rows above are gone, which is
            // when the NOT IN checks find the orphaned rows.
            sql.Append($@"
                DELETE FROM [dbo].[{settings.RelationshipTable}] WHERE [ParentId] NOT IN (SELECT EntityId FROM [dbo].[{settings.StatusTable}]) OR ChildId NOT IN (SELECT [EntityId] FROM [dbo].[{settings.StatusTable}]);
                DELETE FROM [dbo].[{settings.ActivityLogTable}] WHERE [EntityId] NOT IN (SELECT EntityId FROM [dbo].[{settings.StatusTable}]);
                ");
            using (var reader = new DataReader(sql.ToString(), settings.ConnectionString))
            {
                await reader.ExecuteAsync();
            }
        }

        /// <summary>
        /// Sets LastRefresh to the current UTC time on the row whose ReportType equals the type's
        /// short name. If no row matches, nothing changes.
        /// </summary>
        public async Task UpdateLastReportTime(Type reportType)
        {
            var sql = $@"
                UPDATE [dbo].[{settings.ReportTable}]
                SET [LastRefresh] = {await GetSqlStringValue(DateTime.UtcNow, true)}
                WHERE [ReportType] = {await GetSqlStringValue(reportType.Name, true)}
                ";
            using (var reader = new DataReader(sql, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
            }
        }

        public async Task<EntityList<ReportTime>> GetReportGenerationTimes()
        {
            EntityList<ReportTime> reportTimes = new EntityList<ReportTime>();
            var sql = $"SELECT * FROM [dbo].[{settings.ReportTable}]";
            using (var reader = new DataReader(sql, settings.ConnectionString))
            {
                await reader.ExecuteAsync();
                while (reader.Read())
                {
                    reportTimes.Add(new ReportTime
                    {
                        ReportType = reader.GetValue<string>("ReportType"),
                        LastRefresh = reader.IsNullOrEmpty("LastRefresh") ? null : reader.GetValue<DateTime>("LastRefresh")
                    });
                }
            }
            return reportTimes;
        }
    }
}
