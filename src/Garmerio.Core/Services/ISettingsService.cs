/*
 * Exposes application settings: a connection string, table names and prefixes, a data array
 * delimiter, the media directory, media URL templates and an HMAC key. Every one has a public
 * setter. Configure and CheckMediaUrlTemplate hooks take the ASP.NET Core application builder,
 * configuration and web host.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace Garmerio.Core.Services
{
    public interface ISettingsService
    {
        void Configure(IApplicationBuilder app, IConfiguration configuration);
        void CheckMediaUrlTemplate(IWebHost host);
        string ConnectionString { get; set; }
        string TablePrefix { get; set; }
        string SystemTablePrefix { get; set; }
        string ReportTablePrefix { get; set; }
        string RelationshipTable { get; set; }
        string StatusTable { get; set; }
        string EntityLookupTable { get; set; }
        string ActivityLogTable { get; set; }
        string TokenTable { get; set; }
        string ReportTable { get; set; }
        string TempTableSuffix { get; set; }
        char DataArrayDelimiter {get; set;}
        string MediaDirectory { get; set; }
        string MediaUrlTemplate { get; set; }
        string RichtextMediaUrlTemplate { get; set; }
        byte[] HMAC128ByteKey { get; set; }
    }
}
