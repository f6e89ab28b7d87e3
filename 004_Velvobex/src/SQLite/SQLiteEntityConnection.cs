/*
 * Wraps one pooled SQLite connection per database file behind the entity-connection interface. The
 * constructor turns a file name into a path under the documents folder and borrows a connection
 * from SQLiteConnectionPool; Dispose hands it back. Queries built as DBQuery pass through
 * CreateCommandFromQuery to become DBCommand text with positional parameters. Every call on the
 * connection runs inside ExecuteWithRetry, which repeats it while SQLite reports Busy. The static
 * caches for table existence, columns, resolved paths, sync checks and views are shared by all
 * instances and keyed mostly by database path. Nested transactions are counted in memory, so only
 * the outermost begin and commit reach SQLite.
 */
namespace SQLite
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;
	using System.Xml.Serialization;

	using Autofac;

	using Velvobex.Portable.Database;
	using Velvobex.Portable.Infrastructure;
	using Velvobex.Portable.Query;
	using Velvobex.Portable.Query.SqLite;
	using Velvobex.Portable.Repositories;
	using Velvobex.Portable.Services;
	using Velvobex.Portable.Synchronization;

	using SQLite;

	using static SQLite.SQLite3;

	public sealed class SQLiteEntityConnection : IEntityConnection, IDisposable
	{
		/// <summary>
		/// Holds weak references to live instances so ResetPool can dispose those still alive
		/// without keeping collected ones in memory; the constructor adds an entry and Dispose
		/// removes it.
		/// </summary>
		private static List<WeakReference<SQLiteEntityConnection>> connections = new List<WeakReference<SQLiteEntityConnection>>();
		/// <summary>
		/// Entries are "databasePath|tableName"; only tables found to exist are stored, so a
		/// missing table is queried again on every call.
		/// </summary>
		private static List<string> tableExists = new List<string>();
		/// <summary>
		/// Column names per "databasePath|tableName"; after a table's schema changes,
		/// ResetColumnCache must be called before new columns show up here.
		/// </summary>
		private static Dictionary<string, string[]> columnCache = new Dictionary<string, string[]>();
		/// <summary>
		/// Maps a database file name to its full path, filled once per name by the constructor and
		/// emptied by ResetPool.
		/// </summary>
		private static Dictionary<string, string> resolvedPaths = new Dictionary<string, string>();
		/// <summary>
		/// Database paths whose sync_info table has already been checked for the two sync-time
		/// columns.
		/// </summary>
		private static HashSet<string> syncInfoTableChecked = new HashSet<string>();
		/// <summary>
		/// Set while DeleteDatabaseInternal removes files, so the constructor refuses new instances
		/// during that window.
		/// </summary>
		private static bool _preventCreation = false;
		/// <summary>
		/// Per-table flag saying whether a name is a view, filled by ReadBlob; it is keyed by table
		/// name alone and neither Reset nor ResetPool clears it.
		/// </summary>
		private static readonly Dictionary<string, bool> _views = new Dictionary<string, bool>();
		private SQLiteConnection connection;
		private WeakReference<SQLiteEntityConnection> weakRef;
		/// <summary>
		/// Set when an inner Rollback runs inside a nested transaction, so the outermost Commit
		/// rolls back instead of committing.
		/// </summary>
		private bool rollbackRequired;
		/// <summary>
		/// Nesting depth beyond the outermost transaction; 0 means any open transaction is the real
		/// SQLite one.
		/// </summary>
		private int transactionCount;

		private string databaseFileName;
		private string databasePath;
		private bool useSchema;

		/// <summary>
		/// Parameterless constructor that creates a default database instance.
		/// </summary>
		public SQLiteEntityConnection()
			: this("Velvobex.db", true)
		{

		}

		/// <summary>
		/// Main constructor that returns an instance to the specified database.
		/// </summary>
		/// <param name="databaseFileName"></param>
		public SQLiteEntityConnection(string databaseFileName, bool useSchema)
		{
			// attempt to locate database in resolvers before appending path (use full path if not resolved)
			string fullPath = null;
			// Blocks construction while a delete is in progress, because the pool and library are
			// being shut down.
			if (_preventCreation)
			{
				throw new Exception("Resetting database, no new connections allowed");
			}

			// Each file name's path is computed once and reused; the default file name resolves to
			// a file inside the GetDbFolder folder.
			lock (resolvedPaths)
			{
				if (!resolvedPaths.TryGetValue(databaseFileName, out fullPath))
				{
					fullPath = Path.Combine(this.DatabaseFolder, databaseFileName);
					resolvedPaths.Add(databaseFileName, fullPath);
				}
			}

			this.useSchema = useSchema;
			this.databaseFileName = databaseFileName;
			this.databasePath = fullPath;

			// Reuses a pooled connection for this path when one is free; the lambda only runs when
			// a new connection has to be opened.
			this.connection = SQLiteConnectionPool.Current.Get(
				this.databasePath,
				() => { return SQLiteConnectionPool.Current.GetNewConnection(fullPath);  });

			// SQLite waits up to 60 seconds on a locked database before it raises Busy, which
			// ExecuteWithRetry then retries.
			this.connection.BusyTimeout = TimeSpan.FromSeconds(60);

			this.weakRef = new WeakReference<SQLiteEntityConnection>(this);
			connections.Add(this.weakRef);
		}

		#region Properties

		public bool UseSchema
		{
			get { return useSchema; }
		}
		#endregion

		#region Methods

		/// <summary>
		/// Returns the local database folder.
		/// </summary>
		/// <returns></returns>
		public static string GetDbFolder()
		{
			// Resolves to a subfolder of the user's documents folder and creates it on first use;
			// DatabaseFolder calls this on every access.
			var path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

			path = Path.Combine(path, "Velvobex");
			// create directory
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}

			return path;
		}

		public string DatabaseFolder => GetDbFolder();

		public async Task DeleteDatabase(Action callback = null)
		{
			await DeleteDatabaseInternal(callback, true);
		}

		/// <summary>
		/// When allDatabases is true, every .db and .cfg file in the folder is deleted; when false,
		/// only this instance's file is. The work runs synchronously and a completed task is
		/// returned, so an awaiting caller resumes after the files are gone.
		/// </summary>
		private Task DeleteDatabaseInternal(Action callback, bool allDatabases)
		{
			this.ExecuteWithRetry(() =>
			{
				try
				{
					// Disposes every live instance, this one included, so no pooled handle keeps a
					// file open; the pool is then cleared and the library shut down before any
					// file is deleted.
					this.ResetPool();

					_preventCreation = true;

					SQLiteConnectionPool.Current.Clear();
					SQLiteConnection.Shutdown();
					// This instance holds no connection afterwards, so callers need a new instance
					// to continue.
					this.connection = null;
					if (allDatabases)
					{
						var files = Directory.GetFiles(this.DatabaseFolder);
						if (files != null)
						{
							foreach (var file in files)
							{
								if (file.EndsWith(".db") || file.EndsWith(".cfg"))
								{
									File.Delete(file);
								}
							}
						}
					}
					else
					{
						File.Delete(this.databasePath);
					}

					this.Reset();
				}
				finally
				{
					// Cleared even when deletion throws, so later constructors are allowed again.
					_preventCreation = false;
				}

				// Runs only when deletion succeeded, since an exception from the block above skips
				// this line.
				callback?.Invoke();
			});

			return Task.CompletedTask;
		}

		public async Task ClearDatabase()
		{
			await DeleteDatabaseInternal(null, false);
		}

		public bool CheckDatabase()
		{
			// quick_check returns the single value "ok" when no problems are found; any other text
			// gives false.
			return ExecuteScalar<string>("PRAGMA quick_check") == "ok";
		}

		/// <summary>
		/// When true, Dispose returns at once and the connection is not handed back to the pool.
		/// </summary>
		public bool PreventDispose { get; set; }

		public void BeginTransaction()
		{
			// SQLite has no nested BEGIN, so an inner call only raises the depth and joins the
			// outer transaction; BeginTransactionImmediate takes the write lock at the start.
			if (connection.IsInTransaction)
			{
				this.transactionCount++;
			}
			else
			{
				this.ExecuteWithRetry(() => { this.connection.BeginTransactionImmediate(); });
			}
		}

		public void BeginExclusiveTransaction()
		{
			if (connection.IsInTransaction)
			{
				this.transactionCount++;
			}
			else
			{
				// A nested exclusive request likewise joins whatever kind of transaction is
				// already open.
				this.ExecuteWithRetry(() => { this.connection.BeginTransactionExclusive(); });
			}
		}

		/// <summary>
		/// Empties the static table, column and sync-check caches shared by every instance; _views
		/// and resolvedPaths are left as they are.
		/// </summary>
		public void Reset()
		{
			tableExists.Clear();
			this.ResetColumnCache();
			syncInfoTableChecked.Clear();
		}

		public void ResetColumnCache()
		{
			columnCache.Clear();
		}

		public void ResetPool()
		{
			// Iterates over a copy because Dispose removes entries from the list during the loop.
			foreach (var wr in connections.ToList())
			{
				SQLiteEntityConnection c;
				if (wr.TryGetTarget(out c))
				{
					if (c != null)
					{
						c.Dispose();
					}
				}
			}

			connections.Clear();

			this.Reset();

			SQLiteConnectionPool.Current.Clear();
			SQLiteConnection.Shutdown();

			resolvedPaths.Clear();

			// After the shutdown, re-initialises the library so later constructors can open new
			// connections.
			SQLiteConnection.Initialize();
		}

		/// <summary>
		/// Trace: Begin, Begin (depth 1), inner Rollback (depth 0, rollbackRequired set), then the
		/// outer Commit sees depth 0 with the flag set and rolls back, which also clears the flag.
		/// </summary>
		public void Commit()
		{
			if (transactionCount == 0)
			{
				if (this.rollbackRequired)
				{
					this.Rollback();
				}
				else
				{
					this.ExecuteWithRetry(() => { this.connection.Commit(); });
				}
			}
			else
			{
				transactionCount--;
			}
		}

		/// <summary>
		/// At depth 0 the real transaction is rolled back and the flag is cleared; deeper, it only
		/// unwinds one level and marks the outer transaction for rollback.
		/// </summary>
		public void Rollback()
		{
			if (transactionCount == 0)
			{
				this.ExecuteWithRetry(() => { this.connection.Rollback(); });
				this.rollbackRequired = false;
			}
			else
			{
				transactionCount--;
				this.rollbackRequired = true;
			}
		}

		/// <summary>
		/// Begin, run and Commit each act on one nesting level; on any exception exactly one level
		/// is rolled back and the exception is rethrown, so enclosing callers unwind in step.
		/// </summary>
		public void ExecuteInTransaction(Action<IEntityConnection> execute)
		{
			try
			{
				this.BeginTransaction();

				execute(this);

				this.Commit();
			}
			catch
			{
				this.Rollback();
				throw;
			}
		}

		public void ExecuteInExclusiveTransaction(Action<IEntityConnection> execute)
		{
			try
			{
				this.BeginExclusiveTransaction();

				execute(this);

				this.Commit();
			}
			catch
			{
				this.Rollback();
				throw;
			}
		}

		public int Execute(string sql, params object[] args)
		{

			return Execute(new DBCommand(sql, args));
		}

		/// <summary>
		/// Parameter values are passed by position to the ? placeholders in the text; parameter
		/// names are not used.
		/// </summary>
		public int Execute(DBCommand command)
		{
			return this.ExecuteWithRetry(() =>
			{
				return this.connection.Execute(command.CommandText, command.Parameters.Select(p => p.Value).ToArray());
			});
		}

		/// <summary>
		/// With the busy timeout at zero, a locked database raises Busy at once, and since there is
		/// no retry loop the exception reaches the caller; the previous timeout is restored in the
		/// finally block.
		/// </summary>
		public int ExecuteWithoutWaitAndRetry(DBCommand command)
		{
			var timeout = this.connection.BusyTimeout;
			try
			{
				this.connection.BusyTimeout = TimeSpan.Zero;
				return this.connection.Execute(command.CommandText, command.Parameters.Select(p => p.Value).ToArray());
			}
			finally
			{
				this.connection.BusyTimeout = timeout;
			}
		}

		public int Execute(DBCommand command, int? timeout)
		{
			return Execute(command);
		}

		public int Execute(DBQuery query)
		{
			return Execute(this.CreateCommandFromQuery(query));
		}

		public int ExecuteScalarInt(string sql, params object[] args)
		{
			return this.ExecuteScalarInt(new DBCommand(sql, args));
		}

		public int ExecuteScalarInt(DBCommand command)
		{
			return this.ExecuteScalar<int>(command);
		}

		public int ExecuteScalarInt(DBQuery query)
		{
			return this.ExecuteScalar<int>(query);
		}

		public object ExecuteScalar(string sql, params object[] args)
		{
			return this.ExecuteScalar(new DBCommand(sql, args));
		}

		public object ExecuteScalar(DBCommand command)
		{
			return this.ExecuteWithRetry(() =>
			{
				return this.connection.ExecuteScalar<object>(command.CommandText, command.Parameters.Select(p => p.Value).ToArray());
			});
		}

		public object ExecuteScalar(DBQuery query)
		{
			return this.ExecuteScalar(CreateCommandFromQuery(query));
		}

		public T ExecuteScalar<T>(string sql, params object[] args)
		{
			return this.ExecuteScalar<T>(new DBCommand(sql, args));
		}

		public T ExecuteScalar<T>(DBCommand command)
		{
			return this.ExecuteWithRetry(() =>
			{
				return this.connection.ExecuteScalar<T>(command.CommandText, command.Parameters.Select(p => p.Value).ToArray());
			});
		}

		public T ExecuteScalar<T>(DBQuery query)
		{
			return this.ExecuteScalar<T>(this.CreateCommandFromQuery(query));
		}

		public Entity ExecuteEntity(DBCommand command, int? timeout)
		{
			return this.ExecuteEntities(command).FirstOrDefault();
		}

		public Entity ExecuteEntity(DBCommand command)
		{
			return this.ExecuteEntities(command).FirstOrDefault();
		}

		public Entity ExecuteEntity(DBQuery query)
		{
			return this.ExecuteEntities(query).FirstOrDefault();
		}

		public Entity ExecuteEntity(string sql, params object[] args)
		{
			return this.ExecuteEntity(new DBCommand(sql, args));
		}

		public EntityCollection ExecuteEntities(string sql, params object[] args)
		{
			return this.ExecuteEntities(new DBCommand(sql, args));
		}

		public EntityCollection ExecuteEntities(DBCommand command)
		{
			// GetEntities returns the source table name and the rows; the collection also keeps
			// the command that produced them.
			var results = this.GetEntities<Entity>(command);
			return new EntityCollection(command, results.TableName, results.Entities);
		}

		public EntityCollection ExecuteEntities(DBQuery query)
		{
			var command = this.CreateCommandFromQuery(query);
			var results = this.GetEntities<Entity>(command);
			return new EntityCollection(command, results.TableName, results.Entities);
		}

		public T ExecuteEntity<T>(DBCommand command) where T : class
		{
			return this.ExecuteEntities<T>(command).FirstOrDefault();
		}

		public T ExecuteEntity<T>(DBQuery query) where T : class
		{
			return this.ExecuteEntities<T>(query).FirstOrDefault();
		}

		public T ExecuteEntity<T>(string sql, params object[] args) where T : class
		{
			return this.ExecuteEntity<T>(new DBCommand(sql, args));
		}

		public EntityCollection<T> ExecuteEntities<T>(string sql, params object[] args) where T : class
		{
			return this.ExecuteEntities<T>(new DBCommand(sql, args));
		}

		public EntityCollection<T> ExecuteEntities<T>(DBCommand command) where T : class
		{
			var results = this.GetEntities<T>(command);
			return new EntityCollection<T>(command, results.TableName, results.Entities);
		}

		public EntityCollection<T> ExecuteEntities<T>(DBQuery query) where T : class
		{
			return this.ExecuteEntities<T>(this.CreateCommandFromQuery(query));
		}

		public EntityDataSourceResult ExecuteEntities<T>(DBQuery query, string defaultSort, EntityDataSourceRequest request) where T : class
		{
			throw new NotSupportedException();
		}

		public EntityDataSourceResult ExecuteEntities<T>(DBCommand command, string defaultSort, EntityDataSourceRequest request) where T : class
		{
			throw new NotSupportedException();
		}

		public Task<EntityCollection<T>> ExecuteEntitiesAsync<T>(string sql, params object[] args) where T : class
		{
			return this.ExecuteEntitiesAsync<T>(new DBCommand(sql, args));
		}

		public Task<EntityCollection<T>> ExecuteEntitiesAsync<T>(DBCommand command) where T : class
		{
			// Runs the synchronous query inside a new task on this same connection, so it shares
			// the instance's transaction state.
			return Task.Factory.StartNew(() =>
			{
				return this.ExecuteEntities<T>(command);
			});
		}

		public Task<EntityCollection<T>> ExecuteEntitiesAsync<T>(DBQuery query) where T : class
		{
			return Task.Factory.StartNew(() =>
			{
				return this.ExecuteEntities<T>(query);
			});
		}

		public SprocResult<object> ExecuteSproc(string sproc, params object[] args)
		{
			throw new NotSupportedException();
		}

		public SprocResult<T> ExecuteSproc<T>(string sproc, params object[] args)
		{
			throw new NotSupportedException();
		}

		public void WriteBlob(string table, string column, string primaryKey, object primaryKeyValue, Stream stream)
		{
			// when writing to a view, we actually need to write to the table holding all of the data
			// NOT CURRENTLY ABLE TO WRITE TO VIEW COLUMNS that derive from other tables!
			if (this.ExecuteScalar<int>(new DBCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='view' AND name=?", table)) > 0)
			{
				table = table + "Raw";
			}

			// super not elegant, but for some bizarre reason you can't retrieve the rowid when you INSERT
			// even though that's how it's always done and it should be that easy.
			// the answer: add a dummy column to the table with a default when you create it
			// so we just find the row we want and get its rowid, which will us allow us to open up that row's blob
			var rowId = this.GetRowId(table, primaryKey, primaryKeyValue);

			// Joins the caller's transaction when one is open, so the zeroblob update and the
			// writes commit or roll back together.
			this.BeginTransaction();
			try
			{
				// we need to set the blob to sized 0s before we can write to it later
				this.Execute($"UPDATE {table} SET {column} = zeroblob({stream.Length}) WHERE {primaryKey} = ?", primaryKeyValue);

				// Starts at zero so the finally block still has a handle to pass to BlobClose when
				// opening fails.
				var blobHandle = IntPtr.Zero;

				try
				{
					blobHandle = this.ExecuteWithRetry(() =>
					{
						var bh = IntPtr.Zero;
						// Opens the row's blob for writing by rowid; an incremental blob write
						// cannot change the blob's size, which is why zeroblob sized it first.
						this.connection.BlobOpen(table, column, rowId, false, out bh);
						return bh;
					});

					// Saves the caller's position and restores it afterwards; a non-seekable
					// stream is read from wherever it currently is.
					var position = stream.CanSeek ? stream.Position : 0;
					if (stream.CanSeek)
					{
						stream.Position = 0;
					}

					try
					{
						// Buffer is at most 1 MiB (1048576 bytes): a 300 KB stream gets a 300 KB
						// buffer, a 5 MB stream is copied in 1 MiB chunks, and an empty stream
						// gets an empty buffer, so the loop ends after one read with nothing
						// written.
						var readBuffer = new byte[stream.Length > 1048576 ? 1048576 : stream.Length];

						// Starts above zero only to enter the loop, which ends when a read returns
						// 0.
						int bytesRead = int.MaxValue;
						var writeOffset = 0;
						while (bytesRead > 0)
						{
							if (stream is SqliteBlobStream)
							{
								// A SqliteBlobStream source is read through this connection, which
								// it needs passed in.
								bytesRead = ((SqliteBlobStream)stream).Read(this.connection, readBuffer, 0, readBuffer.Length);
							}
							else
							{
								bytesRead = stream.Read(readBuffer, 0, readBuffer.Length);
							}

							if (bytesRead > 0)
							{
								// write to blob at offset
								this.ExecuteWithRetry(() =>
								{
									return this.connection.BlobWrite(blobHandle, readBuffer, bytesRead, writeOffset);
								});

								// Advances by the bytes actually read; a 1.5 MiB stream writes at
								// offset 0 and then at 1048576.
								writeOffset += bytesRead;
							}
						}
					}
					finally
					{
						if (stream.CanSeek)
						{
							stream.Position = position;
						}
					}
				}
				finally
				{
					this.ExecuteWithRetry(() =>
					{
						try
						{
							// Close errors are swallowed so they don't replace an exception from
							// the write loop.
							this.connection.BlobClose(blobHandle);
						}
						catch (SQLiteException) { }
					});
				}

				// Commits only after the blob handle has been closed.
				this.Commit();
			}
			catch
			{
				this.Rollback();
				throw;
			}

		}

		public Stream ReadBlob(string table, string column, string primaryKey, object primaryKeyValue)
		{
			// The view lookup is cached after the first call; the check under the lock keeps a
			// second thread that finished first from causing a duplicate-key error.
			if (!_views.TryGetValue(table, out var isView))
			{
				var count = this.ExecuteScalar<int>(new DBCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='view' AND name=?", table));
				isView = count > 0;
				lock (_views)
				{
					if (!_views.ContainsKey(table))
					{
						_views.Add(table, isView);
					}
				}
			}

			if (isView)
			{
				table = table + "Raw";
			}

			// No data is read here; the stream receives the path, table and row key and reads when
			// the caller reads from it.
			return new SqliteBlobStream(this.databasePath, table, column, primaryKey, primaryKeyValue);
		}

		private int GetRowId(string table, string primaryKey, object primaryKeyValue)
		{
			// A missing row yields 0, which triggers up to 10 further queries with no delay
			// between them; if all of them return 0, 0 is returned.
			var rowid = this.ExecuteScalar<int>(string.Format("SELECT rowid FROM {0} WHERE {1} = ?", table, primaryKey), primaryKeyValue);

			//(need to grab the rowid somehow)
			if (rowid == 0)
			{
				for (int i = 10; i > 0; i--)
				{
					rowid = this.ExecuteScalar<int>(string.Format("SELECT rowid FROM {0} WHERE {1} = ?", table, primaryKey), primaryKeyValue);
					if (rowid > 0)
					{
						break;
					}
				}
			}

			return rowid;
		}


		private EntityResultSet<T> GetEntities<T>(DBCommand command) where T : class
		{
			// When useSchema is set, the schema is resolved from the container on every call; any
			// failure leaves it null and rows are read without a schema.
			return this.ExecuteWithRetry(() =>
			{
				SyncSchema schema = null;
				if (this.useSchema)
				{
					try
					{
						var schemaService = Bootstrapper.Container.Resolve<ISchemaService>();
						schema = schemaService.GetSchema(this);
					}
					catch { }
				}

				// most error handling is similar for when you actually execute
				return this.connection.QueryEntities<T>(command.CommandText, schema, command.Parameters.Select(p => p.Value).ToArray());
			});
		}

		private DBCommand CreateCommandFromQuery(DBQuery query)
		{
			using (var statementBuilder = new DBStatementSQLiteBuilder())
			{
				// Only select queries rooted on a table can be amended by a script; every other
				// query goes straight to the builder.
				if (query is DBSelectQuery)
				{
					var selectQuery = (DBSelectQuery)query;
					var rootSet = selectQuery.RootSet;
					if (rootSet != null && rootSet.Root is DBTable)
					{
						var tbl = rootSet.Root as DBTable;
                                            // Internal tables (velvobex_ prefix and sqlite_master)
                                            // and queries marked IgnoreScript skip the script
                                            // hook.
                                            if (!tbl.Name.StartsWith("velvobex_")
                                                && tbl.Name != "sqlite_master"
                                                && !selectQuery.IgnoreScript)
						{
							// Passes the select query object itself to a "<table>.ApplyQuery"
							// script function, which may change it before SQL is generated.
							this.AmendQueryViaScript(tbl.Name, selectQuery);
						}
					}
				}

				// build statement using builder
				query.BuildStatement(statementBuilder);
				var text = statementBuilder.ToString().Trim();

				var command = new DBCommand();
				command.Query = query;
				command.CommandText = text;
				command.CommandType = query.GetCommandType();

				// Parameters are added in the builder's order, which has to match the order of the
				// ? placeholders in the text.
				if (statementBuilder.HasParameters)
				{
					var passingParameters = statementBuilder.GetPassingParameters();
					foreach (var parameter in passingParameters)
					{
						var dbParameter = statementBuilder.CreateCommandParameter(command, parameter);
						command.Parameters.Add(dbParameter);
					}
				}

				return command;
			}
		}

		/// <summary>
		/// Does nothing when there is no container, no snippet repository or no matching function;
		/// script errors are swallowed, so the query then runs unchanged.
		/// </summary>
		private void AmendQueryViaScript(string name, params object[] arguments)
		{
			// execute query through snippets if available
			if (Bootstrapper.Container != null && Bootstrapper.Container.IsRegistered<ISnippetRepository>())
			{
				// check if we have a query snippet
				var functionName = String.Format("{0}.ApplyQuery", name);
				try
				{
                    var scriptEngine = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine();
					if (scriptEngine.HasFunction(functionName))
					{
						scriptEngine.CallFunction(functionName, arguments);
					}

				}
				catch { }
			}
		}
        #endregion

        /// <summary>
        /// Returns the column names for the table in question (in physical order)
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string[] GetColumnsForTable(string tableName)
        {
            // The path is part of the key, so the same table name in two database files is cached
            // separately.
            var cacheKey = this.databasePath + "|" + tableName;
            if (!columnCache.TryGetValue(cacheKey, out var columns))
            {
                // execute SQL against connection pragma
                columns = this.ExecuteEntities(new DBCommand("PRAGMA table_info(" + tableName + ")"))
                    .Select(c => c["name"].ToString())
                    .ToArray();

                // Checks again under the lock because another thread may have added the same key
                // since the lookup.
                lock (columnCache)
                {
                    if (!columnCache.ContainsKey(cacheKey))
                    {
                        columnCache.Add(cacheKey, columns);
                    }
                }
            }


            return columns;
        }

        /// <summary>
		/// Checks whether a table currently exists in the database with that name.
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns>A flag indicating whether the table exists in the database.</returns>
		public bool TableExists(string tableName)
		{
			// Only positive results are cached, so a table created later is found on the next
			// call.
			var cacheKey = this.databasePath + "|" + tableName;
			if (tableExists.Contains(cacheKey))
			{
				return true;
			}

			// create query that checks master table on sqlite to see if the columns query
			var table = DBParam.ParamWithValue(tableName);
			// Requiring both tbl_name and name to match excludes indexes and triggers on the
			// table; type is not filtered, so a view with that name also counts as existing.
			var exists =
				this.ExecuteScalar<int>(
				DBQuery.SelectCount()
					.From("sqlite_master")
					.Where("tbl_name", Compare.Equal, table)
					.AndWhere("name", Compare.Equal, table)) > 0;

			if (exists)
			{
				tableExists.Add(cacheKey);
			}

			return exists;
		}

		/// <summary>
		/// Returns the sync anchor value (first sync ID).
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public long GetInsertAnchorValue(string tableName)
		{
			// Each anchor getter first ensures the table and the row exist, so a table that has
			// never synced reads 0.
			this.EnsureSyncInfoTable(tableName);

			var query = new DBCommand("SELECT last_insert_sync FROM sync_info WHERE table_name = ?", tableName);
			return this.ExecuteScalar<long>(query);
		}

		/// <summary>
		/// Returns the sync anchor value (first sync ID).
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public long GetUpdateAnchorValue(string tableName)
		{
			this.EnsureSyncInfoTable(tableName);

			var query = new DBCommand("SELECT last_update_sync FROM sync_info WHERE table_name = ?", tableName);
			return this.ExecuteScalar<long>(query);
		}

		/// <summary>
		/// Returns the sync anchor value (first sync ID).
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public long GetDeleteAnchorValue(string tableName)
		{
			this.EnsureSyncInfoTable(tableName);

			var query = new DBCommand("SELECT last_delete_sync FROM sync_info WHERE table_name = ?", tableName);
			return this.ExecuteScalar<long>(query);
		}

		/// <summary>
		/// Sets the version ID for the sync anchor value (first sync ID).
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="version"></param>
		public void SetInsertAnchorValue(string tableName, long version)
		{
			this.EnsureSyncInfoTable(tableName);

			var command = new DBCommand("UPDATE sync_info SET last_insert_sync = ? WHERE table_name = ?;", version, tableName);
			this.Execute(command);
		}

		/// <summary>
		/// Sets the version ID for the sync anchor value (first sync ID).
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="version"></param>
		public void SetUpdateAnchorValue(string tableName, long version)
		{
			this.EnsureSyncInfoTable(tableName);

			var command = new DBCommand("UPDATE sync_info SET last_update_sync = ? WHERE table_name = ?;", version, tableName);
			this.Execute(command);
		}
		/// <summary>
		/// Sets the version ID for the sync anchor value (first sync ID).
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="version"></param>
		public void SetDeleteAnchorValue(string tableName, long version)
		{
			this.EnsureSyncInfoTable(tableName);

			var command = new DBCommand("UPDATE sync_info SET last_delete_sync = ? WHERE table_name = ?;", version, tableName);
			this.Execute(command);
		}

		public DateTimeOffset? GetLastSyncBeginValue(string tableName)
		{
			this.EnsureSyncInfoTable(tableName);

			var query = new DBCommand("SELECT last_sync_begin FROM sync_info WHERE table_name = ?", tableName);
			// Reads null until SetBeginSyncValue has run, because the inserted row leaves both
			// sync-time columns empty.
			return this.ExecuteScalar<DateTimeOffset?>(query);
		}

		/// <summary>
		/// Records the current time as the start of the sync.
		/// </summary>
		/// <param name="tableName"></param>
		public void SetBeginSyncValue(string tableName)
		{
			this.EnsureSyncInfoTable(tableName);

			// Stored as round-trip "O" text, which keeps the time offset for the DateTimeOffset
			// read in GetLastSyncBeginValue.
			var command = new DBCommand("UPDATE sync_info SET last_sync_begin = ? WHERE table_name = ?;", DateTimeOffset.Now.ToString("O"), tableName);
			this.Execute(command);
		}

		public DateTimeOffset? GetLastSyncEndValue(string tableName)
		{
			this.EnsureSyncInfoTable(tableName);

			var query = new DBCommand("SELECT last_sync_end FROM sync_info WHERE table_name = ?", tableName);
			return this.ExecuteScalar<DateTimeOffset?>(query);
		}

		/// <summary>
		/// Records the current time as the end of the sync.
		/// </summary>
		/// <param name="tableName"></param>
		public void SetEndSyncValue(string tableName)
		{
			this.EnsureSyncInfoTable(tableName);

			var command = new DBCommand("UPDATE sync_info SET last_sync_end = ? WHERE table_name = ?;", DateTimeOffset.Now.ToString("O"), tableName);
			this.Execute(command);
		}

		public bool IsSqlServer => false;


		private void EnsureSyncInfoTable(string tableName)
		{
			// ensure we have a sync info table
			if (!this.TableExists("sync_info"))
			{
				// table_name has no declared type, while the three anchors are REAL.
				this.Execute(new DBCommand("CREATE TABLE IF NOT EXISTS sync_info (table_name, last_insert_sync REAL, last_update_sync REAL, last_delete_sync REAL, last_sync_begin TEXT, last_sync_end TEXT);"));
			}

			// Checks the columns once per database path until Reset clears the set.
			if (!syncInfoTableChecked.Contains(this.databasePath))
			{
				// ensure last_sync_end and last_sync_start are there
				var columns = this.GetColumnsForTable("sync_info");
				// A table with only the first four columns gets the two text columns added; one
				// created by the statement above already has six and is left alone.
				if (columns.Length == 4)
				{
					// upgrade our table
					this.Execute(new DBCommand("ALTER TABLE [sync_info] ADD [last_sync_begin] TEXT NULL;"));
					this.Execute(new DBCommand("ALTER TABLE [sync_info] ADD [last_sync_end] TEXT NULL;"));
				}

				syncInfoTableChecked.Add(this.databasePath);
			}

			// ensure we have at least 1 row for the sync info record
			if (this.ExecuteScalar<long>(new DBCommand("SELECT COUNT(*) FROM sync_info WHERE table_name = ?", tableName)) == 0)
			{
				// A new row starts all three anchors at 0 and leaves both sync times null.
				this.Execute(new DBCommand("INSERT INTO sync_info (table_name, last_insert_sync, last_update_sync, last_delete_sync) VALUES (?,?,?,?)", tableName, 0, 0, 0));
			}
		}

		/// <summary>
		/// Repeats the action until it succeeds or throws a SQLiteException other than Busy. There
		/// is no attempt limit; each try may already wait up to BusyTimeout inside SQLite. Other
		/// exception types pass straight through.
		/// </summary>
		private void ExecuteWithRetry(Action action)
		{
			// be retry logical here
			while (true)
			{

				try
				{
					action();
					break;
				}
				catch (SQLiteException e)
				{
					if (e.Result != Result.Busy)
					{
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Same loop as the void overload; the last successful call's result is returned.
		/// </summary>
		private T ExecuteWithRetry<T>(Func<T> func)
		{
			T result = default(T);

			// be retry logical here
			while (true)
			{
				try
				{
					result = func();
					break;
				}
				catch (SQLiteException e)
				{
					if (e.Result != Result.Busy)
					{
						throw;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Hands the connection back to the pool instead of closing it, then clears both fields, so
		/// a second Dispose neither removes anything nor puts the connection back again.
		/// </summary>
		public void Dispose()
		{
			if (this.PreventDispose)
			{
				return;
			}

			lock (connections)
			{
				if (connections.Contains(this.weakRef))
				{
					connections.Remove(this.weakRef);
				}
			}

			if (this.connection != null)
			{
				SQLiteConnectionPool.Current.Put(this.databasePath, this.connection);
			}

			this.connection = null;
			this.weakRef = null;
		}

    }
}
