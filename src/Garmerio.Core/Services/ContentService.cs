/*
 * Adds publish and unpublish to the shared data service for Content, with each overload forwarding
 * the id, the descendants flag and the acting user straight to the SQL service. It keeps its own
 * SQL reference because the base class holds its copy privately.
 */
using System;
using System.Threading.Tasks;
using Garmerio.Core.Models;

namespace Garmerio.Core.Services
{
    public class ContentService : DataService<Content>, IContentService
    {
        private readonly ISqlService sql;

        public ContentService(Halide.ICacheService cacheService, ISqlService sql) : base(cacheService, sql)
        {
            this.sql = sql;
        }

        /// <summary>
        /// The entity overloads read Id.Value, so the entity must already have an id, as it does
        /// after Save.
        /// </summary>
        public async Task Publish(DataEntity entity, bool includeDescendants = false, Guid? userId = null)
        {
            await sql.PublishEntity(entity.Id.Value, includeDescendants, userId);
        }

        public async Task Publish(Guid id, bool includeDescendants = false, Guid? userId = null)
        {
            await sql.PublishEntity(id, includeDescendants, userId);
        }

        public async Task Unpublish(DataEntity entity, bool includeDescendants = false, Guid? userId = null)
        {
            await sql.UnpublishEntity(entity.Id.Value, includeDescendants, userId);
        }

        public async Task Unpublish(Guid id, bool includeDescendants = false, Guid? userId = null)
        {
            await sql.UnpublishEntity(id, includeDescendants, userId);
        }
    }
}
