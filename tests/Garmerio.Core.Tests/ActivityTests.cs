/*
 * Integration tests that run against a shared Database fixture. Its content and entity services
 * write to the activity log, settings and report tables, and the tests check the results through
 * raw SQL rows or the services' own readers. The tests cover activities saved with defined or
 * custom types, activity counts per interval over a date range, default settings generated once
 * and then cached, and report data that is replaced, timestamped, filtered, grouped, joined and
 * paged. Because the fixture is shared, activity checks filter by freshly generated user ids.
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
    public class ActivityTests : IClassFixture<Database>
    {
        private readonly Database db;
        private ISettingsService Settings => db.Get<ISettingsService>();

        public ActivityTests(Database db)
        {
            this.db = db;
        }

        private Task<List<string>> Rows(string sql) => db.Rows(sql);

        [Fact]
        public async Task SaveActivityStoresDefinedAndCustomTypes()
        {
            var page = new Page { Name = "Logged" };
            await db.Content.Save(page);
            await db.Content.Publish(page.Id.Value);
            var user = Guid.NewGuid();

            await db.Content.SaveActivity((int)ActivityType.Published, page.Id, user);
            await db.Content.SaveActivity(77, null, user);

            var rows = await Rows($"SELECT [ActivityType], [CustomActivityType], [EntityId], [EntityVersion] FROM [dbo].[{Settings.ActivityLogTable}] WHERE [UserId]='{user}' ORDER BY [ActivityType] DESC");
            // Rows come back as '|'-joined fields with null written as "null". Published is stored
            // as ActivityType 3 with no custom type, while 77 lands in CustomActivityType with
            // ActivityType null, which sorts last under DESC.
            Assert.Equal(new[] { $"3|null|{page.Id}|{page.Version}", "null|77|null|null" }, rows);
        }

        private static DateTime Utc(int month, int day) => new DateTime(2020, month, day, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public async Task GetActivityCountsPerIntervalFilledWithZeroAndFiltered()
        {
            var page = new Page { Name = "Counted" };
            var article = new Article { Name = "Counted too" };
            var author = new Author { Name = "Counted author" };
            await db.Content.Save(page);
            await db.Content.Save(article);
            await db.Get<IEntityService>().Save(author);
            var user = Guid.NewGuid();
            var other = Guid.NewGuid();
            foreach (var (type, id, by, date) in new[] { (1, page.Id, user, "2020-01-06 10:00"), (1, article.Id, user, "2020-01-08 23:59"), (1, author.Id, user, "2020-01-20 00:00"), (2, page.Id, user, "2020-03-02 12:00"), (1, page.Id, other, "2020-01-07 08:00") })
            {
                await db.Content.SaveActivity(type, id, by);
                // SaveActivity stamps the current time, so each row's date is rewritten
                // afterwards. Each tuple of type, entity and user is distinct, so this WHERE hits
                // exactly one row.
                await Rows($"UPDATE [dbo].[{Settings.ActivityLogTable}] SET [ActivityDate]='{date}' WHERE [UserId]='{by}' AND [EntityId]='{id}' AND [ActivityType]={type}");
            }
            var types = new List<int> { 1, 2 };
            Task<ActivityResult> Get(ActivityInterval interval, Type entityType = null, List<int> only = null, Guid? by = null) =>
                db.Content.GetActivity(only ?? types, entityType, Utc(1, 6), Utc(3, 31), interval, by);

            var days = (await Get(ActivityInterval.Day, by: user)).Counts;
            // January 6 to March 31 2020 inclusive is 26 + 29 + 31 = 86 days, since 2020 is a leap
            // year.
            Assert.Equal(86, days.Count);
            // a start with a time of day counts from that day
            Assert.Equal(new[] { (Utc(1, 6), 1), (Utc(1, 7), 0), (Utc(1, 8), 0) }, (await db.Content.GetActivity(types, null, Utc(1, 6).AddHours(9), Utc(1, 8), ActivityInterval.Day, user)).Counts.Select(d => (d.Key, d.Value)));
            Assert.Equal(Utc(1, 6), days.Keys.First());
            // The other user's January 7 row is filtered out, and 23:59 on January 8 still falls
            // in that day.
            Assert.Equal(new[] { Utc(1, 6), Utc(1, 8), Utc(1, 20), Utc(3, 2) }, days.Where(d => d.Value == 1).Select(d => d.Key));
            Assert.Equal(4, days.Values.Sum());

            var weeks = (await Get(ActivityInterval.Week, by: user)).Counts;
            Assert.Equal(13, weeks.Count);
            // Weeks are keyed by the Sunday on or before each date, so the first bucket starts
            // January 5. January 6 and 8 fall in it (2), Monday January 20 falls under January 19,
            // and Monday March 2 under March 1. Sundays from January 5 to March 29 make 13
            // buckets.
            Assert.Equal(new[] { (Utc(1, 5), 2), (Utc(1, 19), 1), (Utc(3, 1), 1) }, weeks.Where(w => w.Value > 0).Select(w => (w.Key, w.Value)));
            Assert.Equal(Utc(3, 29), weeks.Keys.Last());

            Assert.Equal(new[] { (Utc(1, 1), 3), (Utc(2, 1), 0), (Utc(3, 1), 1) }, (await Get(ActivityInterval.Month, by: user)).Counts.Select(m => (m.Key, m.Value)));
            Assert.Equal(new[] { (Utc(1, 1), 4) }, (await Get(ActivityInterval.Year, by: user)).Counts.Select(m => (m.Key, m.Value)));
            Assert.Equal(new[] { 2, 0, 1 }, (await Get(ActivityInterval.Month, typeof(Page), by: user)).Counts.Values);
            // Keeping only type 1 drops March's type-2 row.
            Assert.Equal(new[] { 3, 0, 0 }, (await Get(ActivityInterval.Month, only: new List<int> { 1 }, by: user)).Counts.Values);
            // Without a user filter, the other user's January 7 row raises January to 4.
            Assert.Equal(new[] { 4, 0, 1 }, (await Get(ActivityInterval.Month)).Counts.Values);
            // With no start or end, the months still run January to March, spanning this user's
            // rows.
            Assert.Equal(new[] { 3, 0, 1 }, (await db.Content.GetActivity(types, interval: ActivityInterval.Month, userId: user)).Counts.Values);
            // With no interval, everything falls in one bucket keyed by today's UTC date.
            Assert.Equal(new[] { (DateTime.UtcNow.Date, 4) }, (await Get(ActivityInterval.None, by: user)).Counts.Select(m => (m.Key, m.Value)));
            // An empty type list yields no buckets at all, not zero-filled ones.
            Assert.Empty((await db.Content.GetActivity(new List<int>(), null, Utc(1, 6), Utc(3, 31), ActivityInterval.Day)).Counts);
        }

        [Fact]
        public async Task SettingsAreGeneratedOnceAndCached()
        {
            var entities = db.Get<IEntityService>();
            Assert.Null(await entities.GetSetting<SiteSettings>());
            await db.Sql.GenerateDefaultSettings(entities);
            var setting = await entities.GetSetting<SiteSettings>();
            Assert.Equal("Site", setting.Title);

            await entities.UpdateField(setting.Id.Value, nameof(SiteSettings.Title), "Renamed");
            await db.Sql.GenerateDefaultSettings(entities);
            // The title still reads "Site" although the field was renamed. The reread after
            // clearing the cache shows "Renamed", so regenerating left the stored row alone and
            // this read came from the cache.
            Assert.Equal("Site", (await entities.GetSetting<SiteSettings>()).Title);
            entities.ClearSettingCache(typeof(SiteSettings));
            var reread = await entities.GetSetting<SiteSettings>();
            Assert.Equal((setting.Id, "Renamed"), (reread.Id, reread.Title));
            Assert.Equal(1L, await entities.GetCount<SiteSettings>());
        }

        [Fact]
        public async Task ReportsAreReplacedTimedAndRead()
        {
            var reports = db.Get<IEntityService>();
            await db.Content.Save(new Page { Name = "c" });
            await reports.UpdateReport(new List<PageViews> { new PageViews { Page = "a", Views = 1 } });
            await reports.UpdateReport(new List<PageViews> { new PageViews { Page = "b", Views = 5 }, new PageViews { Page = "c", Views = 2 }, new PageViews { Page = "d", Views = 2 } });

            // The second UpdateReport replaced the first, so row "a" is gone and no refresh time
            // has been recorded yet.
            Assert.Null((await reports.GetReportGenerationTimes()).Single().LastRefresh);
            var before = DateTime.UtcNow.AddSeconds(-1);
            await reports.UpdateLastReportTime(typeof(PageViews));
            var time = (await reports.GetReportGenerationTimes()).Single();
            Assert.Equal(nameof(PageViews), time.ReportType);
            Assert.InRange(time.LastRefresh.Value, before, DateTime.UtcNow);

            var all = await reports.GetData<PageViews>(selectSql: "main.*", orderSql: "main.[Views] DESC, main.[Page]");
            Assert.Equal(3, all.TotalResults);
            Assert.Equal(new[] { ("b", 5), ("c", 2), ("d", 2) }, all.Content.Select(r => (r.Page, r.Views)));
            // Views below 5 leave c and d ordered by page, and start 1 skips c. TotalResults still
            // counts both matching rows.
            var page = await reports.GetData<PageViews>(selectSql: "main.*", whereSql: "main.[Views] < 5", orderSql: "main.[Page]", start: 1, total: 1);
            Assert.Equal((2, "d"), (page.TotalResults, page.Content.Single().Page));
            var grouped = await reports.GetData<PageViews>(false, "v.[Views], COUNT(*) [Count]", "{PageViews} v", groupSql: "v.[Views]", groupId: "v.[Views]", orderSql: "v.[Views]");
            Assert.Equal(2, grouped.TotalResults);
            Assert.Equal(new[] { 2, 5 }, grouped.Content.Select(r => r.Views));
            // Only "c" has a Page of the same name, created above, so the inner join keeps that
            // single row.
            var joined = await reports.GetData<PageViews>(true, "main.*", "INNER JOIN {Page} p ON p.[Name] = main.[Page]");
            Assert.Equal((1, "c"), (joined.TotalResults, joined.Content.Single().Page));
            Assert.Empty((await reports.GetData<PageViews>(false)).Content);
        }
    }
}
