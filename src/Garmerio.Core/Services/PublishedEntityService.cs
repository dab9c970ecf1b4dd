/*
 * Exposes EntityService under IPublishedEntityService without adding behaviour; the constructor
 * only passes the cache and SQL services to the base.
 */
using Garmerio.Core.Models;
using Halide;

namespace Garmerio.Core.Services
{
    public class PublishedEntityService : EntityService, IPublishedEntityService
    {
        public PublishedEntityService(ICacheService cacheService, ISqlService sql) : base(cacheService, sql)
        {
        }
    }
}
