/*
 * Tests listing, filtering, sorting, paging, searching and unique-value queries against the shared
 * Database fixture. Each test draws a fresh key from Key and prefixes the names of everything it
 * saves with it. It then filters with a Like on that prefix and strips the prefix from the
 * results, so entities saved by other tests stay out of its assertions. Names turns a result into
 * a sorted, comma-joined string of those stripped names. SaveTree builds a parent with an author
 * pointer, two children of different classes, a block list and a hero block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Xunit;
using static Garmerio.Core.Models.QueryOperator;
using R = Garmerio.Core.Models.RelatedOperator;

namespace Garmerio.Core.Tests
{
    public class ListTests : IClassFixture<Database>
    {
        private readonly Database db;

        public ListTests(Database db)
        {
            this.db = db;
        }

        /// <summary>
        /// "z" followed by eight hex digits of a new GUID, so each call gives a different prefix.
        /// </summary>
        private static string Key() => "z" + Guid.NewGuid().ToString("N").Substring(0, 8);

        private static QueryParameter Q(string field, object value, QueryOperator op = EqualTo) => new QueryParameter { Field = field, Operator = op, Value = value };

        private static QueryParameter Related(R op, Type type, string field, params QueryParameter[] p) =>
            new QueryParameter { RelatedObject = type, RelatedField = field, RelatedOperator = op, RelatedParameters = p.ToList() };

        /// <summary>
        /// The names are sorted, so assertions do not depend on the order a query returns. Each
        /// entity is cast to Content, so only lists of Content can be passed.
        /// </summary>
        private static string Names(IEnumerable<DataEntity> list, string k) => string.Join(",", list.Select(c => ((Content)c).Name.Substring(k.Length)).OrderBy(n => n));

        // the names, less the key, of the entities of class S whose name starts with the key
        private async Task<string> Names<S>(string k, params QueryParameter[] criteria) where S : Content, new() =>
            Names((await db.Content.GetAll<S>(criteria.Prepend(Q("Name", k + "%", Like)).ToList())).Content, k);

        private async Task<Page> SaveTree(string k)
        {
            var author = new Author { Name = k + "Ann" };
            await db.Get<IEntityService>().Save(author);
            var parent = await db.Content.Create<Page>();
            (parent.Name, parent.Views, parent.AuthorId) = (k + "Parent", 1, author.Id);
            parent.Children.Add(new Page { Name = k + "Kid", Views = 1 });
            parent.Children.Add(new Article { Name = k + "Art", Views = 3 });
            parent.Blocks.Add(new Block { Name = k + "Block", Text = "block text" });
            // Hero holds a single entity, not a list.
            parent.Hero.Entity = new Block { Name = k + "Hero" };
            parent.Authors.Add(author);
            await db.Content.Save(parent, 1);
            return parent;
        }

        [Fact]
        public async Task GetAllListsTheClassOrTheWholeRootTableAndLeavesDeletedOut()
        {
            var k = Key();
            await db.Content.Save(new Page { Name = k + "Page" });
            await db.Content.Save(new Article { Name = k + "Article" });
            var gone = new Page { Name = k + "Gone" };
            await db.Content.Save(gone);
            await db.Content.Delete(gone);

            Assert.Equal("Page", await Names<Page>(k));
            Assert.Equal("Article", await Names<Article>(k));
            // GetAll of Content lists both the Page and the Article.
            Assert.Equal("Article,Page", await Names<Content>(k));
            var all = await db.Content.GetAll<Content>(new() { Q("Name", k + "%", Like) }, showDeleted: true);
            // With showDeleted the deleted page counts too: 3 results.
            Assert.Equal((3, "Article,Gone,Page"), (all.TotalResults, Names(all.Content, k)));
        }

        [Fact]
        public async Task ListSettingsPageSortAndCountTheResults()
        {
            var k = Key();
            foreach (var n in new[] { "3", "1", "5", "2", "4", "x1", "x2" })
                await db.Content.Save(new Page { Name = k + n[0], Body = n });
            async Task<(int, string)> List(ListSettings s)
            {
                var r = await db.Content.GetAll<Page>(new() { Q("Name", k + "%", Like) }, s);
                return (r.TotalResults, string.Join(",", r.Content.Select(p => p.Body)));
            }
            // PageSize 2 returns the first two by name ascending while TotalResults still counts
            // all 7.
            Assert.Equal((7, "1,2"), await List(new ListSettings { Sort = "Name", SortAsc = true, PageSize = 2 }));
            // a field of the class below the table's root
            Assert.Equal((7, "1,2,3,4,5,x1,x2"), await List(new ListSettings { Sort = "Body", SortAsc = true }));
            // equal names: the latest first
            Assert.Equal((7, "x2,x1,5,4"), await List(new ListSettings { Sort = "Name", PageSize = 4 }));
            // Skip and Take cut the total; the page ends at Take
            Assert.Equal((4, "4,5"), await List(new ListSettings { Sort = "Name", SortAsc = true, Skip = 1, Start = 2, Take = 4 }));
            // Descending, Skip 1 and Take 4 leave x1, 5, 4, 3. Start 4 is past their end, so the
            // page is empty.
            Assert.Equal((4, ""), await List(new ListSettings { Sort = "Name", Skip = 1, Start = 4, Take = 4 }));
            // PageSize 0 returns no rows but still counts all 7.
            Assert.Equal((7, ""), await List(new ListSettings { PageSize = 0 }));
            // no such field: by LastUpdated, the order they were saved in
            Assert.Equal((7, "3,1,5,2,4,x1,x2"), await List(new ListSettings { Sort = "Nope", SortAsc = true }));
        }

        [Fact]
        public async Task ChildrenOfAParentByPropertyVersionAndTable()
        {
            var k = Key();
            var parent = await SaveTree(k);
            // The lower-case property name "children" matches, and the child reports
            // ParentProperty as "Children".
            var kid = (await db.Content.GetAll<Page>(parentId: parent.Id, parentProperty: "children")).Content.Single();
            Assert.Equal((k + "Kid", parent.Id, "Children"), (kid.Name, kid.ParentId, kid.ParentProperty));

            // Asking for DataEntity with a Content property type returns all four children across
            // Children, Blocks and Hero.
            var all = await db.Content.GetAll<DataEntity>(parentId: parent.Id, parentVersion: parent.Version, parentPropertyType: typeof(Content));
            Assert.Equal((4, "Art,Block,Hero,Kid"), (all.TotalResults, Names(all.Content, k)));
            // A parent version that was never saved matches no children.
            Assert.Empty((await db.Content.GetAll<DataEntity>(parentId: parent.Id, parentVersion: Guid.NewGuid(), parentPropertyType: typeof(Content))).Content);
        }

        [Fact]
        public async Task ListModeRestrictPropertiesAndSelectFields()
        {
            var k = Key();
            var parent = await SaveTree(k);
            async Task<(string, string, string)> One(ListSettings s, bool restrict)
            {
                var page = (await db.Content.GetAll<Page>(new() { Q("Name", k + "Parent") }, s, restrictProperties: restrict)).Content.Single();
                return (page.AuthorName, page.Blocks.DataItems.Single().Text, page.Hero.Entity.Name);
            }
            // With restricted properties only AuthorName is filled. The block's Text and the
            // hero's Name come back null.
            Assert.Equal((k + "Ann", null, null), await One(null, true));
            // Default ListSettings fill the block but not the hero. The next line turns
            // UseListMode off, and the hero's name is filled as well.
            Assert.Equal((k + "Ann", "block text", null), await One(new ListSettings(), false));
            Assert.Equal((k + "Ann", "block text", k + "Hero"), await One(new ListSettings { UseListMode = false }, false));

            // the linked object's latest version is selected, in lists, reads and children
            var author = parent.Authors.DataItems.Single();
            var holder = await db.Content.Create<Page>();
            holder.Children.Add(new Page { Name = k + "Linked", AuthorId = author.Id });
            await db.Content.Save(holder, 1);
            // Three saves make three author versions. Bea sorts between Bob and Cy, so a read that
            // gives Bea picks the latest version, not the first or last by name.
            foreach (var name in new[] { "Bob", "Cy", "Bea" })
            {
                author.Name = k + name;
                await db.Get<IEntityService>().Save(author);
            }
            Assert.Equal(k + "Bea", (await One(null, true)).Item1);
            Assert.Equal(k + "Bea", (await db.Content.GetById<Page>(parent.Id.Value)).AuthorName);
            Assert.Equal(k + "Bea", (await db.Content.GetChildren<Page>(holder.Id.Value, holder.Version.Value, "Children")).Single().AuthorName);
        }

        [Fact]
        public async Task QueryParametersCompareFieldsArraysGroupsAndClasses()
        {
            var k = Key();
            // a: Views 1, tags x,y and a Body equal to its Name. b: Views 2, tag y. c: an Article
            // with Views 3 and no tags.
            await db.Content.Save(new Page { Name = k + "a", Views = 1, Tags = new[] { "x", "y" }, Body = k + "a" });
            await db.Content.Save(new Page { Name = k + "b", Views = 2, Tags = new[] { "y" } });
            await db.Content.Save(new Article { Name = k + "c", Views = 3 });
            // For example, NotLike "%a" drops a. ContainsAll only matched x,y in that order, so a
            // matches but y,x matches nothing. The OrGroup keeps Views 1 (a) or Views above 1 on
            // an Article (c). Type with NotEqualTo leaves Articles out. ProperySubqueryEqualTo
            // matches only a, whose Body equals its Name.
            foreach (var (q, expected) in new[] {
                (Q("Views", 2), "b"), (Q("Views", 2, NotEqualTo), "a,c"), (Q("Views", 2, GreaterThan), "c"), (Q("Views", 2, GreaterThanOrEqualTo), "b,c"),
                (Q("Views", 2, LessThan), "a"), (Q("Views", 2, LessThanOrEqualTo), "a,b"), (Q("Name", "%a", NotLike), "b,c"),
                (Q("Tags", null, IsNull), "c"), (Q("Tags", null, IsNotNull), "a,b"), (Q("Views", new[] { 1, 3, 4 }, ContainsAny), "a,c"),
                (Q("Tags", new[] { "x", "y" }, ContainsAll), "a"), (Q("Tags", new[] { "y", "x" }, ContainsAll), ""), (Q("Tags", new[] { "y" }, ContainsAll), "b"),
                // an empty array leaves the criterion out
                (Q("Views", new int[0], ContainsAny), "a,b,c"),
                (new QueryParameter { OrGroup = new() { Q("Views", 1), new QueryParameter { AndGroup = new() { Q("Views", 1, GreaterThan), new QueryParameter { Type = typeof(Article) } } } } }, "a,c"),
                (new QueryParameter { Type = typeof(Article), Operator = NotEqualTo }, "a,b"),
                (Q("Body", "Name", ProperySubqueryEqualTo), "a") })
                Assert.Equal(expected, await Names<Content>(k, q));
        }

        [Fact]
        public async Task RelatedObjectOperatorsFollowLinksChildrenAndLineage()
        {
            var k = Key();
            await SaveTree(k);
            var ann = Q("Name", k + "Ann");
            // Only the parent points to Ann through Authors.
            Assert.Equal("Parent", await Names<Content>(k, Related(R.ContainsAnyParents, typeof(Author), "Authors", ann)));
            // Art and Kid are the entities held under Children by the page named Parent.
            Assert.Equal("Art,Kid", await Names<Content>(k, Related(R.ContainsAnyChildren, typeof(Page), "Children", Q("Name", k + "Parent"))));
            Assert.Equal("Art,Kid", await Names<Content>(k, Related(R.ContainsAllChildren, typeof(Page), "Children", Q("Views", 1))));
            // Only Art has Views above 2, and the match is its parent, Parent.
            Assert.Equal("Parent", await Names<Content>(k, Related(R.ContainsAllLineage, typeof(Page), "Children", Q("Views", 2, GreaterThan))));
            // a parent with a child of its own Views
            Assert.Equal("Parent", await Names<Content>(k, Related(R.ContainsAnyParents, typeof(Page), "Children", Q("Views", "Views", ProperySubqueryEqualTo))));
            var lineage = Related(R.ContainsAnyLineage, typeof(Page), "Children", Q("Views", 3));
            // Set after Related because that helper does not fill LineageField.
            lineage.LineageField = "Children";
            Assert.Equal("Art,Kid,Parent", await Names<Content>(k, lineage));

            var byAuthor = Related(R.ContainsAll, typeof(Author), "Id", ann);
            byAuthor.Field = "AuthorId";
            // ContainsAll and ContainsAny give Parent, whose AuthorId is Ann's Id. ContainsCount
            // gives the four children instead.
            foreach (var (op, expected) in new[] { (R.ContainsAll, "Parent"), (R.ContainsAny, "Parent"), (R.ContainsCount, "Art,Block,Hero,Kid") })
            {
                byAuthor.RelatedOperator = op;
                Assert.Equal(expected, await Names<Content>(k, byAuthor));
            }
            // the same join beside a group that holds it
            byAuthor.RelatedOperator = R.ContainsAll;
            // The same join, both alone and inside an AndGroup, still yields Parent once.
            Assert.Equal("Parent", await Names<Content>(k, byAuthor, new QueryParameter { AndGroup = new() { byAuthor } }));
            // With no related criteria, NotContainsAny and NotContainsAll split the five entities
            // into the four children and Parent.
            Assert.Equal("Art,Block,Hero,Kid", await Names<Content>(k, Related(R.NotContainsAny, typeof(Page), "Children")));
            Assert.Equal("Parent", await Names<Content>(k, Related(R.NotContainsAll, typeof(Page), "Children")));
        }

        [Fact]
        public async Task AllowDuplicatesKeepsOneRowForEachLink()
        {
            var k = Key();
            var author = new Author { Name = k };
            var entities = db.Get<IEntityService>();
            await entities.Save(author);
            for (var i = 0; i < 2; i++)
            {
                var page = new Page { Name = k + i };
                await db.Content.Save(page);
                // Two pages point to the same author, with sort orders 0 and 1.
                await db.Content.AddRelationship(page, author, "Authors", RelationshipType.Pointer, i);
            }
            List<QueryParameter> Linked() => new() { Q("Name", k), Related(R.ContainsAllChildren, typeof(Page), "Authors") };
            // Without allowDuplicates the author comes back once, although two links match.
            Assert.Equal(new[] { author.Id }, (await entities.GetAll<Author>(Linked())).Content.Select(a => a.Id));
            var twice = await entities.GetAll<Author>(Linked(), allowDuplicates: true);
            // With allowDuplicates there is one row per link, and TotalResults counts both.
            Assert.Equal(new[] { author.Id, author.Id }, twice.Content.Select(a => a.Id));
            Assert.Equal(2, twice.TotalResults);
        }

        [Fact]
        public async Task GetAllSearchOrdersByWeightedScoreAndKeepsPhrases()
        {
            var k = Key();
            foreach (var n in new[] { " red fox", " fox", " red" })
                await db.Content.Save(new Page { Name = k + n, Slug = n.Trim().Replace(" ", "-"), Body = n });
            var fields = new List<SearchField> { new SearchField { Field = "name", Weight = 2 }, new SearchField { Field = "slug" } };
            async Task<string> Find(string query, List<SearchField> f)
            {
                var r = await db.Content.GetAll<Page>(new() { Q("Name", k + "%", Like) }, new ListSettings(), searchQuery: query, searchFields: f);
                // Search results come in SearchResults, while Content stays empty.
                Assert.Empty(r.Content);
                return r.TotalResults + ":" + string.Join(",", r.SearchResults.Select(s => ((Content)s.Entity).Name.Substring(k.Length + 1) + "=" + s.Score));
            }
            // Name has weight 2 and slug the default 1. "red fox" scores 2 + 1 for FOX, plus 2 for
            // the phrase in its name, which makes 5. "fox" scores 2 + 1 = 3. "red" matches no
            // term. The upper-case FOX still matches.
            Assert.Equal("2:red fox=5,fox=3", await Find("FOX \"red fox\"", fields));
            // The phrase matches only the name, since the slug reads red-fox: 2.
            Assert.Equal("1:red fox=2", await Find("\"red fox\"", fields));
            Assert.Equal("2:fox=1,red fox=1", await Find("fox", new() { new SearchField { Field = "body" } }));
            // a field kept for another class, or not of the class, is not searched
            Assert.Equal("0:", await Find("fox", new() { new SearchField { Field = "name", Type = typeof(Media) }, new SearchField { Field = "nope" } }));
        }

        [Fact]
        public async Task SearchScoresByFieldWeightUnderAParent()
        {
            var k = Key();
            var parent = await db.Content.Create<Page>();
            parent.Name = k;
            parent.Children.Add(new Page { Name = k + " red fox" });
            parent.Children.Add(new Page { Name = k + " hound", Body = "fox" });
            parent.Children.Add(new Article { Name = k + " fox article" });
            await db.Content.Save(parent, 1);
            await db.Content.Save(new Page { Name = k + " fox elsewhere" });
            var fields = new List<SearchField> { new SearchField { Field = "name", Weight = 3 }, new SearchField { Field = "body" } };

            // Only children held under Children are searched. hound scores 1 for fox in its body.
            // "red fox" scores 3 for fox plus 3 for the phrase in its name: 6.
            var under = await db.Content.Search<Page>(fields, "fox \"red fox\"", parent.Id, "children");
            Assert.All(under, s => Assert.IsType<Page>(s.Entity));
            Assert.Equal(new[] { " hound=1", " red fox=6" }, under.Select(s => ((Content)s.Entity).Name.Substring(k.Length) + "=" + s.Score).OrderBy(s => s));
            // Searching Content finds the Article and the Page whose names start with the quoted
            // phrase.
            var all = (await db.Content.Search<Content>(fields, "\"" + k + " fox\"")).Select(s => s.Entity).ToList();
            Assert.Equal(" fox article, fox elsewhere", Names(all, k));
            Assert.Equal(new[] { typeof(Article), typeof(Page) }, all.OrderBy(e => ((Content)e).Name).Select(e => e.GetType()));
            // Nothing is held under Blocks, so the search under that property is empty.
            Assert.Empty(await db.Content.Search<Page>(fields, "fox", parent.Id, "blocks"));
        }

        [Fact]
        public async Task UniqueValuesAreDistinctOrderedAndSearched()
        {
            var k = Key();
            await db.Content.Save(new Page { Name = k, Body = k + "b", Tags = new[] { k + "y", k + "x" } });
            await db.Content.Save(new Page { Name = k, Body = k + "a", Tags = new[] { k + "x" } });
            await db.Content.Save(new Page { Name = k, Body = k + "a", Tags = new string[0] });
            await db.Content.Save(new Article { Name = k, Body = k + "c", Tags = new[] { k + "w" } });
            async Task<string> Values(Type type, string field, string search = null) =>
                string.Join(",", (await db.Content.GetUniqueValues<string>(type, field, search)).Select(v => v.Value).Where(v => v.StartsWith(k)).Select(v => v.Substring(k.Length)));

            // Each value appears once in order: "a" was saved twice, and the Article's "c" is
            // listed under Page as well.
            Assert.Equal("a,b,c", await Values(typeof(Page), "Body"));
            Assert.Equal("c", await Values(typeof(Article), "Body"));
            // The search "B" in upper case still finds "b".
            Assert.Equal("b", await Values(typeof(Page), "Body", k + "B"));
            // Tag arrays are split into single values, made distinct and ordered, including the
            // Article's w.
            Assert.Equal("w,x,y", await Values(typeof(Page), "Tags"));
            Assert.Equal("y", await Values(typeof(Page), "Tags", k + "y"));
        }
    }
}
