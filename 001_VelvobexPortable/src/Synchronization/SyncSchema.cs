/*
 * Holds the table schemas exchanged in a sync and picks tables out of that list by name or by
 * whether each is a customer table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Velvobex.Portable.Database;
using Velvobex.Portable.Serialization;

namespace Velvobex.Portable.Synchronization
{
	[DataContract(Namespace = "")]
	public class SyncSchema
	{
		public SyncSchema()
		{
			Tables = new List<SyncSchemaTable>();
		}

		[DataMember(EmitDefaultValue = false)]
		public bool IsAuthorized { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public List<SyncSchemaTable> Tables { get; set; }

		public SyncSchemaTable GetTable(string tableName)
		{
			// Returns null when no table matches and throws InvalidOperationException when more
			// than one table answers the name.
			return Tables.SingleOrDefault(t => t.IsTableForName(tableName));
		}

		public IEnumerable<SyncSchemaTable> GetAllTables()
		{
			return Tables;
		}

		public IEnumerable<SyncSchemaTable> GetCustomerTables()
		{
			return Tables.Where(t => t.IsCustomerTable);
		}

		public IEnumerable<SyncSchemaTable> GetSystemTables()
		{
			return Tables.Where(t => !t.IsCustomerTable);
		}

		public SyncSchemaTable this[string tableName] => GetTable(tableName);

		public void RemoveSystemTables()
		{
			// Changes the list in place, so afterwards GetSystemTables yields nothing and
			// GetAllTables equals GetCustomerTables.
			Tables.RemoveAll(p => !p.IsCustomerTable);
		}
	}
}
