/*
 * Declares the list reads that IDataService inherits: an entity list looked up by id, and the
 * children linked under a parent's version and property.
 */
using Garmerio.Core.Models;
using Halide;
using System;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
    public interface ICRUDService
    {
        Task<EntityList<T>> GetListById<T>(Guid id) where T : DataEntity, new();
        Task<EntityList<T>> GetChildren<T>(Guid parentId, Guid parentVersion, string parentProperty, int levels = 0, bool showDeleted = false) where T : DataEntity, new();
    }
}
