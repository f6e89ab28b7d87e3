namespace Velvobex.Portable.Query.SqLite
{
    public class DBStatementSQLiteBuilder : DBStatementBuilder
    {
        protected internal override string IsNullFunction => "IFNULL";

        protected override string QuoteIdentifier(string name)
        {
            return "[" + name + "]";
        }

        // SQLite has no TOP; the row count goes in LIMIT at the end.
        protected internal override void WriteTop(int count)
        {
        }

        protected internal override void WriteLimit(int count)
        {
            Write(" LIMIT " + count);
        }
    }
}
