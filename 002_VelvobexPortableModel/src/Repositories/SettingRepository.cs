/*
 * Caches the key/value rows of velvobex_Settings in a dictionary that loads on first read and
 * stays until Reset sets it to null. Reads go through ReadSettings, which first makes sure the
 * table exists. SetSetting upserts one row in an exclusive transaction, then swaps in an updated
 * copy of the cache under _syncRoot, so a dictionary already handed out by GetAllSettings is not
 * altered.
 */
using System.Collections.Generic;
using System.Linq;
using Velvobex.Portable.Database;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;

namespace Velvobex.Portable.Model.Repositories
{
	public class SettingRepository : ISettingRepository,IResettable
	{
		private readonly IDatabaseFactory _databaseFactory;

		public SettingRepository(IDatabaseFactory databaseFactory)
		{
			_databaseFactory = databaseFactory;
		}

        private Dictionary<string, string> _settings;

        public void Reset()
        {
            lock (_syncRoot)
            {
                _settings = null;
            }
        }

        object _syncRoot = new object();

        public Dictionary<string, string>  GetAllSettings()
        {
            ReadSettings();
            return _settings;
        }

	    private void ReadSettings()
	    {
		    if (_settings != null) return;

		    using (var connection = _databaseFactory.GetConnection())
		    {
                AssertSettingTable(connection);

		        var builder = DBQuery.SelectFields("Key", "Value").From("velvobex_Settings");

		        // A NULL Value becomes an empty string; ToDictionary throws if the same Key
		        // appears in two rows.
		        _settings = connection.ExecuteEntities(builder).ToDictionary(k => k["Key"].ToString(), v => v["Value"] == null ? "":v["Value"].ToString());
		    }
	    }

		public string GetSetting(string key)
		{
			return GetSetting(key, null);
		}

		/// <summary>
		/// Returns defaultValue only when the key is absent; a key stored with a NULL value yields
		/// an empty string instead.
		/// </summary>
		public string GetSetting(string key, string defaultValue)
		{
            ReadSettings();
		    string value;

            if (!_settings.TryGetValue(key, out value))
		        return defaultValue;

			return value;
		}

		public void SetSetting(string key, string value)
		{
			using (var connection = _databaseFactory.GetConnection())
			{
                this.SetSetting(connection, key, value);
			}
		}

		public void SetSetting(IEntityConnection entityConnection, string key, string value)
		{
            // Loads the cache before writing, which also makes sure the table exists.
            ReadSettings();
			entityConnection.ExecuteInExclusiveTransaction(c =>
			{
				// Counting first, then updating or inserting inside the exclusive transaction,
				// keeps one row per key.
				if (c.ExecuteScalar<int>(DBQuery.SelectCount("Key").From("velvobex_Settings").WhereFieldEquals("Key", DBParam.ParamWithValue(key))) > 0)
				{
				    c.Execute(DBQuery.Update("velvobex_Settings").Set("Value", DBParam.ParamWithValue(value)).WhereFieldEquals("Key", DBParam.ParamWithValue(key)));
                }
				else
				{
                    c.Execute(DBQuery.InsertInto("velvobex_Settings").Fields("Key", "Value").Values(DBParam.ParamWithValue(key), DBParam.ParamWithValue(value)));
				}

			});

		    lock (_syncRoot)
		    {
		        // After a Reset the cache stays empty here, and the next read reloads it from the
		        // table.
		        if (_settings == null) return;

		        // The old dictionary is left as it was and replaced whole. The value is cached as
		        // passed, so a null stays null until a reload maps it to an empty string.
		        var settings = new Dictionary<string, string>(_settings);
		        if (settings.ContainsKey(key))
		            settings.Remove(key);

		        settings.Add(key,value);
		        _settings = settings;
		    }
		}


        private void AssertSettingTable(IEntityConnection connection)
        {
            // Runs on every cache load. An existing table needs no lock, so a read inside another
            // connection's transaction (a log line in a sync) does not wait on it for ever; the
            // exclusive transaction prevents two callers creating the table at once.
            if (connection.TableExists("velvobex_Settings")) return;
            connection.ExecuteInExclusiveTransaction(c => 
            {
                // Checked again inside the transaction because another caller may have created the
                // table after the first check.
                if (!c.TableExists("velvobex_Settings"))
                {
                    if (c.IsSqlServer)
                    {
                        c.Execute(new DBCommand(
                            "CREATE TABLE [velvobex_Settings] ([Key] NVARCHAR(256) NOT NULL, [Value] NVARCHAR(MAX) NULL)"));
                    }
                    else
                    {
                        c.Execute(new DBCommand(
                            "CREATE TABLE IF NOT EXISTS [velvobex_Settings] (Key TEXT NOT NULL, Value TEXT NULL)"));
                    }
                }
            });
        }
    }
}
