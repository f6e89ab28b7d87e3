/*
 * Serves documents stored as Base64 text in a SQL table, looked up by integer identifier through
 * the connection string named "Concept". Only retrieval by identifier does any work. Adding,
 * removing, path lookups and existence checks return null, nothing or false, so this provider can
 * hand documents out but cannot store them.
 */
using Velvobex.Portable.Database;
using Velvobex.Portable.Query;
using Velvobex.Portable.Services;

using System;
using System.Collections.Generic;
using System.IO;

namespace Velvobex.Portable.Synchronization.Processors.DocumentSync
{
    public class ConceptDocumentSyncProvider : IDocumentSyncProvider
    {
        readonly IConnectionStringProvider connectionStringProvider;
        readonly IDatabaseFactory databaseFactory;

        public ConceptDocumentSyncProvider(IConnectionStringProvider connectionStringProvider, IDatabaseFactory databaseFactory)
        {
            this.connectionStringProvider = connectionStringProvider;
            this.databaseFactory = databaseFactory;
        }

        public DocumentInfo AddDocument(Guid customerId, byte[] documentBytes, Dictionary<string, string> tags)
        {
            //Unsupported Action
            return null;
        }

        public Stream GetDocumentStreamFromPath(Guid customerId, string path)
        {
            //Unsupported Action
            return null;
        }

        public void RemoveDocument(Guid customerId, string identifier)
        {
            //Unsupported Action
            return;
        }

        public Stream GetDocumentStreamFromIdentifier(Guid customerId, string identifier)
        {
            var intIdentifier = 0;

            // A non-integer identifier yields null rather than an exception; "42" is queried,
            // "abc" is not.
            if (!int.TryParse(identifier, out intIdentifier))
                return null;

            var cs = connectionStringProvider.GetConnectionString("Concept");

            using (var conn = databaseFactory.GetSqlConnection(cs))
            {
                // The customerId plays no part in the lookup; the row is found by identifier
                // alone.
                var docString = conn.ExecuteScalar<string>("SELECT [DataAsBase64] FROM [ConceptDocuments] WHERE [ConceptDocumentId] = @p1", intIdentifier);

                // A missing row and an empty column both give null, so callers cannot tell them
                // apart.
                if (string.IsNullOrWhiteSpace(docString))
                    return null;

                // The decoded bytes are held in memory, so the returned stream stays readable
                // after the connection is disposed; text that is not valid Base64 throws
                // FormatException.
                return new MemoryStream(Convert.FromBase64String(docString));
            }
        }

        public bool DocumentExists(Guid customerId, string path)
        {
            //unsupported
            return false;
        }

        public bool DocumentExistsForIdentifier(Guid customerId, string identifier)
        {
            //unsupported
            return false;
        }
    }
}
