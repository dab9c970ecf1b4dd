/*
 * Marker interfaces that join the data and CRUD service contracts for entities and tag the service
 * variants that read published versions.
 */
using Garmerio.Core.Models;

namespace Garmerio.Core.Services
{
    public interface IEntityService : IDataService<DataEntity>, ICRUDService
    {
    }

    // services that read the published versions of entities
    public interface IPublishedService
    {
    }

    public interface IPublishedContentService : IContentService, IPublishedService
    {
    }

    public interface IPublishedEntityService : IEntityService, IPublishedService
    {
    }
}
