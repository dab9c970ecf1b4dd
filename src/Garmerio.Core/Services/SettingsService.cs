/*
 * Holds the application settings and the dependency-injection registrations for the core services.
 * ConfigureServices registers each service, this settings class included, as a singleton, so
 * MediaService and the other consumers share one SettingsService instance. Configure fills the
 * values that come from configuration, and CheckMediaUrlTemplate can afterwards supply a default
 * media URL from the host's HTTPS address. The table names, prefixes and MediaDirectory keep their
 * defaults unless a caller assigns them.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Halide;
using System.Linq;

namespace Garmerio.Core.Services
{
    public class SettingsService : ISettingsService
    {

        public static void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IContentService, ContentService>();
            services.AddSingleton<IPublishedContentService, PublishedContentService>();
            services.AddSingleton<IMediaService, MediaService>();
            services.AddSingleton<IUserService, UserService>();
            services.AddSingleton<IRoleService, RoleService>();

            services.AddSingleton<IEntityService, EntityService>();
            services.AddSingleton<IPublishedEntityService, PublishedEntityService>();

            services.AddSingleton<ISettingsService, SettingsService>();

            services.AddSingleton<ISqlService, SqlService>();
            services.AddSingleton<ICacheService, CacheService>();
        }

        /// <summary>
        /// Reads Core:MediaUrlTemplate, Core:RichtextMediaUrlTemplate, ConnectionStrings:Main and
        /// Security:HMAC128ByteKey; a missing string key leaves that property null. It must run on
        /// the container's singleton, or the instance the other services hold keeps these values
        /// unset.
        /// </summary>
        public void Configure(IApplicationBuilder app, IConfiguration configuration)
        {
            MediaUrlTemplate = configuration.GetSection("Core").GetValue<string>("MediaUrlTemplate");
            RichtextMediaUrlTemplate = configuration.GetSection("Core").GetValue<string>("RichtextMediaUrlTemplate");
            ConnectionString = configuration.GetSection("ConnectionStrings").GetValue<string>("Main");
            HMAC128ByteKey = Halide.Secrets.ByteArrayFromString(configuration.GetSection("Security").GetValue<string>("HMAC128ByteKey"));
        }

        /// <summary>
        /// Fills MediaUrlTemplate only when configuration left it empty. It uses the first server
        /// address whose scheme is https, so an address A gives A + /api/media/{id}. With no HTTPS
        /// binding the template stays empty.
        /// </summary>
        public void CheckMediaUrlTemplate(IWebHost host)
        {
            if (string.IsNullOrEmpty(MediaUrlTemplate))
            {
                string httpsAddress = host.ServerFeatures.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>().Addresses.Where(a => a.ToLower().StartsWith("https")).FirstOrDefault();
                if (!string.IsNullOrEmpty(httpsAddress))
                {
                    MediaUrlTemplate = httpsAddress + "/api/media/{id}";
                }
            }
        }

        public string ConnectionString { get; set; }

        public string MediaUrlTemplate { get; set; }
        public string RichtextMediaUrlTemplate { get; set; }

        public byte[] HMAC128ByteKey { get; set; }

        public string TablePrefix { get; set; } = "csc_";
        public string SystemTablePrefix { get; set; } = "cs__";
        public string ReportTablePrefix { get; set; } = "csr_";

        public string RelationshipTable { get; set; } = "cs__Relationship";
        public string StatusTable { get; set; } = "cs__Status";
        public string EntityLookupTable { get; set; } = "cs__EntityType";
        public string ActivityLogTable { get; set; } = "cs__ActivityLog";
        public string TokenTable { get; set; } = "cs__AccessToken";
        public string ReportTable { get; set; } = "cs__Report";

        public string TempTableSuffix { get; set; } = "_temp";

        public char DataArrayDelimiter { get; set; } = '|';

        /// <summary>
        /// Folder name under the application root where MediaService stores each media folder.
        /// </summary>
        public string MediaDirectory { get; set; } = "media";

    }
}
