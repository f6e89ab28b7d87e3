namespace Velvobex.Portable.Database
{
    /// <summary>
    /// A stream read straight from an entity column, so a holder can point at that column instead of copying it.
    /// </summary>
    public interface IEntityBinaryStream
    {
        object PrimaryKeyValue { get; }

        string TableName { get; }

        string ColumnName { get; }
    }
}
