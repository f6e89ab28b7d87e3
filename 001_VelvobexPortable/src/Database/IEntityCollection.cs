/*
 * A list of entities that also reports the name of its table.
 */
using System.Collections.Generic;

namespace Velvobex.Portable.Database
{
    public interface IEntityCollection<T> : IList<T>
    {
        string TableName { get; }
    }
}
