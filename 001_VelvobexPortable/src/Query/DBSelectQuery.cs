/*
 * DBTableSet and DBJoin hold the FROM part: one root clause, plus joins in call order, each join
 * with an optional ON comparison. DBSelectQuery keeps select items, ORDER BY terms and the row
 * count in fields of its own. It creates the table set lazily on the first From or join. Every
 * chaining call returns through Next, which records in _last the clause that a following As should
 * rename. BuildStatement gives the row count to the dialect builder twice, before the select list
 * and at the end, so each dialect can place it where its SQL requires.
 */
using System.Collections.Generic;
using System.Linq;

namespace Velvobex.Portable.Query
{
    /// <summary>
    /// The FROM source and its joins.
    /// </summary>
    public class DBTableSet
    {
        /// <summary>
        /// Joins are written after the root, in the order they were added.
        /// </summary>
        internal readonly List<DBJoin> Joins = new List<DBJoin>();

        /// <summary>
        /// FROM is written only when Root is set. Joins added without a From call are not written
        /// at all.
        /// </summary>
        public DBClause Root { get; internal set; }
    }

    internal class DBJoin
    {
        public string Kind;
        public DBClause Table;
        /// <summary>
        /// Stays null unless On is called after the join, and then the join is written without ON.
        /// </summary>
        public DBComparison On;
    }

    /// <summary>
    /// The clauses are written in SQL order whatever order the methods are called in. As names the
    /// item just added by Field, Select, SelectRaw, Count, Min, Max, From or a join; after any
    /// other call it names the query itself.
    /// </summary>
    public class DBSelectQuery : DBQuery
    {
        private readonly List<DBClause> _items = new List<DBClause>();
        private readonly List<DBClause> _order = new List<DBClause>();
        /// <summary>
        /// Null means no row limit. TopN sets it, and a later TopN replaces the earlier value.
        /// </summary>
        private int? _top;
        private DBClause _last;

        internal bool Distinct { get; set; }

        public bool IgnoreScript { get; set; }

        /// <summary>
        /// Null until the first From, InnerJoin or LeftJoin call creates it.
        /// </summary>
        public DBTableSet RootSet { get; private set; }

        public DBSelectQuery TopN(int count)
        {
            _top = count;
            // Next(null) makes a following As rename the query rather than the previous item.
            return Next(null);
        }

        public DBSelectQuery Field(DBClause field)
        {
            _items.Add(field);
            // Items are written in the order they were added, each followed by AS and its alias
            // when it has one.
            return Next(field);
        }

        public DBSelectQuery Field(string field)
        {
            return Field(DBField.Field(field));
        }

        public DBSelectQuery Field(string table, string field)
        {
            return Field(DBField.Field(table, field));
        }

        public DBSelectQuery Select(DBClause clause)
        {
            return Field(clause);
        }

        public DBSelectQuery Select(string field)
        {
            return Field(field);
        }

        public DBSelectQuery SelectRaw(string sql)
        {
            return Field(new DBRawClause(sql));
        }

        public DBSelectQuery Count()
        {
            return Field(DBAggregate.Count(DBField.Field("*")));
        }

        public DBSelectQuery Min(string field)
        {
            return Field(new DBAggregate("MIN", DBField.Field(field)));
        }

        public DBSelectQuery Max(string field)
        {
            return Field(new DBAggregate("MAX", DBField.Field(field)));
        }

        /// <summary>
        /// After Where, OrderBy, On or TopN, _last is null and the alias goes to the query itself.
        /// WriteItem writes that alias when this query is used as a FROM source or a select item of
        /// another query.
        /// </summary>
        public DBSelectQuery As(string alias)
        {
            (_last ?? this).Alias = alias;
            return this;
        }

        public DBSelectQuery From(string table)
        {
            return From(DBTable.Table(table));
        }

        public DBSelectQuery From(DBSelectQuery subQuery)
        {
            return From((DBClause)subQuery);
        }

        private DBSelectQuery From(DBClause root)
        {
            // Reuses a table set created by an earlier join. A second From call replaces the root
            // and keeps the joins.
            RootSet = RootSet ?? new DBTableSet();
            RootSet.Root = root;
            // Next(root) lets As name the table or sub-query, which WriteItem writes after it.
            return Next(root);
        }

        public DBSelectQuery InnerJoin(string table)
        {
            return Join("INNER JOIN", DBTable.Table(table));
        }

        public DBSelectQuery InnerJoin(DBTable table, DBClause left, Compare op, DBClause right)
        {
            return Join("INNER JOIN", table).On(left, op, right);
        }

        public DBSelectQuery LeftJoin(string table)
        {
            return Join("LEFT OUTER JOIN", DBTable.Table(table));
        }

        private DBSelectQuery Join(string kind, DBTable table)
        {
            RootSet = RootSet ?? new DBTableSet();
            // A join may be added before From. Its text is written only once a root exists.
            RootSet.Joins.Add(new DBJoin { Kind = kind, Table = table });
            // Next(table) lets an immediately following As give the joined table an alias.
            return Next(table);
        }

        public DBSelectQuery On(DBClause left, Compare op, DBClause right)
        {
            return On(DBComparison.Compare(left, op, right));
        }

        public DBSelectQuery On(DBComparison comparison)
        {
            // Sets the ON comparison of the most recent join, and a second On call replaces it. On
            // needs a join first: a null RootSet or an empty join list throws.
            RootSet.Joins.Last().On = comparison;
            return Next(null);
        }

        public DBSelectQuery Where(DBClause left, Compare op, DBClause right)
        {
            return Where(DBComparison.Compare(left, op, right));
        }

        public DBSelectQuery Where(string field, Compare op, DBClause right)
        {
            return Where(DBField.Field(field), op, right);
        }

        public DBSelectQuery Where(string table, string field, Compare op, DBClause right)
        {
            return Where(DBField.Field(table, field), op, right);
        }

        public DBSelectQuery Where(DBComparison comparison)
        {
            // Every condition goes into the shared Conditions list and is joined to the others
            // with AND when the query is written.
            Conditions.Add(comparison);
            return Next(null);
        }

        public DBSelectQuery AndWhere(DBClause left, Compare op, DBClause right)
        {
            return Where(left, op, right);
        }

        public DBSelectQuery AndWhere(string field, Compare op, DBClause right)
        {
            return Where(field, op, right);
        }

        public DBSelectQuery AndWhere(string table, string field, Compare op, DBClause right)
        {
            return Where(table, field, op, right);
        }

        public DBSelectQuery WhereField(string table, string field, Compare op, DBClause right)
        {
            return Where(table, field, op, right);
        }

        public DBSelectQuery WhereFieldEquals(string field, DBClause value)
        {
            return Where(field, Compare.Equals, value);
        }

        public DBSelectQuery WhereAny(params DBComparison[] comparisons)
        {
            // With no comparisons the group is empty, and WriteWhere leaves it out.
            return Where(DBComparison.Any(comparisons));
        }

        public DBSelectQuery WhereAll(params DBComparison[] comparisons)
        {
            return Where(DBComparison.All(comparisons));
        }

        public DBSelectQuery AndWhereAny(params DBComparison[] comparisons)
        {
            return WhereAny(comparisons);
        }

        public DBSelectQuery AndWhereNone(params DBComparison[] comparisons)
        {
            // Written as NOT (a OR b), which holds only when none of the comparisons holds. An
            // empty group adds nothing.
            return Where(DBComparison.None(comparisons));
        }

        /// <summary>
        /// Each value becomes a parameter; with no values nothing matches.
        /// </summary>
        public DBSelectQuery AndWhereIn(string field, params object[] values)
        {
            // An IN list needs at least one value. Without one, the constant comparison 1 = 0 is
            // written instead, and it is false for every row.
            if (values.Length == 0)
                return Where(DBConst.Int32(1), Compare.Equals, DBConst.Int32(0));
            // Example: AndWhereIn("Id", 3, 5) writes Id IN with a list of two new parameters. On a
            // fresh builder these are named @p1 and @p2.
            return Where(DBField.Field(field), Compare.In, new DBClauseList(values.Select(DBParam.ParamWithValue).ToList()));
        }

        public DBSelectQuery OrderBy(DBClause clause, Order order)
        {
            // Terms are written in call order, separated by commas. Order.Default is passed on to
            // DBOrder unchanged.
            _order.Add(new DBOrder(clause, order));
            return Next(null);
        }

        public DBSelectQuery OrderBy(string field, Order order)
        {
            return OrderBy(DBField.Field(field), order);
        }

        public DBSelectQuery OrderBy(string table, string field)
        {
            return OrderBy(table, field, Order.Default);
        }

        public DBSelectQuery OrderBy(string table, string field, Order order)
        {
            return OrderBy(DBField.Field(table, field), order);
        }

        private DBSelectQuery Next(DBClause last)
        {
            // Every chaining call passes through here. The clause given, or null, decides what a
            // following As renames.
            _last = last;
            return this;
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            // DISTINCT and then whatever the dialect writes for TOP come before the select list.
            builder.Write(Distinct ? "SELECT DISTINCT " : "SELECT ");
            if (_top.HasValue)
                builder.WriteTop(_top.Value);
            // WriteList writes nothing for an empty list, so the * stands alone.
            if (_items.Count == 0)
                builder.Write("*");
            builder.WriteList(_items, builder.WriteItem);
            if (RootSet != null && RootSet.Root != null)
            {
                builder.Write(" FROM ");
                // WriteItem puts a sub-query root in parentheses and adds its alias.
                builder.WriteItem(RootSet.Root);
                foreach (var join in RootSet.Joins)
                {
                    builder.Write(" " + join.Kind + " ");
                    builder.WriteItem(join.Table);
                    if (join.On != null)
                    {
                        builder.Write(" ON ");
                        join.On.BuildStatement(builder);
                    }
                }
            }
            WriteWhere(builder);
            if (_order.Count > 0)
            {
                builder.Write(" ORDER BY ");
                builder.WriteList(_order, o => o.BuildStatement(builder));
            }
            if (_top.HasValue)
                builder.WriteLimit(_top.Value);
        }
    }
}
