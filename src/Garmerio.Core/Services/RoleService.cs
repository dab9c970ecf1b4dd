/*
 * Role data service with one extra query: GetRolesForToken passes the token, together with this
 * service, to the SQL service and returns the EntityList of T that the SQL service builds.
 */
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Halide;
using System;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
    public class RoleService : DataService<Role>, IRoleService
    {
        private ISqlService sql;

        public RoleService(ICacheService cacheService, ISqlService sql) : base(cacheService, sql)
        {
            this.sql = sql;
        }

        public async Task<EntityList<T>> GetRolesForToken<T>(Guid token) where T : Role, new()
        {
            return await sql.GetRolesForToken<T>(token, this);
        }
    }
}
