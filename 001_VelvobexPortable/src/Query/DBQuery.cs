/*
 * Static factories start SELECT, UPDATE, INSERT and DELETE builders. Each builder gathers its
 * parts through chained calls that return the builder itself, and writes SQL only when
 * BuildStatement is handed a DBStatementBuilder. UPDATE, DELETE and SELECT share the Conditions
 * list. WriteWhere turns that list into one WHERE clause, drops empty groups and writes nothing
 * when none are left. UPDATE writes its SET pairs in call order, and INSERT writes a VALUES list
 * or a nested SELECT after its optional column list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Velvobex.Portable.Query
{
    public abstract class DBQuery : DBClause
    {
        // WHERE conditions; every Where/AndWhere call adds one, joined with AND.
        internal readonly List<DBComparison> Conditions = new List<DBComparison>();

        /// <summary>
        /// Each clause becomes a select item, in the order given. With no clauses the item list
        /// stays empty, and DBSelectQuery.BuildStatement then writes * in its place.
        /// </summary>
        public static DBSelectQuery Select(params DBClause[] clauses)
        {
            var query = new DBSelectQuery();
            foreach (var clause in clauses)
                query.Field(clause);
            return query;
        }

        public static DBSelectQuery SelectAll()
        {
            // Adds * as an explicit item instead of relying on the * that BuildStatement writes
            // for an empty item list.
            return Select(DBField.Field("*"));
        }

        public static DBSelectQuery SelectAll(string table)
        {
            return Select(DBField.Field(table, "*"));
        }

        public static DBSelectQuery SelectFields(params string[] fields)
        {
            return Select(fields.Select(f => (DBClause)DBField.Field(f)).ToArray());
        }

        public static DBSelectQuery SelectTableFields(string table, params string[] fields)
        {
            return Select(fields.Select(f => (DBClause)DBField.Field(table, f)).ToArray());
        }

        public static DBSelectQuery SelectCount()
        {
            // Select() starts with no items, so the COUNT aggregate added by Count becomes the
            // only item and the empty-list * is not written.
            return Select().Count();
        }

        public static DBSelectQuery SelectCount(string field)
        {
            return Select(DBAggregate.Count(DBField.Field(field)));
        }

        public static DBSelectQuery SelectTopN(int count)
        {
            // The count is only stored here. BuildStatement passes it to the dialect builder both
            // before the select list (WriteTop) and at the end (WriteLimit), and the dialect
            // decides where it appears.
            return Select().TopN(count);
        }

        public static DBSelectQuery SelectDistinct()
        {
            // Starts with no items, so unless fields are added later this writes SELECT DISTINCT
            // *.
            return new DBSelectQuery { Distinct = true };
        }

        public static DBUpdateQuery Update(string table)
        {
            return new DBUpdateQuery(table);
        }

        public static DBInsertQuery InsertInto(string table)
        {
            return new DBInsertQuery(table);
        }

        public static DBDeleteQuery DeleteFrom(string table)
        {
            return new DBDeleteQuery(table);
        }

        /// <summary>
        /// Query builders produce plain SQL text unless a subclass overrides this.
        /// </summary>
        public virtual CommandType GetCommandType()
        {
            return CommandType.Text;
        }

        internal void WriteWhere(DBStatementBuilder builder)
        {
            // IsEmpty is true for a group whose items are all empty, including a group with no
            // items at all, such as WhereAny(). Filtering such groups here keeps a query made only
            // of empty groups from writing a bare WHERE keyword.
            var conditions = Conditions.Where(c => !c.IsEmpty).ToList();
            if (conditions.Count == 0)
                return;
            builder.Write(" WHERE ");
            // Example: Where(a) followed by WhereAny(b, c) writes WHERE a AND (b OR c). Each
            // condition keeps its own parentheses from DBComparison.
            builder.WriteList(conditions, c => c.BuildStatement(builder), " AND ");
        }
    }

    public class DBUpdateQuery : DBQuery
    {
        private readonly string _table;
        /// <summary>
        /// Pairs are kept in call order, and the same field may be added twice. Each pair is
        /// written as quoted field = value.
        /// </summary>
        private readonly List<KeyValuePair<string, DBClause>> _values = new List<KeyValuePair<string, DBClause>>();

        internal DBUpdateQuery(string table)
        {
            _table = table;
        }

        public DBUpdateQuery Set(string field, DBClause value)
        {
            _values.Add(new KeyValuePair<string, DBClause>(field, value));
            return this;
        }

        public DBUpdateQuery AndSet(string field, DBClause value)
        {
            return Set(field, value);
        }

        // SET targets are written without their table.
        public DBUpdateQuery AndSet(DBField field, DBClause value)
        {
            return Set(field.Name, value);
        }

        public DBUpdateQuery Where(DBClause left, Compare op, DBClause right)
        {
            return Where(DBComparison.Compare(left, op, right));
        }

        public DBUpdateQuery Where(DBComparison comparison)
        {
            Conditions.Add(comparison);
            return this;
        }

        public DBUpdateQuery AndWhere(DBComparison comparison)
        {
            return Where(comparison);
        }

        public DBUpdateQuery WhereField(string field, Compare op, DBClause right)
        {
            return Where(DBField.Field(field), op, right);
        }

        public DBUpdateQuery WhereFieldEquals(string field, DBClause value)
        {
            return WhereField(field, Compare.Equals, value);
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            builder.Write("UPDATE ");
            builder.WriteIdentifier(_table);
            builder.Write(" SET ");
            // Pairs are separated by commas. With no Set call, SET is followed by nothing.
            builder.WriteList(_values, v =>
            {
                builder.WriteIdentifier(v.Key);
                builder.Write(" = ");
                builder.WriteClause(v.Value);
            });
            // WHERE comes after the SET list. With no conditions the UPDATE applies to every row
            // of the table.
            WriteWhere(builder);
        }
    }

    public class DBInsertQuery : DBQuery
    {
        private readonly string _table;
        /// <summary>
        /// Null until Fields is called. Null means no column list is written.
        /// </summary>
        private string[] _fields;
        private DBClause _values;

        internal DBInsertQuery(string table)
        {
            _table = table;
        }

        public DBInsertQuery Fields(params string[] fields)
        {
            _fields = fields;
            return this;
        }

        public DBInsertQuery Values(params DBClause[] values)
        {
            // Values and Select both assign _values, so whichever is called last wins.
            _values = new DBClauseList(values);
            return this;
        }

        public DBInsertQuery Select(DBSelectQuery select)
        {
            _values = select;
            return this;
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            builder.Write("INSERT INTO ");
            builder.WriteIdentifier(_table);
            // Without Fields the column list is left out, so the values must follow the table's
            // own column order.
            if (_fields != null)
            {
                builder.Write(" (");
                builder.WriteList(_fields, builder.WriteIdentifier);
                builder.Write(")");
            }
            // A nested SELECT follows the column list directly. It is written through
            // BuildStatement rather than WriteClause, so it gets no parentheses. Values or Select
            // must have been called first, because _values is used without a null check.
            builder.Write(_values is DBSelectQuery ? " " : " VALUES ");
            _values.BuildStatement(builder);
        }
    }

    public class DBDeleteQuery : DBQuery
    {
        private readonly string _table;

        internal DBDeleteQuery(string table)
        {
            _table = table;
        }

        public DBDeleteQuery Where(DBClause left, Compare op, DBClause right)
        {
            // Each call adds one comparison, and WriteWhere joins them with AND.
            Conditions.Add(DBComparison.Compare(left, op, right));
            return this;
        }

        public DBDeleteQuery AndWhere(DBClause left, Compare op, DBClause right)
        {
            return Where(left, op, right);
        }

        public DBDeleteQuery WhereField(string field, Compare op, DBClause right)
        {
            return Where(DBField.Field(field), op, right);
        }

        public DBDeleteQuery WhereField(string table, string field, Compare op, DBClause right)
        {
            return Where(DBField.Field(table, field), op, right);
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            builder.Write("DELETE FROM ");
            builder.WriteIdentifier(_table);
            // With no conditions WriteWhere writes nothing, and the statement removes every row.
            WriteWhere(builder);
        }
    }
}
