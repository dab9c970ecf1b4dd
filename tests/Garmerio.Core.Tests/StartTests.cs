/*
 * Checks that the fixture resolves each service interface to its concrete class and that
 * SettingsService reads its values from configuration. Host is a minimal web host that reports
 * only server addresses, which is all CheckMediaUrlTemplate needs to pick an HTTPS address when no
 * media URL template is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Garmerio.Core.Tests
{
    public class StartTests : IClassFixture<Database>
    {
        private readonly Database db;

        public StartTests(Database db)
        {
            this.db = db;
        }

        [Fact]
        public void ConfigureGivesEveryServiceAndReadsTheConfiguration()
        {
            Assert.IsType<ContentService>(db.Get<IContentService>());
            Assert.IsType<PublishedContentService>(db.Get<IPublishedContentService>());
            Assert.IsType<MediaService>(db.Get<IMediaService>());
            Assert.IsType<UserService>(db.Get<IUserService>());
            Assert.IsType<RoleService>(db.Get<IRoleService>());
            Assert.IsType<EntityService>(db.Get<IEntityService>());
            Assert.IsType<PublishedEntityService>(db.Get<IPublishedEntityService>());
            Assert.IsType<SqlService>(db.Get<ISqlService>());
            // The connection string comes from the ConnectionStrings:Main key of the fixture's
            // configuration.
            Assert.Equal(db.Configuration["ConnectionStrings:Main"], db.Get<ISettingsService>().ConnectionString);

            var settings = new SettingsService();
            // Configure gets null for its first argument and an in-memory configuration; the Core
            // and Security keys fill the matching settings, and the key text becomes the bytes
            // asserted below.
            settings.Configure(null, new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:Main"] = "Data Source=main.db",
                ["Core:MediaUrlTemplate"] = "/files/{id}",
                ["Core:RichtextMediaUrlTemplate"] = "/rich/{id}",
                ["Security:HMAC128ByteKey"] = "AQID"
            }).Build());
            Assert.Equal(("Data Source=main.db", "/files/{id}", "/rich/{id}"), (settings.ConnectionString, settings.MediaUrlTemplate, settings.RichtextMediaUrlTemplate));
            Assert.Equal(new byte[] { 1, 2, 3 }, settings.HMAC128ByteKey);
        }

        /// <summary>
        /// Every member does nothing except ServerFeatures, which holds the given addresses;
        /// Services is null.
        /// </summary>
        private class Host : IWebHost
        {
            public Host(params string[] addresses)
            {
                var feature = new ServerAddressesFeature();
                foreach (var address in addresses)
                    feature.Addresses.Add(address);
                ServerFeatures.Set<IServerAddressesFeature>(feature);
            }
            public IFeatureCollection ServerFeatures { get; } = new FeatureCollection();
            public IServiceProvider Services => null;
            public void Start() { }
            public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
            public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
            public void Dispose() { }
        }

        [Fact]
        public void CheckMediaUrlTemplateTakesTheHttpsAddressOnlyWhenNoneIsSet()
        {
            var settings = new SettingsService();
            // With only an HTTP address the template stays unset.
            settings.CheckMediaUrlTemplate(new Host("http://127.0.0.1:5000"));
            Assert.Null(settings.MediaUrlTemplate);
            settings.CheckMediaUrlTemplate(new Host("http://127.0.0.1:5000", "https://127.0.0.1:5001"));
            // The HTTPS address is chosen, with /api/media/{id} appended.
            Assert.Equal("https://127.0.0.1:5001/api/media/{id}", settings.MediaUrlTemplate);
            settings.CheckMediaUrlTemplate(new Host("https://other:1"));
            // Once a template is set, a later host's address does not replace it.
            Assert.Equal("https://127.0.0.1:5001/api/media/{id}", settings.MediaUrlTemplate);
        }
    }
}
