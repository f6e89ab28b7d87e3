/*
 * Builds SQL text from small clause objects: fields, parameters, constants, ISNULL-style calls,
 * aggregates, tables, raw text, value lists and ordering. Each clause writes itself through
 * BuildStatement, using the builder for identifiers, parameters and dialect details. Composite
 * clauses hand their parts back to builder.WriteClause, so nesting recurses through the builder.
 * Values bind as parameters through DBParam, while DBConst writes most literals straight into the
 * text.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Velvobex.Portable.Query
{
    public abstract class DBClause
    {
        // Written as " AS [alias]" where the clause is a select item or a FROM/JOIN source.
        internal string Alias { get; set; }

        /// <summary>
        /// Writes this clause's SQL into the builder; none of the clauses here write their own
        /// Alias.
        /// </summary>
        public abstract void BuildStatement(DBStatementBuilder builder);
    }

    public class DBField : DBClause
    {
        internal string Table { get; private set; }
        internal string Name { get; private set; }

        /// <summary>
        /// A name with a dot is taken as table.field.
        /// </summary>
        public static DBField Field(string field)
        {
            // LastIndexOf splits at the final dot, so "dbo.Orders.Id" gives table "dbo.Orders" and
            // field "Id"; a null name throws.
            var dot = field.LastIndexOf('.');
            return dot < 0 ? new DBField { Name = field } : Field(field.Substring(0, dot), field.Substring(dot + 1));
        }

        public static DBField Field(string table, string field)
        {
            return new DBField { Table = table, Name = field };
        }

        /// <summary>
        /// Sets the alias on this instance and returns it, so every place holding the same field
        /// object sees the alias.
        /// </summary>
        public DBField As(string alias)
        {
            Alias = alias;
            return this;
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            // Without a table only the field name is written; each part goes through
            // WriteIdentifier on its own.
            if (Table != null)
            {
                builder.WriteIdentifier(Table);
                builder.Write(".");
            }
            builder.WriteIdentifier(Name);
        }
    }

    public class DBParam : DBClause
    {
        internal object Value { get; private set; }
        /// <summary>
        /// Null unless the two-argument factory set a DbType.
        /// </summary>
        internal DbType? Type { get; private set; }

        public static DBParam ParamWithValue(object value)
        {
            return new DBParam { Value = value };
        }

        public static DBParam ParamWithValue(DbType type, object value)
        {
            return new DBParam { Value = value, Type = type };
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            builder.WriteParameter(this);
        }
    }

    public class DBConst : DBClause
    {
        private string _sql;
        private DBParam _param;

        /// <summary>
        /// Only Null() produces this text; String("NULL") writes 'NULL' in quotes and is not null.
        /// </summary>
        internal bool IsNull => _sql == "NULL";

        public static DBConst Null()
        {
            return new DBConst { _sql = "NULL" };
        }

        public static DBConst Int32(int value)
        {
            // Invariant culture keeps the digits and minus sign independent of the current
            // culture, so -42 always writes as -42.
            return new DBConst { _sql = value.ToString(CultureInfo.InvariantCulture) };
        }

        public static DBConst String(string value)
        {
            // Single quotes are doubled, so it's writes as 'it''s'; a null string throws.
            return new DBConst { _sql = "'" + value.Replace("'", "''") + "'" };
        }

        // Bound as a parameter, so it compares like every other Guid value.
        public static DBConst Guid(System.Guid value)
        {
            return new DBConst { _param = DBParam.ParamWithValue(value) };
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            // Only Guid constants carry a parameter; all others write their literal text.
            if (_param != null)
                builder.WriteParameter(_param);
            else
                builder.Write(_sql);
        }
    }

    public class DBFunction : DBClause
    {
        private DBClause _value;
        private DBClause _replacement;

        public static DBFunction IsNull(DBClause value, DBClause replacement)
        {
            return new DBFunction { _value = value, _replacement = replacement };
        }

        public static DBFunction IsNull(string table, string field, DBClause replacement)
        {
            return IsNull(DBField.Field(table, field), replacement);
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            // The builder supplies the function name, so the SQL dialect decides which
            // null-replacement function is called.
            builder.Write(builder.IsNullFunction + "(");
            builder.WriteClause(_value);
            builder.Write(", ");
            builder.WriteClause(_replacement);
            builder.Write(")");
        }
    }

    public class DBAggregate : DBClause
    {
        private readonly string _function;
        private readonly DBClause _clause;

        /// <summary>
        /// Internal, so outside this assembly aggregates come only from factories such as Count.
        /// </summary>
        internal DBAggregate(string function, DBClause clause)
        {
            _function = function;
            _clause = clause;
        }

        public static DBAggregate Count(DBClause clause)
        {
            return new DBAggregate("COUNT", clause);
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            builder.Write(_function + "(");
            builder.WriteClause(_clause);
            builder.Write(")");
        }
    }

    public class DBTable : DBClause
    {
        public string Name { get; private set; }

        public static DBTable Table(string name)
        {
            return new DBTable { Name = name };
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            builder.WriteIdentifier(Name);
        }
    }

    internal class DBRawClause : DBClause
    {
        private readonly string _sql;

        public DBRawClause(string sql)
        {
            _sql = sql;
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            // The text is written exactly as given, with no quoting or escaping.
            builder.Write(_sql);
        }
    }

    // "(a, b, ...)": the values of an IN list or of an INSERT.
    internal class DBClauseList : DBClause
    {
        private readonly IEnumerable<DBClause> _items;

        public DBClauseList(IEnumerable<DBClause> items)
        {
            _items = items;
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            builder.Write("(");
            // Each item is written by WriteClause; the builder places the separators.
            builder.WriteList(_items, builder.WriteClause);
            builder.Write(")");
        }
    }

    internal class DBOrder : DBClause
    {
        private readonly DBClause _clause;
        private readonly Order _order;

        public DBOrder(DBClause clause, Order order)
        {
            _clause = clause;
            _order = order;
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            builder.WriteClause(_clause);
            // Any Order other than Ascending or Descending writes no keyword, leaving the
            // database's default direction.
            builder.Write(_order == Order.Ascending ? " ASC" : _order == Order.Descending ? " DESC" : "");
        }
    }
}
