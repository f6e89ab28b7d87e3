/*
 * Moves file contents for one document column between sync entities and a document sync provider,
 * using sibling columns named after it with the suffixes _Stream, _Size, _Checksum, _Identifier
 * and _Metadata. From a source, the bytes in _Stream are stored, the row's earlier document is
 * removed, and the result fills the other siblings. For a client, the stored document is attached
 * as _Stream in place of _Identifier. For the server, the document is read back and stored again.
 * Each path catches and logs its own exceptions, so a failure may leave the entity partly changed
 * instead of stopping the sync.
 */
using Autofac;

using Velvobex.Portable.Database;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Synchronization.Processors.DocumentSync;

using System;
using System.Collections.Generic;

namespace Velvobex.Portable.Synchronization.Processors
{
    public class DocumentSyncColumnProcessor : BaseSyncColumnProcessor
    {
        readonly IDocumentSyncProvider documentSyncProvider;
        public DocumentSyncColumnProcessor(IDocumentServicesFactory documentSyncProviderFactory, ILifetimeScope lifetimeScope, SyncSchemaTable table, SyncSchemaColumn column) : base(table, column)
        {
            // The provider is chosen once per processor through the factory, from configuration or
            // its default key.
            documentSyncProvider = documentSyncProviderFactory.GetDocumentSyncProvider(lifetimeScope);
        }

        /// <summary>
        /// The _Identifier sibling is assigned on this side, so it is added to the changed-column
        /// exclusions; a column named Photo adds Photo_Identifier.
        /// </summary>
        public override void AddChangedColumnExclusions(List<string> exclusions)
        {
            exclusions.Add(Column.ColumnName + "_Identifier");
        }

        public override void ProcessEntityFromSource(IEntityConnection connection, EntityStub sourceEntity, Dictionary<string, string> tags, Guid customerId)
        {
            var columnName = Column.ColumnName;
            var sizeColumnName = Column.ColumnName + "_Size";
            var byteStreamColumnName = Column.ColumnName + "_Stream";
            var checksumColumnName = Column.ColumnName + "_Checksum";
            var identifierColumnName = Column.ColumnName + "_Identifier";
            var metadataColumnName = Column.ColumnName + "_Metadata";

            try
            {
                //Don't pass the identiy name as that is server specific.
                sourceEntity.RemoveValue(identifierColumnName);

                // Work is done only when the name, stream and size columns are all present;
                // otherwise the entity passes on unchanged apart from the dropped identifier.
                if (sourceEntity.HasValue(columnName) && sourceEntity.HasValue(byteStreamColumnName) && sourceEntity.HasValue(sizeColumnName))
                {
                    //we will want to see if we need to remove the doucment
                    var entity = GetEntity(connection, Table, sourceEntity, identifierColumnName);

                    // The current row is found by primary key. When it already holds an
                    // identifier, that document is removed before the new bytes are stored.
                    if (entity != null)
                    {
                        var idValue = entity[identifierColumnName]?.ToString();

                        if (!string.IsNullOrWhiteSpace(idValue))
                            documentSyncProvider.RemoveDocument(customerId, idValue);
                    }

                    var documentBytes = (byte[])sourceEntity[byteStreamColumnName];

                    // A null or empty byte array means the file was cleared, so size, checksum,
                    // identifier and metadata are all set to null.
                    if (documentBytes == null || documentBytes.Length == 0)
                    {
                        sourceEntity[sizeColumnName] = null;
                        sourceEntity[checksumColumnName] = null;
                        sourceEntity[identifierColumnName] = null;
                        sourceEntity[metadataColumnName] = null;
                    }
                    else
                    {
                        var fileName = sourceEntity[Column.ColumnName]?.ToString();

                        // Tags are created only when none were passed; tags that were passed in
                        // are used as they are, without adding FileName.
                        if (tags == null && !string.IsNullOrWhiteSpace(fileName))
                        {
                            tags = new Dictionary<string, string>();

                            if (!string.IsNullOrWhiteSpace(fileName))
                                tags.Add("FileName", fileName);
                        }

                        // If the provider returns null, as the null and Concept providers do,
                        // size, checksum and metadata keep the values the source sent, and the
                        // identifier stays removed.
                        var docInfo = documentSyncProvider.AddDocument(customerId, documentBytes, tags);

                        if (docInfo != null)
                        {
                            sourceEntity[sizeColumnName] = docInfo.Size;
                            sourceEntity[checksumColumnName] = docInfo.Checksum;
                            sourceEntity[identifierColumnName] = docInfo.Identifier;
                            // Metadata is stored as indented JSON without null fields, or null
                            // when the provider gave none.
                            sourceEntity[metadataColumnName] = docInfo.Metadata?.ToJson();
                        }
                    }

                    //Always remove the byte[] stream containing the file.
                    sourceEntity.RemoveValue(byteStreamColumnName);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to ProcessEntityFromSource.");
            }
        }

        public override void ProcessEntityForClient(IEntityConnection connection, EntityStub serverEntity, Guid customerId)
        {
            try
            {
                var identifierColumnName = Column.ColumnName + "_Identifier";

                if (string.IsNullOrWhiteSpace(identifierColumnName))
                    return;

                // Without an identifier there is no stored document, so the entity goes to the
                // client unchanged.
                var identifierValue = serverEntity[identifierColumnName]?.ToString();

                if (string.IsNullOrWhiteSpace(identifierValue))
                    return;

                var docStream = documentSyncProvider.GetDocumentStreamFromIdentifier(customerId, identifierValue);

                // When the provider cannot serve the document it returns null, and the identifier
                // is left in place.
                if (docStream == null)
                    return;

                var expectedFileStreamColumn = Column.ColumnName + "_Stream";

                //add the metadata in so that the client knows it's a file, and it can akso put the file size specifed with it.
                serverEntity[expectedFileStreamColumn] = new EntityBinaryHolder(docStream);

                //Don't pass the identiy name as that is server specific.
                serverEntity.RemoveValue(identifierColumnName);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to ProcessEntityForClient.");
            }
        }

        public override void ProcessEntityForServer(IEntityConnection connection, EntityStub clientEntity)
        {
            try
            {
                var pathColumnName = Column.ColumnName;
                var identifierColumnName = Column.ColumnName + "_Identifier";

                // Only entities that carry the path column are handled; its value is not read
                // further.
                if (!clientEntity.HasValue(pathColumnName))
                    return;

                var identifierValue = clientEntity[identifierColumnName]?.ToString();
                var customerId = Guid.Empty;

                // Without __CustomerId the lookup uses Guid.Empty; the cast expects the value to
                // already be a Guid.
                if (clientEntity.HasValue("__CustomerId"))
                {
                    customerId = (Guid)clientEntity["__CustomerId"];
                }

                // A document is stored for the server only if the provider finds it by the
                // client-side identifier.
                if (!documentSyncProvider.DocumentExistsForIdentifier(customerId, identifierValue))
                    return;

                var fileDataGoingToServer = new byte[0];

                using (var docStream = documentSyncProvider.GetDocumentStreamFromIdentifier(customerId, identifierValue))
                {
                    if (docStream != null)
                    {
                        // The buffer is sized from the stream length. Read may return fewer bytes
                        // than asked, so the loop runs until the buffer is full or the stream
                        // ends; a length of 10 with reads of 6 and then 4 fills it in two passes.
                        fileDataGoingToServer = new byte[docStream.Length];
                        var total = 0;
                        int read;
                        while (total < fileDataGoingToServer.Length && (read = docStream.Read(fileDataGoingToServer, total, fileDataGoingToServer.Length - total)) > 0)
                        {
                            total += read;
                        }
                    }
                }

                // The bytes are stored again with no tags. The new identifier, size, checksum and
                // metadata replace the client values, and the bytes also go out as _Stream.
                var documentInfo = documentSyncProvider.AddDocument(customerId, fileDataGoingToServer, null);

                if (documentInfo != null)
                {
                    var sizeColumnName = Column.ColumnName + "_Size";
                    var byteStreamColumnName = Column.ColumnName + "_Stream";
                    var checksumColumnName = Column.ColumnName + "_Checksum";
                    var metadataColumnName = Column.ColumnName + "_Metadata";

                    clientEntity[byteStreamColumnName] = new EntityBinaryHolder(connection, fileDataGoingToServer);
                    clientEntity[sizeColumnName] = documentInfo.Size;
                    clientEntity[checksumColumnName] = documentInfo.Checksum;
                    clientEntity[identifierColumnName] = documentInfo.Identifier;
                    clientEntity[metadataColumnName] = documentInfo.Metadata?.ToJson();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to ProcessEntityForServer.");
            }
        }

        /// <summary>
        /// One logger is shared by every instance of this processor.
        /// </summary>
        static Logger logger = Logger.GetLogger(typeof(DocumentSyncColumnProcessor));
    }
}
