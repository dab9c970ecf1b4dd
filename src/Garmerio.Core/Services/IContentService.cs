/*
 * Extends the data service for Content with publish and unpublish operations. Each accepts an
 * entity or its id, can include descendants, and takes an optional user id.
 */
using Garmerio.Core.Models;
using Halide;
using System;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
    public interface IContentService : IDataService<Content>
    {
        Task Publish(DataEntity entity, bool includeDescendants = false, Guid? userId = null);
        Task Publish(Guid id, bool includeDescendants = false, Guid? userId = null);
        Task Unpublish(DataEntity entity, bool includeDescendants = false, Guid? userId = null);
        Task Unpublish(Guid id, bool includeDescendants = false, Guid? userId = null);
    }
}
