/*
 * Holds the entities loaded for one table, together with the command that produced them, and turns
 * them into sync batches or CSV text. Only items that are EntityStub instances take part in
 * batching and CSV output; other items are skipped there. The non-generic form fixes the item type
 * to Entity.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Query;
using Velvobex.Portable.Synchronization;
using System.Text;

namespace Velvobex.Portable.Database
{
    public class EntityCollection : EntityCollection<Entity>
    {
        public EntityCollection()
        {
        }

        public EntityCollection(DBCommand command, string tableName, IEnumerable<Entity> entities)
            : base(command, tableName, entities)
        {
        }
    }

    /// <summary>
    /// TableName and Command are set only through the filling constructor, so they stay null in a
    /// collection built with the parameterless one.
    /// </summary>
    public class EntityCollection<T> : ObservableCollection<T>, IEntityCollection<T> where T : class
    {
        public string TableName { get; private set; }

        public DBCommand Command { get; private set; }

        public EntityCollection()
        {
        }

        public EntityCollection(DBCommand command, string tableName, IEnumerable<T> entities)
            : this()
        {
            this.TableName = tableName;
            this.Command = command;
            this.AddRange(entities);
        }

        public void AddRange(IEnumerable<T> entities)
        {
            foreach(var entity in entities)
            {
                this.Add(entity);
            }
        }

        /// <summary>
        /// Splits the stubs into batches numbered from zero. A batch is closed only after the
        /// running estimated size goes past batchSize, so the stub that crosses the limit stays in
        /// that batch. With batchSize 100 and sizes 60, 50 and 30, batch 0 holds the first two
        /// (110) and batch 1 holds the last. A leftover partial batch is added at the end, and an
        /// empty collection yields an empty array.
        /// </summary>
        public SyncBatch[] GetBatches(Guid identifier, int batchSize)
        {
            long batchedSize = 0;
            var result = new List<SyncBatch>();
            var thisBatch = new List<EntityStub>();
            int i = 0;
            foreach (var entity in this.OfType<EntityStub>())
            {
                // Build this batch
                thisBatch.Add(entity);
                batchedSize += entity.GetEstimatedSize();
                if (batchedSize > batchSize)
                {
                    var thisRecordBatch = new SyncBatch(identifier, i, thisBatch.ToArray());
                    result.Add(thisRecordBatch);
                    thisBatch = new List<EntityStub>();
                    batchedSize = 0;
                    i++;

                }
            }
            if (thisBatch.Any())
            {
                result.Add(new SyncBatch(identifier, i, thisBatch.ToArray()));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Writes a quoted header from the first stub's property names, then one CRLF-terminated
        /// row per stub using that stub's own properties. Quotes inside values are doubled, a null
        /// becomes an empty unquoted cell, and the trailing comma of each line is removed.
        /// </summary>
        public string ToCsv()
        {
            if (!this.Any())
            {
                return "";
            }

            var first = this.OfType<EntityStub>().First();
            var sb = new StringBuilder();

            // Write out header
            foreach (var property in first.GetProperties())
            {
                sb.AppendFormat("\"{0}\",", property);
            }
            sb.Remove(sb.Length - 1, 1);
            sb.Append("\r\n");

            foreach (EntityStub item in this.OfType<EntityStub>())
            {
                foreach (var property in item.GetProperties())
                {
                    var value = item[property];
                    if (value == null)
                    {
                        sb.AppendFormat(",");
                    }
                    else
                    {
                        // A stream value is written as its length, not its content, and reading it
                        // moves the stream's position.
                        if (value is Stream)
                        {
                            Stream data = (Stream)value;
                            var tempData = new byte[data.Length];
                            data.Read(tempData, 0, tempData.Length);
                            value = data.Length;
                        }
                        var s = value.ToString();
                        s = s.Replace("\"", "\"\"");
                        sb.AppendFormat("\"{0}\",", s);
                    }
                }
                sb.Remove(sb.Length - 1, 1);
                sb.Append("\r\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Creates a T through its constructor that takes the table name; the new item is not added
        /// to this collection.
        /// </summary>
        public T AddNew()
        {
            return (T) Activator.CreateInstance(typeof (T), TableName);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ClearItems();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
