/*
 * Builds one T-SQL batch that upserts the status row for an entity. It counts rows with the
 * entity's id into @count, then updates that row if one exists and inserts one otherwise. Every
 * value is written inline through GetSqlStringValue. @count is never declared here, so the
 * caller's script must declare it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Garmerio.Core.Models;
using Halide;

namespace Garmerio.Core.Services
{
    public partial class SqlService : ISqlService
    {
        private async Task<string> GetStatusUpdateScript(DataEntity entity)
        {
            var sql = new StringBuilder();
            // For any entity that isn't Content, this is null, so the slug passed on is null.
            var content = entity as Content;
            sql.Append($@"SELECT @count = COUNT(*) FROM [dbo].[{settings.StatusTable}] WHERE [EntityId]={await GetSqlStringValue(entity.Id, true)};");
            sql.Append("IF (@count > 0) BEGIN ");
            // Content keeps its stored PublishedVersion; other entities count as published at
            // their current version. Name is read by reflection, and types without a Name property
            // write the literal null.
            sql.Append($@"
                UPDATE [dbo].[{settings.StatusTable}] SET 
                    [PublishedVersion]={(entity is Content ? "[PublishedVersion]" : await GetSqlStringValue(entity.Version, true))},
                    [LatestVersion]={await GetSqlStringValue(entity.Version, true)},
                    [LatestSlug]={await GetSqlStringValue(content?.Slug, true)},
                    [LatestName]={(entity.GetType().GetProperty("Name") != null ? await GetSqlStringValue(entity.GetType().GetProperty("Name").GetValue(entity), true) : "null")},
                    [Deleted]={await GetSqlStringValue(entity.Deleted, true)}
                WHERE
                    [EntityId]={await GetSqlStringValue(entity.Id, true)};
                ");
            sql.Append("END ELSE BEGIN ");
            // The type id comes from the lookup row matching the runtime class name. If no row
            // matches, nothing is inserted. Content starts with a null PublishedVersion.
            sql.Append($@"
                INSERT INTO [dbo].[{settings.StatusTable}] ([EntityId], [EntityTypeId], [PublishedVersion], [LatestVersion], [LatestSlug], [LatestName], [Deleted])
                SELECT TOP 1
                {await GetSqlStringValue(entity.Id, true)}, et.[EntityTypeId], {await GetSqlStringValue(entity is Content ? null : entity.Version, true)}, {await GetSqlStringValue(entity.Version, true)}, {await GetSqlStringValue(content?.Slug, true)}, {(entity.GetType().GetProperty("Name") != null ? await GetSqlStringValue(entity.GetType().GetProperty("Name").GetValue(entity), true) : "null")}, {await GetSqlStringValue(entity.Deleted, true)} 
                FROM [dbo].[{settings.EntityLookupTable}] et
                WHERE et.[EntityClass]='{entity.GetType().Name}';
                ");
            sql.Append("END; ");
            return sql.ToString();
        }
    }
}
