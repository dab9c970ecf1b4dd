/*
 * Builds small page trees and checks that publishing copies only the chosen items into the
 * published view, which the Published services read while Content keeps returning the latest save.
 * Tree makes a fresh root under its own slug in each test, so tests sharing the fixture get
 * separate URLs. URL lookups then resolve only through published lineage, and activity counts
 * depend on which calls carried a user id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Xunit;

namespace Garmerio.Core.Tests
{
    public class PublishTests : IClassFixture<Database>
    {
        private readonly Database db;

        public PublishTests(Database db)
        {
            this.db = db;
        }

        // root > kid > grandkid and root > sibling, with a block and a pointer to a page on the root
        private async Task<(Page root, Page kid, Page grandkid)> Tree(string slug)
        {
            var root = await db.Content.Create<Page>();
            root.Name = "Root " + slug;
            root.Slug = slug;
            var kid = new Page { Name = "Kid", Slug = "kid" };
            var grandkid = new Page { Name = "Grandkid", Slug = "grandkid" };
            root.Children.Add(kid);
            root.Children.Add(new Page { Name = "Sibling", Slug = "sibling" });
            root.Blocks.Add(new Block { Text = "block" });
            var pointed = new Page { Name = "Pointed" };
            // The pointed page is saved on its own, and publishing root later leaves it
            // unpublished.
            await db.Content.Save(pointed);
            root.Related.Add(pointed);
            await db.Content.Save(root, levels: 1);
            kid = await db.Content.GetById<Page>(kid.Id.Value);
            kid.Children.Add(grandkid);
            await db.Content.Save(kid, levels: 1);
            return (root, kid, grandkid);
        }

        [Fact]
        public async Task PublishAndUnpublish()
        {
            var user = new Member { Username = "publisher" };
            await db.Get<IUserService>().Save(user);
            var (root, kid, grandkid) = await Tree("pub");
            Assert.Null(await db.Published.GetById<Page>(root.Id.Value));

            await db.Content.Publish(root, userId: user.Id);
            var published = await db.Published.GetById<Page>(root.Id.Value);
            Assert.Equal("Root pub", published.Name);
            // block properties follow their parent; pages and pointers do not
            Assert.Equal("block", (await db.Published.GetById<Block>(root.Blocks.Single().Id.Value)).Text);
            Assert.Null(await db.Published.GetById<Page>(kid.Id.Value));
            Assert.Null(await db.Published.GetById<Page>(root.Related.Single().Id.Value));

            // the published services read the published version, the others the latest
            published.Name = "Draft";
            // Saving the published copy writes a new latest version through Content; the published
            // version stays as it was until published again.
            await db.Content.Save(published);
            Assert.Equal("Root pub", (await db.Published.GetById<Page>(root.Id.Value)).Name);
            Assert.Equal("Draft", (await db.Content.GetById<Page>(root.Id.Value)).Name);

            // With includeDescendants every page under root is published, but the Related pointer
            // target is still left out.
            await db.Content.Publish(root.Id.Value, includeDescendants: true);
            Assert.Equal("Draft", (await db.Published.GetById<Page>(root.Id.Value)).Name);
            Assert.Equal("Grandkid", (await db.Published.GetById<Page>(grandkid.Id.Value)).Name);
            Assert.Null(await db.Published.GetById<Page>(root.Related.Single().Id.Value));

            // Unpublishing a leaf leaves its parent published; unpublishing root with descendants
            // clears the whole tree.
            await db.Content.Unpublish(grandkid.Id.Value, userId: user.Id);
            Assert.Null(await db.Published.GetById<Page>(grandkid.Id.Value));
            Assert.NotNull(await db.Published.GetById<Page>(kid.Id.Value));
            await db.Content.Unpublish(root, includeDescendants: true);
            Assert.Null(await db.Published.GetById<Page>(root.Id.Value));
            Assert.Null(await db.Published.GetById<Page>(kid.Id.Value));

            // the root and its block published, the grandkid unpublished
            var activity = await db.Content.GetActivity(new List<int> { (int)ActivityType.Published, (int)ActivityType.Unpublished }, interval: ActivityInterval.None, userId: user.Id);
            Assert.Equal(3, activity.Counts.Values.Sum());
        }

        [Fact]
        public async Task UrlsFollowThePublishedLineage()
        {
            var (root, kid, grandkid) = await Tree("site");
            await db.Content.Publish(root, includeDescendants: true);
            // For the grandkid, GetRootUrl gives the path of its parent, /site/kid.
            Assert.Equal("/site/kid", await db.Content.GetRootUrl(grandkid.Id.Value));
            Assert.Equal(grandkid.Id, await db.Published.GetIdByUrl("/site/kid/grandkid"));
            Assert.Equal(kid.Id, await db.Published.GetIdByUrl("/site/kid"));
            Assert.Equal(root.Children.DataItems.Last().Id, await db.Published.GetIdByUrl("/site/sibling"));
            // URL lookup ignores case, and a child's slug alone does not match from the top.
            Assert.Equal(root.Id, await db.Published.GetIdByUrl("/SITE"));
            Assert.Null(await db.Published.GetIdByUrl("/kid"));

            // links to routes become URLs in published text
            var linking = new Page { Body = $"see /route/page/{grandkid.Id} and /route/page/{Guid.NewGuid()}" };
            await db.Content.Save(linking);
            await db.Content.Publish(linking);
            // The URL map is rebuilt before reading; the published body then has the known link
            // replaced by the page's URL while the unknown one stays, and the draft body keeps
            // both route links.
            await db.Sql.RegenerateUrlMap();
            Assert.StartsWith("see /site/kid/grandkid and /route/page/", (await db.Published.GetById<Page>(linking.Id.Value)).Body);
            Assert.StartsWith("see /route/page/", (await db.Content.GetById<Page>(linking.Id.Value)).Body);
        }

        [Fact]
        public async Task LineageAndAncestors()
        {
            var (root, kid, grandkid) = await Tree("family");
            // GetLineage runs from the ancestor down to the descendant, both included, and gives
            // null when the first argument is not below the second.
            var lineage = await db.Content.GetLineage(grandkid, root);
            Assert.Equal(new[] { root.Id, kid.Id, grandkid.Id }, lineage.Select(e => e.Id));
            Assert.Null(await db.Content.GetLineage(root, grandkid));
            // The content lineage lists ancestors from the top down and leaves out the item
            // itself, while GetAncestors lists them nearest first.
            Assert.Equal(new[] { "family", "kid" }, (await db.Content.GetContentLineage(grandkid.Id.Value)).Select(c => c.Slug));
            var ancestors = await db.Content.GetAncestors(grandkid.Id.Value);
            Assert.Equal(new[] { "Kid", "Root family" }, ancestors.Select(a => ((Content)a).Name));
        }
    }
}
