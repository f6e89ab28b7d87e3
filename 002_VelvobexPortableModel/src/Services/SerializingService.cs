/*
 * Stores values as JSON text in a key/value table whose table and column names each subclass
 * supplies. GetValue reads through the caller's connection or opens its own, and returns
 * default(T) when the table or row is absent. SetValue always opens its own connection and, in one
 * exclusive transaction, creates the table if needed, removes the key's row and inserts the new
 * one. Reset does nothing unless a subclass overrides it.
 */
using Newtonsoft.Json;
using Velvobex.Portable.Database;
using Velvobex.Portable.Query;

namespace Velvobex.Portable.Model.Services
{
	/// <summary>
	/// Keeps values as JSON in a local key/value table, one row per key.
	/// </summary>
	public abstract class SerializingService
	{
		private readonly IDatabaseFactory _databaseFactory;

		protected SerializingService(IDatabaseFactory databaseFactory)
		{
			_databaseFactory = databaseFactory;
		}

		protected abstract string TableName { get; }

		protected abstract string ColumnName { get; }

		/// <summary>
		/// A null connection uses a connection of its own; a missing table or key gives default(T).
		/// </summary>
		protected T GetValue<T>(IEntityConnection connection, string key)
		{
			if (connection == null)
			{
				using (var ownConnection = _databaseFactory.GetConnection())
				{
					// The recursive call receives a non-null connection, so it takes the lookup
					// path below, and the connection is disposed once the value returns.
					return GetValue<T>(ownConnection, key);
				}
			}

			if (!connection.TableExists(TableName))
			{
				return default(T);
			}

			var json = connection.ExecuteScalar<string>(DBQuery.SelectFields(ColumnName).From(TableName)
				.WhereFieldEquals("Key", DBParam.ParamWithValue(key)));
			return json == null ? default(T) : JsonConvert.DeserializeObject<T>(json);
		}

		protected void SetValue<T>(string key, T value)
		{
			// Serialising before the connection opens keeps serialisation errors out of the
			// transaction.
			var json = JsonConvert.SerializeObject(value);
			using (var connection = _databaseFactory.GetConnection())
			{
				connection.ExecuteInExclusiveTransaction(c =>
				{
					c.Execute(new DBCommand("CREATE TABLE IF NOT EXISTS [" + TableName + "] ([Key] TEXT NOT NULL, [" + ColumnName + "] TEXT NULL)"));
					// The table has no unique constraint on Key, so deleting first is what keeps
					// at most one row per key.
					c.Execute(DBQuery.DeleteFrom(TableName).WhereField("Key", Compare.Equals, DBParam.ParamWithValue(key)));
					c.Execute(DBQuery.InsertInto(TableName).Fields("Key", ColumnName).Values(DBParam.ParamWithValue(key), DBParam.ParamWithValue(json)));
				});
			}
		}

		public virtual void Reset()
		{
		}
	}
}
