using System.Collections.Generic;
using System.Linq;
using Velvobex.Portable.Serialization;

namespace Velvobex.Portable.Database
{
    /// <summary>
    /// Server result for a table.
    /// </summary>
    /// <remarks>
    /// This is an untyped result from the database.
    /// </remarks>
    public class EntityResultSet : EntityResultSet<Entity>
    {

    }

    /// <summary>
    /// Server result for a table.
    /// </summary>
    public class EntityResultSet<T>
    {
        /// <summary>
        /// Name of the table.
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Enumeration of results.
        /// </summary>
        public IEnumerable<T> Entities { get; set; }
    }
}
