using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Example
{
    public class Page : Content
    {
        public string Body { get; set; }
        public EntityList<Page> Children { get; set; }
    }

    public class Photo : Media
    {
    }

    public class Member : User
    {
    }

    public class SiteSettings : Setting
    {
        public string Title { get; set; } = "Example site";
    }

    public static class Program
    {
        public static async Task Main()
        {
            // no SQL Server here: the stand-in runs the library's T-SQL on a SQLite file
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlServerStandIn.SqlServerStandInFactory.Instance);

            var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
            // the example starts from an empty database each run
            File.Delete("example.db");

            using IWebHost host = new WebHostBuilder()
                .UseKestrel()
                .UseUrls($"http://127.0.0.1:{configuration["Port"]}")
                .ConfigureServices(SettingsService.ConfigureServices)
                .Configure(app => app.ApplicationServices.GetRequiredService<ISettingsService>().Configure(app, configuration))
                .Build();
            await host.StartAsync();
            host.Services.GetRequiredService<ISettingsService>().CheckMediaUrlTemplate(host);

            var sql = host.Services.GetRequiredService<ISqlService>();
            sql.SetTypes(new[] { typeof(Page), typeof(Photo), typeof(Member), typeof(SiteSettings) });
            await sql.CreateObjects();
            var entities = host.Services.GetRequiredService<IEntityService>();
            await sql.GenerateDefaultSettings(entities);
            // Title prints "Example site" when the stored SiteSettings keeps the value of its
            // property initializer.
            Console.WriteLine($"Settings: {(await entities.GetSetting<SiteSettings>()).Title}");

            // a page with a child page, published
            var content = host.Services.GetRequiredService<IContentService>();
            var home = await content.Create<Page>();
            home.Name = "Home";
            home.Slug = "home";
            var about = await content.Create<Page>();
            about.Name = "About us";
            about.Slug = "about-us";
            about.Body = "Who we are.";
            home.Children.Add(about);
            // about is never saved or published by itself; it reaches the store only as an item of
            // home.Children.
            await content.Save(home, levels: 1);
            await content.Publish(home, includeDescendants: true);

            var published = host.Services.GetRequiredService<IPublishedContentService>();
            // The URL joins the two slugs set above. If no id is found, id.Value throws
            // InvalidOperationException.
            Guid? id = await published.GetIdByUrl("/home/about-us");
            var found = await published.GetById<Page>(id.Value);
            Console.WriteLine($"/home/about-us: {found.Name}: {found.Body}");
            // Sorted by Name ascending, the two pages print as "About us, Home". PageSize keeps
            // its default of 10.
            var pages = await published.GetAll<Page>(listSettings: new ListSettings { Sort = "Name", SortAsc = true });
            Console.WriteLine($"Pages ({pages.TotalResults}): {string.Join(", ", pages.Content.Select(p => p.Name))}");

            // an image
            var media = host.Services.GetRequiredService<IMediaService>();
            using (var image = new Image<Rgba32>(64, 48))
            using (var stream = new MemoryStream())
            {
                image.SaveAsPng(stream);
                var photo = new Photo { Filename = "photo.png", FileData = stream.ToArray() };
                await media.Save(photo);
                // photo.Id.Value throws if Save leaves Id null. The image read back is disposed at
                // the end of this using declaration.
                using var saved = await media.GetImageById(photo.Id.Value);
                Console.WriteLine($"Photo: {photo.Url}, {photo.MimeType}, {saved.Width}x{saved.Height}");
            }

            // a user signs in
            var users = host.Services.GetRequiredService<IUserService>();
            var member = await users.Create<Member>();
            member.Username = "ada";
            member.Email = "ada@example.com";
            member.Password = "correct horse";
            await users.Save(member);
            var signIn = await users.Authenticate<Member>("ada", "correct horse");
            Console.WriteLine($"Signed in: {signIn.User?.Username}, token until {signIn.AccessToken?.Expiration:u}");

            await host.StopAsync();
        }
    }
}
