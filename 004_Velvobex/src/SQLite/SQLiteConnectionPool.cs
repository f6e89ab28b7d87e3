using System;
using System.Collections.Generic;

namespace SQLite
{
    /// <summary>
    /// Keeps idle connections per database path for reuse.
    /// </summary>
    public class SQLiteConnectionPool
    {
        private readonly Dictionary<string, Stack<SQLiteConnection>> _idle = new Dictionary<string, Stack<SQLiteConnection>>();

        public static SQLiteConnectionPool Current { get; } = new SQLiteConnectionPool();

        public SQLiteConnection Get(string path, Func<SQLiteConnection> create)
        {
            lock (_idle)
            {
                if (_idle.TryGetValue(path, out var idle) && idle.Count > 0)
                {
                    return idle.Pop();
                }
            }
            return create();
        }

        public SQLiteConnection GetNewConnection(string path)
        {
            return new SQLiteConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
        }

        public void Put(string path, SQLiteConnection connection)
        {
            lock (_idle)
            {
                if (!_idle.TryGetValue(path, out var idle))
                {
                    _idle[path] = idle = new Stack<SQLiteConnection>();
                }
                idle.Push(connection);
            }
        }

        public void Clear()
        {
            lock (_idle)
            {
                foreach (var idle in _idle.Values)
                {
                    foreach (var connection in idle)
                    {
                        connection.Dispose();
                    }
                }
                _idle.Clear();
            }
        }
    }
}
