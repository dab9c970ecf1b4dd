/*
 * Tests saving and reading entities against one shared Database fixture: versions, unversioned
 * types, unique fields, child and pointer relationships, deletion, in-place field updates and
 * cloning. xUnit runs the facts of one class one after another, but all of them use the same
 * database file. So each test makes its own entities and asserts on those.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Exceptions;
using Garmerio.Core.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using Image = Garmerio.Core.Tests.Image;

namespace Garmerio.Core.Tests
{
    public class EntityTests : IClassFixture<Database>
    {
        private readonly Database db;

        public EntityTests(Database db)
        {
            this.db = db;
        }

        /// <summary>
        /// Saves the author first so it has an Id. Then it saves a page with two children, one
        /// block and a pointer to that author in a single Save with levels 1, so the children are
        /// written with the parent.
        /// </summary>
        private async Task<Page> SavedParent(string name)
        {
            var author = new Author { Name = "Ann" };
            await db.Get<IEntityService>().Save(author);
            var parent = await db.Content.Create<Page>();
            parent.Name = name;
            parent.Slug = name.ToLower();
            // SortOrder 1 and 2 fix the order One, Two that the read-back checks expect.
            parent.Children.Add(new Page { Name = "One", SortOrder = 1 });
            parent.Children.Add(new Page { Name = "Two", SortOrder = 2 });
            parent.Blocks.Add(new Block { Text = "hello" });
            parent.Authors.Add(author);
            await db.Content.Save(parent, levels: 1);
            return parent;
        }

        [Fact]
        public async Task SaveAndReadVersions()
        {
            var user = new Member { Username = "versions" };
            // Saved so its Id can be recorded as the one who saved the first version.
            await db.Get<IUserService>().Save(user);
            var page = await db.Content.Create<Page>();
            Assert.NotNull(page.Children);
            page.Name = "First";
            page.Tags = new[] { "a", "b" };
            await db.Content.Save(page, userId: user.Id);
            // Kept because the second Save changes page.Version in place, and the first version is
            // read back with it below.
            Guid? first = page.Version;
            page.Name = "Second";
            await db.Content.Save(page);

            var latest = await db.Content.GetById<Page>(page.Id.Value);
            // The latest read carries the version set by the second Save.
            Assert.Equal(("Second", page.Version), (latest.Name, latest.Version));
            Assert.Equal(new[] { "a", "b" }, latest.Tags);
            Assert.Equal("First", (await db.Content.GetById<Page>(page.Id.Value, first)).Name);
            var versions = await db.Content.GetAllVersions(page.Id.Value);
            // Versions come newest first: the second save, then the first.
            Assert.Equal(new[] { page.Version, first }, versions.Select(v => v.Version));
            // The second Save passed no userId, so its VersionSavedByUser is null while the first
            // names the user.
            Assert.Equal(new Guid?[] { null, user.Id }, versions.Select(v => v.VersionSavedByUser?.Id));
        }

        [Fact]
        public async Task DoNotVersionKeepsTheVersionAndCountsOnce()
        {
            var entities = db.Get<IEntityService>();
            var counter = new Counter { Count = 1 };
            await entities.Save(counter);
            Guid? version = counter.Version;
            counter.Count = 2;
            await entities.Save(counter);
            // Saving the Counter again leaves its Version unchanged. GetCount then finds one row,
            // not one per save.
            Assert.Equal(version, counter.Version);
            Assert.Equal(2, (await entities.GetById<Counter>(counter.Id.Value)).Count);
            Assert.Equal(1, await entities.GetCount<Counter>());
        }

        [Fact]
        public async Task UniqueFieldsClashWithinTheClassAndGloballyAcrossClasses()
        {
            var page = new Page { Code = "unique", Key = "global" };
            await db.Content.Save(page);
            // Saving the same page twice does not clash with its own unique values.
            await db.Content.Save(page);
            // Code clashes with another Page but not, on the next line, with an Article. Key
            // clashes across classes.
            await Assert.ThrowsAsync<UniqueFieldConflictException>(() => db.Content.Save(new Page { Code = "unique" }));
            await db.Content.Save(new Article { Code = "unique" });
            await Assert.ThrowsAsync<UniqueFieldConflictException>(() => db.Content.Save(new Article { Key = "global" }));
            // A page with neither unique field set still saves.
            await db.Content.Save(new Page());
        }

        [Fact]
        public async Task ChildrenPropertiesAndPointersAreSavedAndRead()
        {
            var parent = await SavedParent("Family");
            var author = parent.Authors.Single();
            // Taken from the saved parent so the pointer read below can be checked to give this
            // same author version.
            Guid? authorVersion = author.Version;

            var read = await db.Content.GetById<Page>(parent.Id.Value, levels: 1);
            Assert.Equal(new[] { "One", "Two" }, read.Children.Select(c => c.Name));
            Assert.Equal("hello", read.Blocks.Single().Text);
            Assert.Equal(("Ann", authorVersion), (read.Authors.Single().Name, read.Authors.Single().Version));
            // GetChildren needs the parent's version as well as its id and the property name.
            Assert.Equal(new[] { "One", "Two" }, (await db.Content.GetChildren<Page>(parent.Id.Value, parent.Version.Value, "Children")).Select(c => c.Name));
            Assert.Equal("Family", (await db.Content.GetListById<Page>(parent.Id.Value)).Single().Name);

            // a new version of the parent keeps its children
            read.Body = "changed";
            // Saved without levels, yet the new parent version still lists both children.
            await db.Content.Save(read);
            var again = await db.Content.GetById<Page>(parent.Id.Value, levels: 1);
            Assert.Equal(("changed", 2), (again.Body, again.Children.Count()));

            // relationships added, sorted and removed
            var extra = new Page { Name = "Three" };
            await db.Content.Save(extra);
            // sortOrder 3 puts Three after One (1) and Two (2).
            await db.Content.AddRelationship(again, extra, "Children", sortOrder: 3);
            Assert.Equal(new[] { "One", "Two", "Three" }, (await db.Content.GetById<Page>(parent.Id.Value, levels: 1)).Children.Select(c => c.Name));
            await db.Content.RemoveRelationship(again, extra);
            var sorted = await db.Content.GetById<Page>(parent.Id.Value, levels: 1);
            Assert.Equal(2, sorted.Children.Count());
            // One gets 5, above Two's 2, so SortChildren reorders them to Two, One. The NotEqual
            // shows it also makes a new parent version.
            sorted.Children.First().SortOrder = 5;
            await db.Content.SortChildren(sorted);
            var resorted = await db.Content.GetById<Page>(parent.Id.Value, levels: 1);
            Assert.NotEqual(sorted.Version, resorted.Version);
            Assert.Equal(new[] { "Two", "One" }, resorted.Children.Select(c => c.Name));

            // a child added to a list not yet read joins the others
            var grown = await db.Content.GetById<Page>(parent.Id.Value);
            grown.Children.Add(new Page { Name = "Four", SortOrder = 9 });
            await db.Content.Save(grown, 1);
            // Four with SortOrder 9 lands after Two (2) and One (5).
            Assert.Equal(new[] { "Two", "One", "Four" }, (await db.Content.GetById<Page>(parent.Id.Value, levels: 1)).Children.Select(c => c.Name));
        }

        [Fact]
        public async Task DeleteUndeleteAndClearData()
        {
            var user = new Member { Username = "deleter" };
            await db.Get<IUserService>().Save(user);
            var page = new Page { Name = "Gone" };
            await db.Content.Save(page);
            await db.Content.Delete(page, user.Id);
            Assert.Null(await db.Content.GetById<Page>(page.Id.Value));
            // showDeleted brings the deleted page back with its fields.
            Assert.Equal("Gone", (await db.Content.GetById<Page>(page.Id.Value, showDeleted: true)).Name);
            await db.Content.Undelete(page.Id.Value, user.Id);
            Assert.Equal("Gone", (await db.Content.GetById<Page>(page.Id.Value)).Name);
            // With no interval and only this user's actions, the delete and the undelete add up to
            // 2.
            var activity = await db.Content.GetActivity(new List<int> { (int)ActivityType.Delete, (int)ActivityType.Undelete }, typeof(Page), interval: ActivityInterval.None, userId: user.Id);
            Assert.Equal(2, activity.Counts.Values.Sum());

            var others = new[] { new Page { Name = "A" }, new Page { Name = "B" } };
            foreach (var other in others)
                await db.Content.Save(other);
            await db.Content.DeleteAll(others.Select(o => o.Id.Value).ToArray());
            Assert.Null(await db.Content.GetById<Page>(others[1].Id.Value));

            var entities = db.Get<IEntityService>();
            var counter = new Counter { Count = 1 };
            await entities.Save(counter);
            // ClearData removes the Counter rows so that even showDeleted finds nothing. The page
            // read on the last line shows other classes are left alone.
            await entities.ClearData(typeof(Counter));
            Assert.Null(await entities.GetById<Counter>(counter.Id.Value, showDeleted: true));
            Assert.Equal(0, await entities.GetCount<Counter>());
            Assert.Equal("Gone", (await db.Content.GetById<Page>(page.Id.Value)).Name);
        }

        [Fact]
        public async Task FieldUpdatesChangeTheLatestVersionInPlace()
        {
            var page = new Page { Views = 1 };
            await db.Content.Save(page);
            await db.Content.UpdateField(page.Id.Value, "Body", "updated");
            await db.Content.AddToField(page.Id.Value, "Views", 4);
            var read = await db.Content.GetById<Page>(page.Id.Value);
            // UpdateField sets Body, and AddToField makes Views 1 + 4 = 5. Both change the latest
            // version, so the Version stays the one the first Save set.
            Assert.Equal(("updated", 5, page.Version), (read.Body, read.Views, read.Version));
        }

        [Fact]
        public async Task CloneCopiesTheEntityWithItsChildren()
        {
            var parent = await SavedParent("Original");
            // The clone's name gets " Copy" and its slug "-copy": Original becomes "Original Copy"
            // and "original-copy".
            var clone = (Page)await db.Content.CloneEntity(parent.Id.Value);
            Assert.NotEqual(parent.Id, clone.Id);
            Assert.Equal(("Original Copy", "original-copy"), (clone.Name, clone.Slug));
            var read = await db.Content.GetById<Page>(clone.Id.Value, levels: 1);
            Assert.Equal("Original Copy", read.Name);
            Assert.Equal(new[] { "One", "Two" }, read.Children.Select(c => c.Name));
            // The cloned children are new entities: none shares an Id with the original's
            // children.
            Assert.DoesNotContain(read.Children, c => parent.Children.Any(p => p.Id == c.Id));
            Assert.NotNull((await db.Published.GetById<Page>(read.Children.First().Id.Value)));
            Assert.Equal("Original", (await db.Content.GetById<Page>(parent.Id.Value)).Name);

            // a media item's files are copied
            var media = db.Get<IMediaService>();
            using var stream = new MemoryStream();
            // A 4x3 PNG encoded by ImageSharp gives real image bytes for the media item's file.
            using (var picture = new Image<Rgba32>(4, 3))
                picture.SaveAsPng(stream);
            var image = new Image { Filename = "copied.png", FileData = stream.ToArray() };
            await media.Save(image);
            var copy = (Media)await media.CloneEntity(image.Id.Value);
            Assert.NotEqual(image.Id, copy.Id);
            // The copy's file holds the same bytes as the original's.
            Assert.Equal(await media.GetFileContents(image), await media.GetFileContents(copy));
        }
    }
}
