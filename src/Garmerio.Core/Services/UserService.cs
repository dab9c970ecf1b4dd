/*
 * Specializes the generic data service for User, adding login by credentials or by token, token
 * verification and lookup by email. Authentication and verification are handed to the SQL service
 * with this service passed along. Email lookup lists users through the inherited GetAll.
 */
using Garmerio.Core.Models;
using Halide;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace Garmerio.Core.Services
{
    public class UserService : DataService<User>, IUserService
    {
        private ISqlService sql;
        
        /// <summary>
        /// The SQL service goes to the base class and is also kept here for the authentication
        /// calls.
        /// </summary>
        public UserService(ICacheService cacheService, ISqlService sql) : base(cacheService, sql) { this.sql = sql; }
        
        /// <summary>
        /// The token argument is null here, while the token overload passes null username and
        /// password instead.
        /// </summary>
        public async Task<AuthResult<T>> Authenticate<T>(string username, string password, bool external = false) where T : User, new() => await sql.Authenticate<T>(this, username, password, null, external);
        
        public async Task<AuthResult<T>> AuthenticateWithToken<T>(Guid token, bool external = false) where T : User, new() => await sql.Authenticate<T>(this, null, null, token, external);

       
        public async Task<T> VerifyToken<T>(Guid token, bool loadUser = true) where T : User, new() => await sql.VerifyToken<T>(token, this, loadUser);
        
        /// <summary>
        /// Loads the whole list of T, compares emails case-insensitively in memory and returns null
        /// when none match.
        /// </summary>
        public async Task<T> GetByEmail<T>(string email) where T : User, new() => (await GetAll<T>()).Content.Where(e => e.Email.ToLower() == email.ToLower()).FirstOrDefault();

    }
}
