using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Velvobex.Portable.Serialization;

namespace Velvobex.Portable.Synchronization
{
	/// <summary>
	/// contains sync changes between client and server
	/// クライアントとサーバとの間で行われた同期の結果
	/// </summary>
	[DataContract(Namespace = "")]
	public class SyncChangesResult
	{
		/// <summary>
		/// Keyed by the table object, so lookups rely on SyncSchemaTable equality; two instances
		/// for one table count separately unless it is overridden.
		/// </summary>
		Dictionary<SyncSchemaTable, SyncChanges> tables = new Dictionary<SyncSchemaTable, SyncChanges>();

		/// <summary>
		/// whether device is authorized or not
		/// 認証された端末かどうか
		/// </summary>
		public bool IsAuthorized { get; set; }

		/// <summary>
		/// changes
		/// </summary>
		public int Changes { get { lock (tables) return tables.Sum(v => v.Value.Changes); } }

		/// <summary>
		/// updated records
		/// </summary>
		public int Updated { get { lock (tables) return tables.Sum(v => v.Value.Updated); } }

		/// <summary>
		/// inserted records
		/// </summary>
		public int Inserted { get { lock (tables) return tables.Sum(v => v.Value.Inserted); } }

		/// <summary>
		/// deleted records
		/// 削除されたレコード数
		/// </summary>
		public int Deleted { get { lock (tables) return tables.Sum(v => v.Value.Deleted); } }

		/// <summary>
		/// Changes grows by any count, while the other counters step by one.
		/// </summary>
		public void IncrementChanges(SyncSchemaTable table, int count)
		{
			GetChangesForTable(table).Changes += count;
		}

		public void IncrementInserted(SyncSchemaTable table)
		{
			GetChangesForTable(table).Inserted += 1;
		}

		public void IncrementUpdated(SyncSchemaTable table)
		{
			GetChangesForTable(table).Updated += 1;
		}

		public void IncrementDeleted(SyncSchemaTable table)
		{
			GetChangesForTable(table).Deleted += 1;
		}


		/// <summary>
		/// Matches by name and returns null when absent; throws if two keys share a name.
		/// </summary>
		public SyncChanges GetChangesForTable(string tableName)
		{
			lock (tables)
				return tables.Where(k => k.Key.TableName == tableName).Select(k => k.Value).SingleOrDefault();
		}

		/// <summary>
		/// Creates the entry on first use; the lock guards the add, and the sums and the name
		/// lookup read under it too.
		/// </summary>
		SyncChanges GetChangesForTable(SyncSchemaTable table)
		{
			lock (tables)
			{
				if (tables.ContainsKey(table))
					return tables[table];

				tables.Add(table, new SyncChanges());
				return tables[table];
			}
		}

		public override string ToString()
		{
			return $"[SyncChangesResult: IsAuthorized={IsAuthorized}, Changes={Changes}, Updated={Updated}, Inserted={Inserted}, Deleted={Deleted}]";
		}
	}

	/// <summary>
	/// Counters are long here, unlike the int counters in SyncChanges.
	/// </summary>
	[DataContract(Namespace = "")]
	public class SyncTableStatus
	{
		public string TableName { get; set; }

		public long Updated { get; set; }

		public long Inserted { get; set; }

		public long Deleted { get; set; }
	}

	[DataContract(Namespace = "")]
	public class SyncResetState
	{
		public string TableName { get; set; }

		public bool ResetUserData { get; set; }

		public bool ResetGroupData { get; set; }

		public long Timestamp { get; set; }

		public bool Skip { get; set; }

		public override string ToString()
		{
			return $"{TableName}: Reset User: {ResetUserData}, Reset Group: {ResetGroupData}, Timestamp: {Timestamp}, Skip: {Skip}";
		}
	}

	[DataContract(Namespace = "")]
	public class SyncResult
	{
	}
}
