/*
 * Covers sign-in, access tokens, role lookup by token and email or username checks; each test
 * makes its own member through NewMember with unique names, so tests on the shared fixture do not
 * interfere. Authenticate returns a result holding a user and a token, both null when refused.
 * That token then serves AuthenticateWithToken, VerifyToken and GetRolesForToken until its
 * expiration passes. A few checks read the user and token tables directly, with SQL built from the
 * table names in settings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using Xunit;

namespace Garmerio.Core.Tests
{
    /// <summary>
    /// A second user type, used to show that sign-in and email checks are limited to the requested
    /// type.
    /// </summary>
    public class UserTestsAdmin : User
    {
    }

    public class UserTests : IClassFixture<Database>
    {
        private readonly Database db;
        private IUserService Users => db.Get<IUserService>();
        private ISettingsService Settings => db.Get<ISettingsService>();

        public UserTests(Database db)
        {
            this.db = db;
        }

        private async Task<Member> NewMember(string password = "secret", Editor role = null)
        {
            // A Guid in N form makes each username unique; the email reuses it with mixed case in
            // the domain, and the lookups below still match it in upper case.
            var name = "u" + Guid.NewGuid().ToString("N");
            var member = await Users.Create<Member>();
            member.Username = name;
            member.Email = name + "@Example.com";
            member.Password = password;
            // The role is added before the first save, so it is stored with the member.
            if (role != null)
                member.Roles.Add(role);
            await Users.Save(member);
            return member;
        }

        /// <summary>
        /// Returns the first row's value or null; it also runs an UPDATE below, where no row comes
        /// back.
        /// </summary>
        private async Task<string> Scalar(string sql) => (await db.Rows(sql)).FirstOrDefault();

        [Fact]
        public async Task SignInGivesTheUserAndANewToken()
        {
            var member = await NewMember();
            // The username is matched regardless of case.
            var result = await Users.Authenticate<Member>(member.Username.ToUpper(), "secret");

            Assert.Equal(member.Id, result.User.Id);
            Assert.Equal(member.Username, result.User.Username);
            // The returned user has no password set.
            Assert.Null(result.User.Password);
            // The token expires between 23 hours and one day from now.
            Assert.InRange(result.AccessToken.Expiration, DateTime.UtcNow.AddHours(23), DateTime.UtcNow.AddDays(1));
            // The password column holds the hash the test computes with ToHash, not the plain
            // text.
            Assert.Equal("secret".ToHash(new byte[128]), await Scalar($"SELECT [Password] [Value] FROM [dbo].[{Settings.TablePrefix}User] WHERE [Id]='{member.Id}'"));
            Assert.Equal(member.Id.ToString(), await Scalar($"SELECT [UserId] [Value] FROM [dbo].[{Settings.TokenTable}] WHERE [Token]='{result.AccessToken.Token}'"));
        }

        [Fact]
        public async Task SignInIsRefusedForWrongInputAndExternalNeedsNoPassword()
        {
            var member = await NewMember();
            var deleted = await NewMember();
            var deletedToken = (await Users.Authenticate<Member>(deleted.Username, "secret")).AccessToken.Token;
            await Users.Delete(deleted);
            Assert.Null((await Users.AuthenticateWithToken<Member>(deletedToken)).User);

            // Each pair is refused with no user and no token: a wrong password, an unknown name, a
            // deleted user, an empty password, an empty name and a null password.
            foreach (var (username, password) in new[] { (member.Username, "wrong"), ("nobody" + member.Username, "secret"), (deleted.Username, "secret"), (member.Username, ""), ("", "secret"), (member.Username, null) })
            {
                var refused = await Users.Authenticate<Member>(username, password);
                Assert.Null(refused.User);
                Assert.Null(refused.AccessToken);
            }
            // The right credentials are refused when another user type is requested.
            Assert.Null((await Users.Authenticate<UserTestsAdmin>(member.Username, "secret")).User);

            var loaded = await Users.GetById<Member>(member.Id.Value);
            Assert.Null(loaded.Password);
            loaded.Email = "new" + member.Email;
            // Saving a loaded user whose password is null keeps the stored one, so the old
            // password still signs in.
            await Users.Save(loaded);
            Assert.Equal(loaded.Email, (await Users.Authenticate<Member>(member.Username, "secret")).User.Email);

            // External sign-in skips the password check but still refuses a deleted user.
            var external = await Users.Authenticate<Member>(member.Username, null, external: true);
            Assert.Equal(member.Id, external.User.Id);
            Assert.Null((await Users.Authenticate<Member>(deleted.Username, null, external: true)).User);
        }

        [Fact]
        public async Task TokensSignInUntilTheyExpireAndExpiredOnesAreCleared()
        {
            var role = new Editor { Name = "Editors " + Guid.NewGuid() };
            await db.Get<IRoleService>().Save(role);
            var member = await NewMember(role: role);
            var token = (await Users.Authenticate<Member>(member.Username, "secret")).AccessToken;

            // Signing in with a token returns that same token and expiration instead of a new one.
            var again = await Users.AuthenticateWithToken<Member>(token.Token);
            Assert.Equal(member.Id, again.User.Id);
            Assert.Equal(token.Token, again.AccessToken.Token);
            Assert.Equal(token.Expiration, again.AccessToken.Expiration);
            Assert.Equal(member.Email, (await Users.VerifyToken<Member>(token.Token)).Email);
            // With loadUser false only the id is filled in.
            var bare = await Users.VerifyToken<Member>(token.Token, loadUser: false);
            Assert.Equal(member.Id, bare.Id);
            Assert.Null(bare.Username);
            var roles = await db.Get<IRoleService>().GetRolesForToken<Editor>(token.Token);
            Assert.Equal(new[] { role.Name }, roles.Select(r => r.Name));

            var unknown = Guid.NewGuid();
            Assert.Null((await Users.AuthenticateWithToken<Member>(unknown)).User);
            Assert.Null(await Users.VerifyToken<Member>(unknown));
            Assert.Empty(await db.Get<IRoleService>().GetRolesForToken<Editor>(unknown));

            // Moving the expiration into the past makes every lookup by this token fail, roles
            // included.
            await Scalar($"UPDATE [dbo].[{Settings.TokenTable}] SET [Expiration]='2000-01-01' WHERE [Token]='{token.Token}'");
            Assert.Null((await Users.AuthenticateWithToken<Member>(token.Token)).User);
            Assert.Null(await Users.VerifyToken<Member>(token.Token, loadUser: false));
            Assert.Empty(await db.Get<IRoleService>().GetRolesForToken<Editor>(token.Token));

            // After a fresh sign-in, the expired token's row is gone.
            await Users.Authenticate<Member>(member.Username, "secret");
            Assert.Equal("0", await Scalar($"SELECT COUNT(*) [Value] FROM [dbo].[{Settings.TokenTable}] WHERE [Token]='{token.Token}'"));
        }

        [Fact]
        public async Task LookupsByEmailAndUsername()
        {
            var member = await NewMember();
            var admin = new UserTestsAdmin { Username = "a" + Guid.NewGuid().ToString("N"), Email = "a" + Guid.NewGuid().ToString("N") + "@example.com" };
            await Users.Save(admin);

            // Email lookup ignores case but otherwise needs an exact match.
            Assert.Equal(member.Id, (await Users.GetByEmail<Member>(member.Email.ToUpper())).Id);
            Assert.Null(await Users.GetByEmail<Member>("x" + member.Email));

            // EmailInUse checks only the given type, while typeof(User) covers members and admins
            // alike.
            Assert.True(await Users.EmailInUse(member.Email.ToUpper(), typeof(Member)));
            Assert.False(await Users.EmailInUse(member.Email, typeof(UserTestsAdmin)));
            Assert.True(await Users.EmailInUse(member.Email, typeof(User)));
            Assert.True(await Users.EmailInUse(admin.Email, typeof(User)));
            Assert.False(await Users.EmailInUse("x" + member.Email, typeof(User)));

            // Usernames are checked across user types and regardless of case; deleting the member
            // frees its username and email.
            Assert.True(await Users.UsernameInUse(member.Username.ToUpper()));
            Assert.True(await Users.UsernameInUse(admin.Username));
            await Users.Delete(member);
            Assert.False(await Users.UsernameInUse(member.Username));
            Assert.False(await Users.EmailInUse(member.Email, typeof(Member)));
        }
    }
}
