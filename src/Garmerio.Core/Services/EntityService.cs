/*
 * Concrete data service bound to DataEntity, so its generic methods accept any entity type.
 */
using Garmerio.Core.Models;
using Halide;

namespace Garmerio.Core.Services
{
    public class EntityService : DataService<DataEntity>, IEntityService
    {
        public EntityService(ICacheService cacheService, ISqlService sql) : base(cacheService, sql)
        {

        }
    }
}
