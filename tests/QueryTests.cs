using System;
using System.Collections.Generic;
using System.Linq;
using Velvobex.Portable.Query;
using Velvobex.Portable.Query.SqLite;
using Velvobex.Portable.Synchronization;
using Xunit;

namespace Velvobex.Tests
{
    public class QueryTests
    {
        // What SQLiteEntityConnection.CreateCommandFromQuery does with a query.
        private static (string Sql, object[] Values) Build(DBQuery query)
        {
            using (var builder = new DBStatementSQLiteBuilder())
            {
                query.BuildStatement(builder);
                var values = builder.GetPassingParameters().Select(p => builder.CreateCommandParameter(null, p).Value).ToArray();
                return (builder.ToString().Trim(), values);
            }
        }

        private static DBParam P(object value) => DBParam.ParamWithValue(value);

        [Fact]
        public void Select_WhereAndOrderLimit_InSqlOrder_OneNumberPerParam()
        {
            var name = P("Alert");
            var (sql, values) = Build(DBQuery.SelectCount().From("sqlite_master").Where("tbl_name", Compare.Equal, name).AndWhere("name", Compare.Equal, name));
            Assert.Equal("SELECT COUNT(*) FROM [sqlite_master] WHERE [tbl_name] = @p1 AND [name] = @p1", sql);
            Assert.Equal(new object[] { "Alert" }, values);

            var query = DBQuery.SelectTopN(1).Field("ResourceId").From("velvobex_Resource").OrderBy("Path", Order.Descending)
                .Where("Title", Compare.EqualTo, P("t")).AndWhere("Type", Compare.NotEqualTo, P("code"));
            (sql, values) = Build(query);
            Assert.Equal("SELECT [ResourceId] FROM [velvobex_Resource] WHERE [Title] = @p1 AND [Type] <> @p2 ORDER BY [Path] DESC LIMIT 1", sql);
            Assert.Equal(new object[] { "t", "code" }, values);
            Assert.Equal(sql, Build(query).Sql);
        }

        [Fact]
        public void Conditions_AnyAllNone_GroupInParentheses_EmptyGroupsWriteNothing()
        {
            var u = Guid.NewGuid();
            var d = Guid.NewGuid();
            var query = DBQuery.SelectTableFields("H", "Id").From("H").WhereAny(
                DBComparison.All(DBComparison.Compare(DBFunction.IsNull(DBField.Field("H", "__User"), P(u)), Compare.EqualTo, P(u)),
                    DBComparison.Compare(DBField.Field("H", "__Processed"), Compare.Is, DBConst.Null())),
                DBComparison.Compare(DBField.Field("H", "__Export"), Compare.EqualTo, P(d)))
                .AndWhereNone(DBComparison.Compare(DBField.Field("Path"), Compare.Like, P("Web%")))
                .WhereAny(new DBComparison[0])
                .AndWhereAny(DBComparison.Any(DBComparison.Compare(DBField.Field("Path"), Compare.Equal, P("a"))));
            var (sql, values) = Build(query);
            Assert.Equal("SELECT [H].[Id] FROM [H] WHERE ((IFNULL([H].[__User], @p1) = @p2 AND [H].[__Processed] IS NULL) OR [H].[__Export] = @p3)"
                + " AND NOT ([Path] LIKE @p4) AND (([Path] = @p5))", sql);
            Assert.Equal(new object[] { u, u, d, "Web%", "a" }, values);
        }

        [Fact]
        public void Select_JoinsSubQueriesAndAliases()
        {
            var h = Guid.NewGuid();
            var query = DBQuery.SelectAll("A").Field(DBField.Field("Q", "Name").As("QuestionName"))
                .Select(DBQuery.SelectCount("Id").From("P").Where("AnswerId", Compare.Equals, DBField.Field("A", "Id")).As("PictureCount"))
                .From("A")
                .InnerJoin("Q").On(DBField.Field("A", "QuestionId"), Compare.Equals, DBField.Field("Q", "Id"))
                .LeftJoin("S").On(DBComparison.All(DBComparison.Compare(DBField.Field("S", "Id"), Compare.Equals, DBField.Field("A", "Id")),
                    DBComparison.Compare(DBFunction.IsNull(DBField.Field("S", "P"), DBConst.Guid(Guid.Empty)), Compare.NotEquals, P(h))))
                .Where(DBField.Field("A", "HeaderId"), Compare.Equals, P(h))
                .OrderBy("A", "Index").OrderBy("Q", "SortOrder", Order.Asc);
            var (sql, values) = Build(query);
            Assert.Equal("SELECT [A].*, [Q].[Name] AS [QuestionName], (SELECT COUNT([Id]) FROM [P] WHERE [AnswerId] = [A].[Id]) AS [PictureCount]"
                + " FROM [A] INNER JOIN [Q] ON [A].[QuestionId] = [Q].[Id] LEFT OUTER JOIN [S] ON ([S].[Id] = [A].[Id] AND IFNULL([S].[P], @p1) <> @p2)"
                + " WHERE [A].[HeaderId] = @p3 ORDER BY [A].[Index], [Q].[SortOrder] ASC", sql);
            Assert.Equal(new object[] { Guid.Empty, h, h }, values);

            (sql, values) = Build(DBQuery.Select().Min("TimeStamp").As("MinDate").Max("TimeStamp").As("MaxDate")
                .From(DBQuery.Select().TopN(100).Field("TimeStamp").From("G").Where(DBField.Field("D"), Compare.Equal, P(7))
                    .OrderBy(DBField.Field("TimeStamp"), Order.Ascending)).As("subq"));
            Assert.Equal("SELECT MIN([TimeStamp]) AS [MinDate], MAX([TimeStamp]) AS [MaxDate] FROM (SELECT [TimeStamp] FROM [G] WHERE [D] = @p1"
                + " ORDER BY [TimeStamp] ASC LIMIT 100) AS [subq]", sql);
            Assert.Equal(new object[] { 7 }, values);
        }

        [Fact]
        public void Null_BecomesIsNull_AndItsParameterIsNotPassed()
        {
            var (sql, values) = Build(DBQuery.SelectAll("Alert").From("Alert").Where(DBField.Field("Alert", "Notified"), Compare.IsNull, P(null))
                .AndWhere(DBField.Field("Alert", "Parent"), Compare.Is, P(null)).AndWhere(DBField.Field("Alert", "Kind"), Compare.Is, P(2))
                .AndWhere(DBField.Field("Alert", "Done"), Compare.IsNot, P(null)).AndWhere(DBField.Field("Alert", "Notes"), Compare.Equals, DBConst.Null()));
            Assert.Equal("SELECT [Alert].* FROM [Alert] WHERE [Alert].[Notified] IS NULL AND [Alert].[Parent] IS NULL AND [Alert].[Kind] IS @p1"
                + " AND [Alert].[Done] IS NOT NULL AND [Alert].[Notes] IS NULL", sql);
            Assert.Equal(new object[] { 2 }, values);

            (sql, values) = Build(DBQuery.DeleteFrom("XRaw").Where(DBField.Field("__Group"), Compare.NotEqual, DBConst.Null()));
            Assert.Equal("DELETE FROM [XRaw] WHERE [__Group] IS NOT NULL", sql);
            Assert.Empty(values);
        }

        [Fact]
        public void In_ValueListsAndSubSelects()
        {
            var (sql, values) = Build(DBQuery.SelectFields("Label").From("A").AndWhereIn("A.Id", "x", "y").AndWhereIn("A.Id")
                .AndWhere(DBFunction.IsNull(DBField.Field("A", "Visible"), DBConst.Int32(1)), Compare.Equals, DBConst.Int32(1))
                .AndWhereAny(DBComparison.Compare(DBField.Field("A", "Notes"), Compare.Equals, DBConst.String("it's"))));
            Assert.Equal("SELECT [Label] FROM [A] WHERE [A].[Id] IN (@p1, @p2) AND 1 = 0 AND IFNULL([A].[Visible], 1) = 1 AND ([A].[Notes] = 'it''s')", sql);
            Assert.Equal(new object[] { "x", "y" }, values);

            (sql, values) = Build(DBQuery.Update("Answer").Set("__Export", P(1)).Where(DBComparison.Compare(DBField.Field("Answer", "HeaderId"), Compare.In,
                DBQuery.Select(DBField.Field("Header", "Id")).From("Header").Where(DBField.Field("Header", "X"), Compare.EqualTo, P(2)))));
            Assert.Equal("UPDATE [Answer] SET [__Export] = @p1 WHERE [Answer].[HeaderId] IN (SELECT [Header].[Id] FROM [Header] WHERE [Header].[X] = @p2)", sql);
            Assert.Equal(new object[] { 1, 2 }, values);
        }

        [Fact]
        public void InsertUpdateDelete_WithParametersInTextOrder()
        {
            var (sql, values) = Build(DBQuery.InsertInto("velvobex_TableState").Fields("TableName", "State", "IsFirstSync")
                .Values(P("T"), P(SyncState.Healthy), P(true)));
            Assert.Equal("INSERT INTO [velvobex_TableState] ([TableName], [State], [IsFirstSync]) VALUES (@p1, @p2, @p3)", sql);
            Assert.Equal(new object[] { "T", 10, true }, values);

            (sql, values) = Build(DBQuery.Update("T").AndSet(DBField.Field("T", "Picture"),
                    DBQuery.Select(DBField.Field("S", "Picture")).From("S").Where(DBField.Field("S", "Id"), Compare.Equals, P(1)))
                .Set("State", P(2)).WhereField("Id", Compare.Equals, P(3)).WhereFieldEquals("Name", P(4)));
            Assert.Equal("UPDATE [T] SET [Picture] = (SELECT [S].[Picture] FROM [S] WHERE [S].[Id] = @p1), [State] = @p2 WHERE [Id] = @p3 AND [Name] = @p4", sql);
            Assert.Equal(new object[] { 1, 2, 3, 4 }, values);

            (sql, values) = Build(DBQuery.InsertInto("Log").Fields("TableName", "ObjectId")
                .Select(DBQuery.Select(DBParam.ParamWithValue(DbType.String, "T"), DBField.Field("T", "Id").As("ObjectId")).From("T")
                    .Where(DBField.Field("T", "c"), Compare.Equals, P(5))));
            Assert.Equal("INSERT INTO [Log] ([TableName], [ObjectId]) SELECT @p1, [T].[Id] AS [ObjectId] FROM [T] WHERE [T].[c] = @p2", sql);
            Assert.Equal(new object[] { "T", 5 }, values);

            (sql, values) = Build(DBQuery.DeleteFrom("A").WhereField("K", Compare.IsNull, P(null)).WhereField("A", "B", Compare.Equals, P(6)));
            Assert.Equal("DELETE FROM [A] WHERE [K] IS NULL AND [A].[B] = @p1", sql);
            Assert.Equal(new object[] { 6 }, values);
        }

        [Fact]
        public void RawCommand_ParametersByPosition_ListAsIs_ObjectByProperty()
        {
            var command = new DBCommand("UPDATE sync_info SET a = ? WHERE b = ? AND c = ?", 5L, null, SyncState.Healthy);
            Assert.Equal(new[] { "p1", "p2", "p3" }, command.Parameters.Select(p => p.ParameterName));
            Assert.Equal(new object[] { 5L, null, 10 }, command.Parameters.Select(p => p.Value));

            var list = new List<DBParameter> { new DBParameter { ParameterName = "p1", DbType = DbType.Guid, Value = Guid.Empty } };
            Assert.Same(list[0], new DBCommand("x", list).Parameters.Single());

            command = new DBCommand("SELECT @userId, @p1", new { userId = 3 }, "a");
            Assert.Equal(new[] { "userId", "p1" }, command.Parameters.Select(p => p.ParameterName));
            Assert.Equal(new object[] { 3, "a" }, command.Parameters.Select(p => p.Value));

            command = new DBCommand("Proc", CommandType.StoredProcedure);
            Assert.Equal(CommandType.StoredProcedure, command.CommandType);
            Assert.Empty(command.Parameters);
        }
    }
}
