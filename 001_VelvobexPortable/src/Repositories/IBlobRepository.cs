/*
 * Declares blob access in two families: temporary blobs addressed by a string key, and entity
 * blobs addressed by id, table and column. Reads come as byte array and Stream pairs, with length
 * queries alongside. Every member takes the IEntityConnection to work through, so the caller
 * supplies the connection.
 */
using Velvobex.Portable.Database;
using System.IO;

namespace Velvobex.Portable.Repositories
{
    public interface IBlobRepository
    {
        byte[] GetTemporaryBlob(IEntityConnection entityConnection, string key);
        Stream GetTemporaryBlobStream(IEntityConnection entityConnection, string key);
        void SetTemporaryBlob(IEntityConnection entityConnection, string key, byte[] value);
        void SetTemporaryBlob(IEntityConnection entityConnection, string key, Stream value);

        byte[] GetEntityBlob(IEntityConnection entityConnection, object id, string tableName, string columnName);
        Stream GetEntityBlobStream(IEntityConnection entityConnection, object id, string tableName, string columnName);

        /// <summary>
        /// Lengths come back as long, so sizes beyond the int range can be expressed.
        /// </summary>
        long GetTemporaryBlobLength(IEntityConnection entityConnection, string key);
        long GetEntityBlobLength(IEntityConnection entityConnection, object id, string tableName, string columnName);

        byte[] GetBlob(IEntityConnection entityConnection, string key);

        void ClearTemporaryBlob(IEntityConnection entityConnection, string key);
    }
}
