/*
 * Enumerations shared by the query builders and the database layer: column types, command kinds,
 * parameter direction, comparison operators and sort order.
 */
namespace Velvobex.Portable.Query
{
    /// <summary>
    /// Numbered as System.Data.DbType.
    /// </summary>
    public enum DbType
    {
        Binary = 1,
        Boolean = 3,
        DateTime = 6,
        Decimal = 7,
        Guid = 9,
        Int32 = 11,
        Int64 = 12,
        String = 16,
        DateTimeOffset = 27
    }

    public enum CommandType
    {
        Text = 1,
        StoredProcedure = 4,
        GetEntities = 1024
    }

    public enum ParameterDirection
    {
        Input = 1
    }

    public enum Compare
    {
        Equals,
        /// <summary>
        /// These aliases share the value of Equals, so a switch on Compare treats Equal and EqualTo
        /// exactly as Equals.
        /// </summary>
        Equal = Equals,
        EqualTo = Equals,
        NotEqual,
        NotEquals = NotEqual,
        NotEqualTo = NotEqual,
        LessThan,
        GreaterThan,
        GreaterThanOrEqual,
        Like,
        Is,
        IsNot,
        IsNull,
        /// <summary>
        /// DBComparison writes IN for In and for any value its switch does not list.
        /// </summary>
        In
    }

    public enum Order
    {
        Default,
        Ascending,
        Descending,
        Asc = Ascending,
        Desc = Descending
    }
}
