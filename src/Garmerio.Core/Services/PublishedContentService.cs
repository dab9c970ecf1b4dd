/*
 * Exposes ContentService under IPublishedContentService without adding behaviour; the constructor
 * only passes the cache and SQL services to the base.
 */
using Garmerio.Core.Models;
using Halide;

namespace Garmerio.Core.Services
{
    public class PublishedContentService : ContentService, IPublishedContentService
    {
        public PublishedContentService(ICacheService cacheService, ISqlService sql) : base(cacheService, sql)
        {
        }
    }
}
