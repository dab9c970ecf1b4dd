/*
 * Builds a service provider the way a host would, points its connection string at a new temporary
 * database file, and registers the test entity and report types before creating their database
 * objects. Tests reach services through Get and the shortcut properties. Rows reads stored values
 * directly for checks. Dispose releases the provider and then deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Garmerio.Core.Tests
{
    // The services as a host builds them, over the SQL Server stand-in on a new database file, with the test model types registered
    public class Database : IDisposable
    {
        /// <summary>
        /// Public so tests can use the same value the configuration holds under
        /// Security:HMAC128ByteKey.
        /// </summary>
        public static readonly string Key = Convert.ToBase64String(new byte[128]);

        /// <summary>
        /// A new GUID in the name gives each Database instance its own file, so a fixture starts
        /// from an empty store.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "garmerio-" + Guid.NewGuid().ToString("N") + ".db");

        public Database()
        {
            // Registered before the services are built, so a lookup by the name
            // System.Data.SqlClient gets SqlServerStandInFactory.
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlServerStandIn.SqlServerStandInFactory.Instance);
            Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:Main"] = "Data Source=" + file,
                ["Security:HMAC128ByteKey"] = Key
            }).Build();
            var services = new ServiceCollection();
            SettingsService.ConfigureServices(services);
            Services = services.BuildServiceProvider();
            // Configure takes the built provider, so it has to come after BuildServiceProvider,
            // and the SQL calls below run after it.
            Get<ISettingsService>().Configure(new ApplicationBuilder(Services), Configuration);
            // every entity class of the tests' own namespace
            Sql.SetTypes(typeof(Database).Assembly.GetTypes().Where(t => t.Namespace == typeof(Database).Namespace && t.IsSubclassOf(typeof(DataEntity))).ToArray());
            Sql.SetReportTypes(new[] { typeof(PageViews) });
            // Blocks on the task because a constructor cannot await, and the tables must exist
            // before the first test runs.
            Sql.CreateObjects().GetAwaiter().GetResult();
        }

        public IConfiguration Configuration { get; }
        public ServiceProvider Services { get; }
        public ISqlService Sql => Get<ISqlService>();
        public IContentService Content => Get<IContentService>();
        public IPublishedContentService Published => Get<IPublishedContentService>();

        public T Get<T>() => Services.GetRequiredService<T>();

        // the rows a query gives, each as its values joined by '|'
        public async Task<List<string>> Rows(string sql)
        {
            var rows = new List<string>();
            using var reader = new DataReader(sql, Get<ISettingsService>().ConnectionString);
            await reader.ExecuteAsync();
            while (reader.Read())
                rows.Add(string.Join("|", reader.GetColumns().Values.Select(v => v is DBNull ? "null" : Convert.ToString(v))));
            return rows;
        }

        public void Dispose()
        {
            Services.Dispose();
            File.Delete(file);
        }
    }
}
