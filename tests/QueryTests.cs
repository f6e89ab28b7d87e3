/*
 * Builds queries with DBQuery's fluent API and runs them on the app's own connection, asserting on
 * the rows they return so the generated SQL is checked by its effect. Open drops and recreates two
 * small tables on each call, so every test starts from the same four tasks and two sites whatever
 * earlier tests changed. Column turns one result column into strings, keeping null values as null.
 */
using System.Linq;
using Velvobex.Portable.Database;
using Velvobex.Portable.Query;
using Xunit;

namespace Velvobex.Tests
{
    /// <summary>The query builder's rules, run through the program's SQLiteEntityConnection on its database file.</summary>
    [Collection("App")]
    public class QueryTests
    {
        private static DBParam P(object value) => DBParam.ParamWithValue(value);

        private static IEntityConnection Open()
        {
            // The connection comes from the app's database factory, so these tables live in the
            // program's database file.
            var c = AppFixture.Resolve<IDatabaseFactory>().GetConnection();
            c.Execute("DROP TABLE IF EXISTS qSite");
            c.Execute("DROP TABLE IF EXISTS qTask");
            c.Execute("CREATE TABLE qSite (Id INTEGER, Name TEXT)");
            c.Execute("CREATE TABLE qTask (Id INTEGER, SiteId INTEGER, Title TEXT, Status TEXT, Done TEXT, Hours INTEGER)");
            c.Execute("INSERT INTO qSite VALUES (1, 'North'), (2, 'River')");
            // Task 4 has no site and only task 2 has a Done value; several assertions below rely
            // on these two cases.
            c.Execute("INSERT INTO qTask VALUES (1, 1, 'Valve', 'Open', NULL, 3), (2, 1, 'Alarm', 'Done', '2024-01-01', 5), (3, 2, 'Roof', 'Open', NULL, 2), (4, NULL, 'Web check', 'Open', NULL, 1)");
            return c;
        }

        private static string[] Column(IEntityConnection c, DBQuery query, string name) => c.ExecuteEntities(query).Select(e => e[name]?.ToString()).ToArray();

        [Fact]
        public void Select_WhereAndOrJoinsSubSelectsOrderAndLimit()
        {
            using (var c = Open())
            {
                var open = P("Open");
                var query = DBQuery.SelectAll("qTask").Field(DBField.Field("qSite", "Name").As("SiteName"))
                    .Select(DBQuery.SelectCount("Id").From("qSite").Where("Id", Compare.Equals, DBField.Field("qTask", "SiteId")).As("Sites"))
                    .From("qTask")
                    .LeftJoin("qSite").On(DBField.Field("qTask", "SiteId"), Compare.Equals, DBField.Field("qSite", "Id"))
                    .WhereAny(DBComparison.All(DBComparison.Compare(DBField.Field("qTask", "Status"), Compare.Equal, open),
                            DBComparison.Compare(DBFunction.IsNull(DBField.Field("qTask", "SiteId"), P(0)), Compare.GreaterThan, P(0))),
                        DBComparison.Compare(DBField.Field("qTask", "Title"), Compare.Equal, P("Alarm")))
                    .AndWhereNone(DBComparison.Compare(DBField.Field("qTask", "Title"), Compare.Like, P("R%")))
                    .OrderBy("qTask", "Hours", Order.Descending);
                // Where traced: Valve is Open with site 1; Alarm passes by title; Roof is Open but
                // excluded by LIKE 'R%'; Web check's IFNULL(SiteId, 0) is 0, not above 0. Ordered
                // by Hours descending gives Alarm (5) then Valve (3), both at North, each with one
                // matching site.
                Assert.Equal(new[] { "Alarm", "Valve" }, Column(c, query, "Title"));
                Assert.Equal(new[] { "North", "North" }, Column(c, query, "SiteName"));
                Assert.Equal(new[] { "1", "1" }, Column(c, query, "Sites"));

                // Open tasks by Hours ascending are Web check 1, Roof 2, Valve 3, and TopN 1 keeps
                // the first.
                Assert.Equal(new[] { "Web check" }, Column(c, DBQuery.SelectTopN(1).Field("Title").From("qTask").Where("Status", Compare.EqualTo, open).OrderBy("Hours", Order.Ascending), "Title"));

                // The inner query keeps the two smallest open hours, 1 and 2, so the outer Min and
                // Max over that aliased sub-select return 1 and 2.
                var range = c.ExecuteEntity(DBQuery.Select().Min("Hours").As("Least").Max("Hours").As("Most")
                    .From(DBQuery.Select().TopN(2).Field("Hours").From("qTask").Where(DBField.Field("Status"), Compare.Equal, open).OrderBy(DBField.Field("Hours"), Order.Ascending)).As("subq"));
                Assert.Equal(new[] { "1", "2" }, new[] { range["Least"].ToString(), range["Most"].ToString() });
            }
        }

        [Fact]
        public void NullBecomesIsNull_AndInTakesListsAndSubSelects()
        {
            using (var c = Open())
            {
                // Only Valve has no Done value and site 1.
                Assert.Equal(new[] { "Valve" }, Column(c, DBQuery.SelectAll("qTask").From("qTask").Where(DBField.Field("qTask", "Done"), Compare.IsNull, P(null))
                    .AndWhere(DBField.Field("qTask", "SiteId"), Compare.Is, P(1)), "Title"));
                Assert.Equal(new[] { "Alarm" }, Column(c, DBQuery.SelectAll().From("qTask").Where(DBField.Field("Done"), Compare.IsNot, P(null)), "Title"));
                // Comparing with DBConst.Null must be written as IS NULL, since = NULL would match
                // no row; only Web check has no site.
                Assert.Equal(new[] { "Web check" }, Column(c, DBQuery.SelectAll().From("qTask").Where(DBField.Field("SiteId"), Compare.Equals, DBConst.Null()), "Title"));

                Assert.Equal(new[] { "Valve", "Roof" }, Column(c, DBQuery.SelectFields("Title").From("qTask").AndWhereIn("qTask.Title", "Roof", "Valve"), "Title"));
                // An empty IN list yields no rows instead of failing.
                Assert.Empty(Column(c, DBQuery.SelectFields("Title").From("qTask").AndWhereIn("qTask.Title"), "Title"));

                // The sub-select returns site 1, whose two tasks, Valve and Alarm, are updated.
                Assert.Equal(2, c.Execute(DBQuery.Update("qTask").Set("Status", P("Closed")).Where(DBComparison.Compare(DBField.Field("qTask", "SiteId"), Compare.In,
                    DBQuery.Select(DBField.Field("qSite", "Id")).From("qSite").Where(DBField.Field("qSite", "Name"), Compare.EqualTo, P("North"))))));
                // NotEqual against null also becomes IS NOT NULL, deleting just Alarm, which
                // leaves Valve Closed and Roof and Web check Open.
                Assert.Equal(1, c.Execute(DBQuery.DeleteFrom("qTask").Where(DBField.Field("Done"), Compare.NotEqual, DBConst.Null())));
                Assert.Equal(new[] { "Closed", "Open", "Open" }, Column(c, DBQuery.SelectFields("Status").From("qTask"), "Status"));
            }
        }

        [Fact]
        public void InsertUpdateDelete_BindParametersInTextOrder()
        {
            using (var c = Open())
            {
                Assert.Equal(1, c.Execute(DBQuery.InsertInto("qSite").Fields("Id", "Name").Values(P(3), P("East"))));
                // The sub-select's parameter 3 appears in the SQL text before Hours' 9 and the
                // WHERE values, so binding must follow text order; task 4 becomes East with 9
                // hours.
                Assert.Equal(1, c.Execute(DBQuery.Update("qTask").AndSet(DBField.Field("qTask", "Title"),
                        DBQuery.Select(DBField.Field("qSite", "Name")).From("qSite").Where(DBField.Field("qSite", "Id"), Compare.Equals, P(3)))
                    .Set("Hours", P(9)).WhereField("Id", Compare.Equals, P(4)).WhereFieldEquals("Status", P("Open"))));
                // Inserts the result of the select: River's name with the constant New, leaving
                // Hours null.
                Assert.Equal(1, c.Execute(DBQuery.InsertInto("qTask").Fields("Title", "Status")
                    .Select(DBQuery.Select(DBField.Field("qSite", "Name"), DBParam.ParamWithValue(DbType.String, "New")).From("qSite")
                        .Where(DBField.Field("qSite", "Id"), Compare.Equals, P(2)))));
                // Of the tasks without Done, only Roof is at site 2.
                Assert.Equal(1, c.Execute(DBQuery.DeleteFrom("qTask").WhereField("Done", Compare.IsNull, P(null)).WhereField("qTask", "SiteId", Compare.Equals, P(2))));
                Assert.Equal(1, c.Execute(new DBCommand("UPDATE qTask SET Hours = ? WHERE Title = ? AND Done IS ?", 7L, "Alarm", "2024-01-01")));
                // A named value from an anonymous object is combined with a positional one that
                // the SQL refers to as @p1.
                Assert.Equal(1, c.ExecuteScalarInt(new DBCommand("SELECT COUNT(*) FROM qTask WHERE Hours = @hours AND Title = @p1", new { hours = 7 }, "Alarm")));

                var rows = c.ExecuteEntities("SELECT Title, Status, Hours FROM qTask ORDER BY rowid");
                // Rows in insertion order: Roof was deleted, Alarm's hours were set to 7, and
                // River's null hours print as nothing.
                Assert.Equal(new[] { "Valve Open 3", "Alarm Done 7", "East Open 9", "River New " }, rows.Select(r => $"{r["Title"]} {r["Status"]} {r["Hours"]}"));
            }
        }
    }
}
