using Garmerio.Core.Models;
using Halide;

namespace Garmerio.Core.Services
{
    public class PublishedContentService : ContentService, IPublishedContentService
    {
        public PublishedContentService(ICacheService CacheService, ISqlService sql) : base(CacheService, sql)
        {
        }
    }
}
