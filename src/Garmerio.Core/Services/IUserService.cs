/*
 * Extends the user data and CRUD contract with authentication by username and password or by
 * token, token verification and lookup by email; the matching ISqlService methods take an extra
 * ICRUDService argument.
 */
using Garmerio.Core.Models;
using System;
using System.Threading.Tasks;

namespace Garmerio.Core.Services
{
    public interface IUserService: IDataService<User>, ICRUDService
    {
        Task<AuthResult<T>> Authenticate<T>(string username, string password, bool external = false) where T : User, new();
        Task<AuthResult<T>> AuthenticateWithToken<T>(Guid token, bool external = false) where T : User, new();
        Task<T> VerifyToken<T>(Guid token, bool loadUser = true) where T : User, new();
        Task<T> GetByEmail<T>(string email) where T : User, new();
    }
}
