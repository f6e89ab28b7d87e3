using System;
using System.IO;
using System.Linq;
using System.Text;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Serialization;
using Velvobex.Portable.Services;

namespace Velvobex.Portable.Database
{
    /// <summary>
    /// A class to hold binary data in a DBEntity.  To use it, rename the column of a byte[] madd it of this EntityBinaryHolder
    /// </summary>
    public class EntityBinaryHolder : IBoisHoldValue
    {
        #region Private fields

        /// <summary>
        /// Starts at SmallBlobSize and drops to 0 only when the column constructor is passed
        /// noCaching, so values under this many bytes are kept in memory.
        /// </summary>
        private readonly int _cachedSize = SmallBlobSize;

        private static readonly Logger log = Logger.GetLogger(typeof(EntityBinaryHolder));

        /// <summary>
        /// Marker string encoded as UTF-16 bytes, so a comparison has to use the same encoding.
        /// </summary>
        public static byte[] BlobMarkerBytes = Encoding.Unicode.GetBytes(BlobMarker);

        public const string BinaryHolderTableName = "velvobex_BinaryHolderEx";

        public const string BlobMarker = "*****BLOB*****";

        public const int SmallBlobSize = 30000;

        private byte[] _smallBlobCache;

        private object _id;
        private string _tableName;
        private string _columnName;
        private string _tempKey;
        private bool _columnSet;
        private long? _length;

        #endregion

        /// <summary>
        /// A temp key, once set, takes priority over the column identity, so staged data is read
        /// from the temporary table.
        /// </summary>
        public object Id
        {
            get
            {
                return _tempKey ?? _id;
            }
        }

        public string TableName
        {
            get
            {
                if (_tempKey != null)
                {
                    return BinaryHolderTableName;
                }
                return _tableName;
            }
        }

        public string ColumnName
        {
            get
            {
                if (_tempKey != null)
                {
                    return "Value";
                }
                return _columnName;
            }
        }

        /// <summary>
        /// Resolves the schema on each read. For a real table this is the first primary key column,
        /// and for the temporary table it is "Key".
        /// </summary>
        public string PrimaryKeyColumn
        {
            get
            {
                var schema = Bootstrapper.Container.Resolve<ISchemaService>().GetSchema(null);
                if (TableName != EntityBinaryHolder.BinaryHolderTableName)
                {
                    return schema.GetTable(TableName).PrimaryKeyColumns.First().ColumnName;
                }

                return "Key";
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="input">Either a stream or an EntityBinaryHolder</param>
        public EntityBinaryHolder(object input)
        {
            var stream = input as Stream;
            if (stream != null)
            {
                SetBinary(null, stream);
                return;
            }
            var holder = input as EntityBinaryHolder;
            if (holder != null)
            {
                SetBinary(holder);
            }
        }

        /// <summary>
        /// Constructor for byte[] typeS
        /// </summary>
        /// <param name="blob">byte array to store in EntityBinaryHolder</param>
        /// <param name="connection">Database Connection</param>
        public EntityBinaryHolder(IEntityConnection connection, byte[] blob)
        {
            SetBinary(connection, blob);
        }

        /// <summary>
        /// Constructor for a stream
        /// </summary>
        /// <param name="binaryData">Stream to store in EntityBinaryHolder</param>
        public EntityBinaryHolder(Stream binaryData)
            : this(null, binaryData)
        {
        }

        /// <summary>
        /// Constructor for a stream
        /// </summary>
        /// <param name="stream">Stream to store in EntityBinaryHolder</param>
        /// <param name="connection">Database Connection</param>
        public EntityBinaryHolder(IEntityConnection connection, Stream stream)
        {
            var entityStream = stream as IEntityBinaryStream;
            if (entityStream != null)
            {
                SetColumn(entityStream.PrimaryKeyValue, entityStream.TableName, entityStream.ColumnName);
                return;
            }
            SetBinary(connection, stream);
        }

        /// <summary>
        /// Constructor to map a stream to a column
        /// </summary>
        /// <param name="id">The key of the binary value.</param>
        /// <param name="tableName">Table Name for Stream</param>
        /// <param name="columnName">Column Name for Stream</param>
        /// <param name="length">Length of the Blob in the Database</param>
        /// <param name="noCaching">If true, does not cache blobs</param>
        public EntityBinaryHolder(object id, string tableName, string columnName, long? length = null, bool noCaching = false)
        {
            SetColumn(id, tableName, columnName);
            _length = length;
            if (noCaching) _cachedSize = 0;
        }

        /// <summary>
        /// Passing the temporary table name turns the id into a temp key and clears the column
        /// identity. Any other table binds to a real column. The id must not be null, because
        /// ToString is called on it.
        /// </summary>
        private void SetColumn(object id, string tableName, string columnName)
        {
            if (tableName == EntityBinaryHolder.BinaryHolderTableName)
            {
                _id = null;
                _tableName = null;
                _columnName = null;
                _tempKey = id.ToString();
                _columnSet = false;
            }
            else
            {
                _id = id;
                _tableName = tableName;
                _columnName = columnName;
                _tempKey = null;
                _columnSet = true;
            }
        }

        /// <summary>
        /// Retrieves the byte array.  Do not use this in a navigation as the entity will proceed to the results in memory
        /// </summary>
        /// <returns>Byte array</returns>
        public byte[] GetBinary()
        {
            return GetBinary(null);
        }

        public byte[] GetBinary(IEntityConnection connection)
        {
            // The cache is returned before the temp key or column is checked, so a cached value
            // wins over later changes in the store.
            if (_smallBlobCache != null)
            {
                return _smallBlobCache;
            }
            var repo = Bootstrapper.Container.Resolve<IBlobRepository>();

            if (!string.IsNullOrWhiteSpace(_tempKey))
            {
                return repo.GetTemporaryBlob(connection, _tempKey);
            }
            var result = repo.GetEntityBlob(connection, _id, _tableName, _columnName);
            log.Trace("Blob loaded with length of {0} and temp key {1}.", result == null ? "null" : result.Length.ToString(), _tempKey ?? "null");
            // Caching is strictly below the limit. At the default of 30000, a 29999-byte blob is
            // cached and a 30000-byte blob is not.
            if (result != null && result.Length < _cachedSize) { _smallBlobCache = result; }
            return result;

        }

        /// <summary>
        /// Retrieves a binary stream from the database.  This stream should be disposed of when you are done.
        /// </summary>
        /// <returns>Stream</returns>
        public Stream GetBinaryStream()
        {
            return GetBinaryStream(null);
        }

        public Stream GetBinaryStream(IEntityConnection connection)
        {
            if (_smallBlobCache != null)
            {
                return new MemoryStream(_smallBlobCache);
            }
            var repo = Bootstrapper.Container.Resolve<IBlobRepository>();

            if (!string.IsNullOrWhiteSpace(_tempKey))
            {
                return repo.GetTemporaryBlobStream(connection, _tempKey);
            }
            var result = repo.GetEntityBlobStream(connection, _id, _tableName, _columnName);
            log.Trace("Blob loaded with length of {0} and temp key {1}.", result == null ? "null" : result.Length.ToString(), _tempKey ?? "null");
            // Reading Length assumes the returned stream supports it. Position is reset to 0 after
            // copying so the caller reads the stream from the start.
            if (result != null && result.Length < _cachedSize)
            {
                using (var ms = new MemoryStream())
                {
                    result.CopyTo(ms);
                    _smallBlobCache = ms.ToArray();
                    result.Position = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// Sets the binary value of this EntityBinaryHolder
        /// </summary>
        /// <param name="binary">The byte array to set</param>
        public void SetBinary(IEntityConnection connection, byte[] binary)
        {
            // The key is reused if already present, so repeated sets overwrite the same temporary
            // row instead of creating a new one.
            if (string.IsNullOrWhiteSpace(_tempKey)) { _tempKey = Guid.NewGuid().ToString(); }
            log.Trace("Temp key is {0} for blob of length {1}", _tempKey, binary?.Length);
            _length = null;
            Bootstrapper.Container.Resolve<IBlobRepository>().SetTemporaryBlob(connection, _tempKey, binary);
            log.Trace("Setting blob {0}.", binary != null ? binary.Length.ToString() : null);
            // A null or large value clears any earlier small cache.
            _smallBlobCache = binary != null && binary.Length < _cachedSize ? binary : null;
        }

        /// <summary>
        /// Sets the binary value of this EntityBinaryHolder
        /// </summary>
        /// <param name="stream">The stream to store in the database</param>
        public void SetBinary(IEntityConnection connection, Stream stream)
        {
            // A stream bound to an entity column is not copied. The holder just points at that
            // column.
            _length = null;
            _smallBlobCache = null;
            var entityStream = stream as IEntityBinaryStream;
            if (entityStream != null)
            {
                SetColumn(entityStream.PrimaryKeyValue, entityStream.TableName, entityStream.ColumnName);
                return;
            }
            if (string.IsNullOrWhiteSpace(_tempKey)) { _tempKey = Guid.NewGuid().ToString(); }
            Bootstrapper.Container.Resolve<IBlobRepository>().SetTemporaryBlob(connection, _tempKey, stream);
            // Only a seekable stream is cached. The caller's position is restored after caching.
            if (stream != null && stream.CanSeek && stream.Length < _cachedSize)
            {
                using (var ms = new MemoryStream())
                {
                    var position = stream.Position;
                    stream.Position = 0;
                    stream.CopyTo(ms);
                    _smallBlobCache = ms.ToArray();
                    stream.Position = position;
                }
            }
        }

        /// <summary>
        /// Sets the temporary key for the EntityBinaryHolder.  Do not use this to set a temp key in one EntityBinaryHolder to another 
        /// as the resulting hash table will break.  This should be left to use within DBEntity.
        /// </summary>
        /// <param name="binaryHolder">EntityBinaryHolder with the temporary key</param>
        public void SetBinary(EntityBinaryHolder binaryHolder)
        {
            // The key and the column identity are copied, so both holders then refer to the same
            // temporary row or column.
            _tempKey = binaryHolder._tempKey;
            _id = binaryHolder._id;
            _tableName = binaryHolder._tableName;
            _columnName = binaryHolder._columnName;
            _columnSet = binaryHolder._columnSet;
            _length = binaryHolder._length;
        }

        /// <summary>
        /// Removes the contents from the temporary storage in SQL
        /// </summary>
        /// <param name="connection">Database Connection</param>
        public void ResetTempStorage(IEntityConnection connection)
        {
            // Clears the key even when nothing was stored, so the holder then falls back to its
            // column identity, if one is set.
            if (_tempKey != null)
            {
                Bootstrapper.Container.Resolve<IBlobRepository>().ClearTemporaryBlob(connection, _tempKey);
            }
            _tempKey = null;
        }

        /// <summary>
        /// Drops the staged data and binds the holder to the given column. Passing the temporary
        /// table name makes the id a temp key again.
        /// </summary>
        public void ResetTempStorage(IEntityConnection connection, object id, string tableName, string columnName)
        {
            ResetTempStorage(connection);
            SetColumn(id, tableName, columnName);
        }

        /// <summary>
        /// Gets the length in bytes of the binary value.
        /// </summary>
        /// <returns>Length of the Blob.</returns>
        public long GetLength(IEntityConnection connection)
        {
            // A length given at construction is trusted and never checked against the store.
            if (_length != null)
            {
                return _length.Value;
            }
            var repo = Bootstrapper.Container.Resolve<IBlobRepository>();

            if (!string.IsNullOrWhiteSpace(_tempKey))
            {
                return repo.GetTemporaryBlobLength(connection, _tempKey);
            }
            if (_columnSet)
            {
                return repo.GetEntityBlobLength(connection, _id, _tableName, _columnName);
            }
            // A holder with neither a temp key nor a column reports 0 bytes.
            return 0;
        }

        /// <summary>
        /// Reads with a null connection and returns a stream the caller must dispose.
        /// </summary>
        public object GetValue()
        {
            return GetBinaryStream(null);
        }
    }
}
