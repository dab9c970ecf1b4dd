/*
 * Checks the database schema built from registered types: table and column names, the entity and
 * report registries, and how changing a class changes its table. The three Gadget classes in
 * separate namespaces share one table name and differ only in their properties. MigrationTests
 * swaps them in with SetTypes followed by CreateObjects, saving a row under V1 and reading it
 * under each later shape. Removed properties and types keep their columns and tables until
 * DeleteRemovedObjects runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Garmerio.Core.Services;
using Xunit;

namespace Garmerio.Core.Tests.V1
{
    public class Gadget : DataEntity
    {
        public string Title { get; set; }
        public int Stock { get; set; }
    }
}

namespace Garmerio.Core.Tests.V2
{
    public class Gadget : DataEntity
    {
        /// <summary>
        /// Formerly names the earlier property, so the Title column becomes Heading and keeps its
        /// data, as MigrationTests checks.
        /// </summary>
        [Formerly("Title")]
        public string Heading { get; set; }
        public int Stock { get; set; }
        public string Colour { get; set; }
        /// <summary>
        /// Decimal columns are created with precision 28 and scale 8, so fractions survive.
        /// </summary>
        public decimal Price { get; set; }
    }
}

namespace Garmerio.Core.Tests.V3
{
    public class Gadget : DataEntity
    {
        [Formerly("Title")]
        public string Heading { get; set; }
        public string Colour { get; set; }
    }
}

namespace Garmerio.Core.Tests
{
    public class SchemaTests : IClassFixture<Database>
    {
        private readonly Database db;

        public SchemaTests(Database db)
        {
            this.db = db;
        }

        /// <summary>
        /// db.Rows returns one string per row; when several columns are selected they come back
        /// joined by "|", as the assertions below expect.
        /// </summary>
        private Task<List<string>> Rows(string sql) => db.Rows(sql);

        /// <summary>
        /// The table name goes straight into the SQL text, and columns come back in table order; a
        /// table that does not exist gives an empty list.
        /// </summary>
        public static Task<List<string>> Columns(Database db, string table) => db.Rows($"SELECT [COLUMN_NAME] FROM INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = '{table}' ORDER BY [ORDINAL_POSITION]");

        private Task<List<string>> Columns(string table) => Columns(db, table);

        [Fact]
        public async Task CreateObjectsMakesTheTablesAndTheirRows()
        {
            // Tables named cs__ belong to the system, csc_ to each root entity class and csr_ to
            // report types.
            Assert.Equal(new[] { "cs__AccessToken", "cs__ActivityLog", "cs__EntityType", "cs__Relationship", "cs__Report", "cs__Status", "csc_Author", "csc_Content", "csc_Counter", "csc_Media", "csc_Role", "csc_Setting", "csc_User", "csr_PageViews" },
                (await Rows("SELECT [TABLE_NAME] FROM INFORMATION_SCHEMA.TABLES ORDER BY [TABLE_NAME]")).ToArray());
            // one table a root, with the columns of all its classes
            var content = await Columns("csc_Content");
            Assert.Equal(new[] { "Id", "Version", "DateCreated", "LastUpdated", "Name", "Slug" }, content.Take(6));
            Assert.Contains("Body", content);
            Assert.Contains("Text", content);
            Assert.Contains("Blocks", content);
            Assert.DoesNotContain("AuthorName", content);
            Assert.DoesNotContain("Children", content);
            Assert.DoesNotContain("ParentUrl", content);
            // A derived class such as Article maps to its root's table; report types are looked up
            // with the Report mode.
            Assert.Equal("csc_Content", await db.Sql.GetSqlTableFromType(typeof(Article)));
            Assert.Equal("csr_PageViews", await db.Sql.GetSqlTableFromType(typeof(PageViews), SqlService.SqlTypeMode.Report));
            Assert.Contains("Article|csc_Content", await Rows("SELECT [EntityClass], [EntityTypeName] FROM cs__EntityType"));
            Assert.Equal(new[] { "PageViews" }, await Rows("SELECT [ReportType] FROM cs__Report"));
        }

    }

    public class MigrationTests : IClassFixture<Database>
    {
        private readonly Database db;

        public MigrationTests(Database db)
        {
            this.db = db;
        }

        private Task<List<string>> Columns(string table) => SchemaTests.Columns(db, table);

        [Fact]
        public async Task ChangedPropertiesChangeTheirColumnsAndKeepTheData()
        {
            var entities = db.Get<IEntityService>();
            // Only V1.Gadget is registered, so the CreateObjects that follows builds its table.
            db.Sql.SetTypes(new[] { typeof(V1.Gadget) });
            await db.Sql.CreateObjects();
            var gadget = new V1.Gadget { Title = "Lamp", Stock = 3 };
            await entities.Save(gadget);

            // a property added, one renamed
            db.Sql.SetTypes(new[] { typeof(V2.Gadget) });
            await db.Sql.CreateObjects();
            // Heading takes the place of the old Title column, and the new columns go at the end.
            Assert.Equal(new[] { "Id", "Version", "DateCreated", "LastUpdated", "Heading", "Stock", "Colour", "Price" }, await Columns("csc_Gadget"));
            var read = await entities.GetById<V2.Gadget>(gadget.Id.Value);
            Assert.Equal(("Lamp", 3), (read.Heading, read.Stock));
            // a decimal keeps its fraction
            Assert.Contains("Price|decimal|28|8", await db.Rows("SELECT [COLUMN_NAME], [DATA_TYPE], [NUMERIC_PRECISION], [NUMERIC_SCALE] FROM INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = 'csc_Gadget'"));

            // a property removed: its column stays until DeleteRemovedObjects
            db.Sql.SetTypes(new[] { typeof(V3.Gadget) });
            // V3 drops Stock and Price, yet CreateObjects alone leaves the Stock column in place.
            await db.Sql.CreateObjects();
            Assert.Contains("Stock", await Columns("csc_Gadget"));
            await db.Sql.DeleteRemovedObjects();
            Assert.Equal(new[] { "Id", "Version", "DateCreated", "LastUpdated", "Heading", "Colour" }, await Columns("csc_Gadget"));
            // so do the tables of types no longer registered
            Assert.Empty(await Columns("csc_Content"));
            Assert.Equal("Lamp", (await entities.GetById<V3.Gadget>(gadget.Id.Value)).Heading);
        }
    }
}
