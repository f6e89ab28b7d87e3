/*
 * Wraps the native SQLite3 API for one database connection. The constructor opens a handle from a
 * zero-terminated UTF-8 path. Each query builds a command whose arguments are bound in order, runs
 * it, and can time and log it. A single-level transaction flag is kept in step with BEGIN, COMMIT
 * and ROLLBACK. Blob reads and writes go straight to the handle, and Close, Dispose or the
 * finalizer release it. Every non-OK native result becomes a SQLiteException carrying the result
 * code, and an Error whose message is "database is locked" is reported as Busy instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Runtime;
using Velvobex.Portable.Database;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.Logging;

namespace SQLite
{
    public class SQLiteException : Exception
    {
        /// <summary>
        /// Native result code behind the failure; BeginTransactionInternal switches on it to decide
        /// how to undo its depth change.
        /// </summary>
        public SQLite3.Result Result { get; private set; }

        protected SQLiteException(SQLite3.Result r, string message) : base(message)
        {
            Result = r;
        }

        /// <summary>
        /// Factory used for every throw in this file.
        /// </summary>
        public static SQLiteException New(SQLite3.Result r, string message)
        {
            return new SQLiteException(r, message);
        }
    }

    public class SQLiteConnection : IDisposable
    {
        /// <summary>
        /// Shared by all connections; used only to write timing lines when TimeExecution is on.
        /// </summary>
        private static Logger log = Logger.GetLogger(typeof(SQLiteConnection));
        private bool _open;
        private TimeSpan _busyTimeout;
        /// <summary>
        /// Created lazily by the first timed call and reused by later ones, so timing state is per
        /// connection and assumes one call at a time.
        /// </summary>
        private Stopwatch _sw;
        /// <summary>
        /// Running total across every timed Execute and ExecuteScalar on this connection; it is
        /// never reset.
        /// </summary>
        private long _elapsedMilliseconds = 0;
        /// <summary>
        /// Only ever 0 or 1: begin moves it from 0 to 1, and commit or rollback swaps it back to 0,
        /// so nesting is refused rather than counted.
        /// </summary>
        private int _transactionDepth = 0;

        /// <summary>
        /// Compared against Handle to tell whether a native handle is live; Close resets Handle to
        /// this value.
        /// </summary>
        internal static readonly IntPtr NullHandle = default(IntPtr);
        internal static bool sqliteDirectorySet = false;

        public IntPtr Handle { get; private set; }
        public string DatabasePath { get; private set; }

        public bool TimeExecution { get; set; }
        public bool Trace { get; set; }
        public bool StoreDateTimeAsTicks { get; private set; }

        public SQLiteConnection(string databasePath, bool storeDateTimeAsTicks = false)
            : this(databasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, storeDateTimeAsTicks)
        { }

        Random _rand = new Random();

        public SQLiteConnection(string databasePath, SQLiteOpenFlags openFlags, bool storeDateTimeAsTicks = false)
        {
            this.Trace = false;
            this.TimeExecution = false;

            DatabasePath = databasePath;
            IntPtr handle;
            // The handle is stored before the result is checked, so a failed open still leaves
            // whatever handle SQLite returned on the object.
            var r = SQLite3.Open(GetNullTerminatedUtf8(DatabasePath), out handle, (int)openFlags, IntPtr.Zero);
            this.Handle = handle;
            if (r != SQLite3.Result.OK)
            {
                throw SQLiteException.New(r, String.Format("Could not open database file: {0} ({1})", DatabasePath, r));
            }
            _open = true;

            this.StoreDateTimeAsTicks = storeDateTimeAsTicks;

            // Set after the handle exists so the setter forwards it to SQLite: 0.1 s becomes 100
            // ms of retrying on a locked database.
            BusyTimeout = TimeSpan.FromSeconds(0.1);
        }
        /// <summary>
        /// The array is one byte longer than the UTF-8 byte count, and that last byte stays zero as
        /// the terminator; "a.db" gives 4 bytes plus a trailing 0, 5 in all.
        /// </summary>
        static byte[] GetNullTerminatedUtf8(string s)
        {
            var utf8Length = System.Text.Encoding.UTF8.GetByteCount(s);
            var bytes = new byte[utf8Length + 1];
            System.Text.Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
            return bytes;
        }
        public TimeSpan BusyTimeout
        {
            get { return _busyTimeout; }
            set
            {
                _busyTimeout = value;
                // Before a handle exists, the value is only remembered and not applied.
                if (Handle != NullHandle)
                {
                    SQLite3.BusyTimeout(Handle, (int)_busyTimeout.TotalMilliseconds);
                }
            }
        }

        protected virtual SQLiteCommand NewCommand()
        {
            return new SQLiteCommand(this);
        }

        public SQLiteCommand CreateCommand(string cmdText, params object[] ps)
        {
            // Also true after Close, because Close clears _open.
            if (!_open)
                throw SQLiteException.New(SQLite3.Result.Error, "Cannot create commands from unopened database");

            var cmd = NewCommand();
            cmd.CommandText = cmdText;
            // Arguments are bound in the order given, matching positional placeholders in the SQL.
            foreach (var o in ps)
            {
                cmd.Bind(o);
            }
            return cmd;
        }

        public int Execute(string query, params object[] args)
        {
            var cmd = CreateCommand(query, args);

            if (TimeExecution)
            {
                if (_sw == null)
                {
                    _sw = new Stopwatch();
                }
                _sw.Reset();
                _sw.Start();
            }

            // Worked timing example: a 250 ms call followed by a 1750 ms call logs "Finished in
            // 1750 ms (2.0 s total)".
            int r = cmd.ExecuteNonQuery();

            if (TimeExecution)
            {
                _sw.Stop();
                _elapsedMilliseconds += _sw.ElapsedMilliseconds;
                log.Custom("sqlite", string.Format("Finished in {0} ms ({1:0.0} s total)", _sw.ElapsedMilliseconds, _elapsedMilliseconds / 1000.0));
            }

            return r;
        }

        public T ExecuteScalar<T>(string query, params object[] args)
        {
            var cmd = CreateCommand(query, args);

            if (TimeExecution)
            {
                if (_sw == null)
                {
                    _sw = new Stopwatch();
                }
                _sw.Reset();
                _sw.Start();
            }

            // Same timing scheme as Execute; the conversion to T is left to the command.
            var r = cmd.ExecuteScalar<T>();

            if (TimeExecution)
            {
                _sw.Stop();
                _elapsedMilliseconds += _sw.ElapsedMilliseconds;
                log.Custom("sqlite", string.Format("Finished in {0} ms ({1:0.0} s total)", _sw.ElapsedMilliseconds, _elapsedMilliseconds / 1000.0));
            }

            return r;
        }

        public bool IsInTransaction
        {
            get { return _transactionDepth > 0; }
        }

        public void BeginTransaction()
        {
            BeginTransactionInternal("BEGIN TRANSACTION");
        }

        public void BeginTransactionExclusive()
        {
            BeginTransactionInternal("BEGIN EXCLUSIVE");
        }

        public void BeginTransactionImmediate()
        {
            BeginTransactionInternal("BEGIN IMMEDIATE");
        }

        private void BeginTransactionInternal(string transaction)
        {
            // Atomically claims depth 1 only when it was 0; any other value means a transaction is
            // already open.
            if (Interlocked.CompareExchange(ref _transactionDepth, 1, 0) == 0)
            {
                try
                {
                    Execute(transaction);
                }
                catch (Exception ex)
                {
                    if (ex is SQLiteException) {
                        var x = (SQLiteException) ex;
                        // NoMem, Interrupt, IOError and Full go through Rollback, which resets
                        // depth and issues ROLLBACK. Busy only releases the claim, and other
                        // SQLite results leave depth at 1.
                        switch (x.Result)
                        {
                            case SQLite3.Result.NoMem:
                            case SQLite3.Result.Interrupt:
                            case SQLite3.Result.IOError:
                            case SQLite3.Result.Full:
                                Rollback();
                                break;
                            case SQLite3.Result.Busy:
                                Interlocked.Decrement(ref _transactionDepth);
                                break;
                        }
                    }
                    else {
                        // A non-SQLite failure also releases the claim before the exception is
                        // rethrown.
                        Interlocked.Decrement(ref _transactionDepth);
                    }

                    throw;
                }
            }
            else {
                throw new System.InvalidOperationException("Cannot begin a transaction while already in a transaction.");
            }
        }

        public void Rollback()
        {
            // Clears the flag first, so a ROLLBACK is sent only if a transaction was marked open.
            // If it fails, the flag is restored so the caller can try again.
            if (Interlocked.Exchange(ref _transactionDepth, 0) != 0)
            {
                try
                {
                    Execute("rollback");
                }
                catch
                {
                    Interlocked.Increment(ref _transactionDepth);
                    throw;
                }
            }
            // No need to rollback if there's no nested transaction
        }


        public void Commit()
        {
            // Same pattern as Rollback: the flag is cleared before COMMIT runs and restored to 1
            // if COMMIT throws.
            if (Interlocked.Exchange(ref _transactionDepth, 0) != 0)
            {
                try
                {
                    Execute("commit");
                }
                catch
                {
                    Interlocked.Increment(ref _transactionDepth);
                    throw;
                }
            }
            // No exception is thrown if there's no nested transaction
        }

        public static string Version()
        {
            return SQLite3.Version();
        }
        /// <summary>
        /// Runs only when Dispose was never called, and still closes the native handle.
        /// </summary>
        ~SQLiteConnection()
        {
            Dispose(false);
        }
        public static void Shutdown()
        {
            SQLite3.Shutdown();
        }
        public static void Initialize()
        {
            SQLite3.Initialize();

        }
        public void Dispose()
        {
            // Cleanup
            Dispose(true);
            // Once Close has run, the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Close();
        }

        public void Close()
        {
            // A second Close, or a Close on a connection whose handle is null, does nothing.
            if (_open && Handle != NullHandle)
            {
                try
                {
                    var r = SQLite3.Close(Handle);
                    if (r != SQLite3.Result.OK)
                    {
                        if (r == SQLite3.Result.Error) {
                            var msg = SQLite3.GetErrmsg(Handle);
                            // An Error whose message is "database is locked" is reported as Busy
                            // so callers can treat it as a lock conflict.
                            if (msg == "database is locked")
                            {
                                throw SQLiteException.New(SQLite3.Result.Busy, SQLite3.Result.Busy.ToString());
                            }

                            throw SQLiteException.New(r, msg);
                        }
                        string msg2 = r.ToString();
                        
                        throw SQLiteException.New(r, msg2);
                    }
                }
                finally
                {
                    // Runs even when closing throws, so the connection is marked closed and a
                    // failed close is never retried.
                    Handle = NullHandle;
                    _open = false;
                }
            }
        }

        public EntityResultSet<T> QueryEntities<T>(string query, SyncSchema schema, object[] args) where T:class
        {
            // The command is built from the query and arguments, then asked for entities of type T
            // shaped by the schema.
            return CreateCommand(query, args).ExecuteEntities<T>(schema, false);
        }

        //returns sqlite blob handle, use this handle when you call sqlite3_blob_(read|write|close)
        public SQLite3.Result BlobOpen(string table, string column, long rowId, bool readOnly, out IntPtr blobHandle)
        {
            // The blob always belongs to the primary database attached as "main". readOnly maps to
            // flag 0, and read-write maps to 1.
            var dbName = "main";
            SQLite3.Result r = SQLite3.BlobOpen(Handle, dbName, table, column, rowId, readOnly ? 0 : 1, out blobHandle);
            // ProcessResult throws on any result other than OK, so each Blob method that returns
            // gives OK.
            this.ProcessResult(r);
            return r;
        }
        public SQLite3.Result BlobWrite(IntPtr blobHandle, byte[] buffer, int count, int offset)
        {
            SQLite3.Result r = SQLite3.BlobWrite(blobHandle, buffer, count, offset);
            this.ProcessResult(r);
            return r;
        }
        public SQLite3.Result BlobRead(IntPtr blobHandle, byte[] buffer, int count, int offset)
        {
            SQLite3.Result r = SQLite3.BlobRead(blobHandle, buffer, count, offset);
            this.ProcessResult(r);
            return r;
        }
        public SQLite3.Result BlobClose(IntPtr blobHandle)
        {
            // A zero handle is skipped, so closing an unopened blob is harmless and still returns
            // OK.
            if (blobHandle != IntPtr.Zero)
            {
                SQLite3.Result r = SQLite3.BlobClose(blobHandle);
                this.ProcessResult(r);
            }
            return SQLite3.Result.OK;
        }

        /// <summary>
        /// Uses the same error mapping as Close. The message is read from the connection handle
        /// even for blob calls.
        /// </summary>
        private void ProcessResult(SQLite3.Result r)
        {
            if (r != SQLite3.Result.OK)
            {
                if (r == SQLite3.Result.Error)
                {
                    string errorMessage = SQLite3.GetErrmsg(Handle);
                    if (errorMessage == "database is locked")
                    {
                        throw SQLiteException.New(SQLite3.Result.Busy, SQLite3.Result.Busy.ToString());
                    }
                    throw SQLiteException.New(r, errorMessage);
                }
                string msg = r.ToString();

                throw SQLiteException.New(r, msg);
            }
        }
    }


}
