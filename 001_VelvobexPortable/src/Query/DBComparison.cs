using System.Linq;
using Op = Velvobex.Portable.Query.Compare;

namespace Velvobex.Portable.Query
{
    /// <summary>
    /// Either "left op right", or a group of comparisons joined by AND/OR in parentheses. A group
    /// with no comparisons writes nothing.
    /// </summary>
    public class DBComparison : DBClause
    {
        private DBClause _left;
        private Op _op;
        private DBClause _right;
        private DBComparison[] _items;
        private string _joiner;
        private bool _not;

        internal bool IsEmpty => _items != null && _items.All(i => i.IsEmpty);

        public static DBComparison Compare(DBClause left, Compare op, DBClause right)
        {
            return new DBComparison { _left = left, _op = op, _right = right };
        }

        public static DBComparison Any(params DBComparison[] items)
        {
            return new DBComparison { _items = items, _joiner = " OR " };
        }

        public static DBComparison All(params DBComparison[] items)
        {
            return new DBComparison { _items = items, _joiner = " AND " };
        }

        internal static DBComparison None(DBComparison[] items)
        {
            return new DBComparison { _items = items, _joiner = " OR ", _not = true };
        }

        public override void BuildStatement(DBStatementBuilder builder)
        {
            if (_items != null)
            {
                if (IsEmpty)
                    return;
                builder.Write(_not ? "NOT (" : "(");
                builder.WriteList(_items.Where(i => !i.IsEmpty), i => i.BuildStatement(builder), _joiner);
                builder.Write(")");
                return;
            }

            // NULL on the right turns =, <>, IS and IS NOT into IS [NOT] NULL; a null parameter
            // does so for IS and IS NOT. The right side is then not written, nor is its parameter.
            var nullConst = _right is DBConst && ((DBConst)_right).IsNull;
            var nullValue = nullConst || _right is DBParam && ((DBParam)_right).Value == null;
            string sql;
            switch (_op)
            {
                case Op.Equals: sql = nullConst ? " IS NULL" : " = "; break;
                case Op.NotEqual: sql = nullConst ? " IS NOT NULL" : " <> "; break;
                case Op.LessThan: sql = " < "; break;
                case Op.GreaterThan: sql = " > "; break;
                case Op.GreaterThanOrEqual: sql = " >= "; break;
                case Op.Like: sql = " LIKE "; break;
                case Op.Is: sql = nullValue ? " IS NULL" : " IS "; break;
                case Op.IsNot: sql = nullValue ? " IS NOT NULL" : " IS NOT "; break;
                case Op.IsNull: sql = " IS NULL"; break;
                default: sql = " IN "; break;
            }

            builder.WriteClause(_left);
            builder.Write(sql);
            if (!sql.EndsWith("NULL"))
                builder.WriteClause(_right);
        }
    }
}
