/*
 * Extends the role data and CRUD contract with a lookup of the roles for a token.
 */
using Garmerio.Core.Models;
using System;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
    public interface IRoleService : IDataService<Role>, ICRUDService
    {
        Task<EntityList<T>> GetRolesForToken<T>(Guid token) where T: Role, new();
    }
}
