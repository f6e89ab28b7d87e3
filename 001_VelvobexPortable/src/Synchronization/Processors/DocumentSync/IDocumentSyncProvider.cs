/*
 * Defines the contract the document column processor uses to add, fetch, remove and check
 * documents per customer, by storage path or by provider identifier. The implementations here
 * return null or false where an action is not supported.
 */
using Velvobex.Portable.Services;
using System;
using System.Collections.Generic;
using System.IO;

namespace Velvobex.Portable.Synchronization.Processors.DocumentSync
{
    /// <summary>
    /// Helper to manage retrieving documents and assets outside the Sql database.
    /// </summary>
    public interface IDocumentSyncProvider
    {
        DocumentInfo AddDocument(Guid customerId, byte[] documentBytes, Dictionary<string, string> tags);

        Stream GetDocumentStreamFromPath(Guid customerId, string path);

        void RemoveDocument(Guid customerId, string identifier);

        Stream GetDocumentStreamFromIdentifier(Guid customerId, string identifier);

        bool DocumentExists(Guid customerId, string path);

        bool DocumentExistsForIdentifier(Guid customerId, string identifier);
    }
}
