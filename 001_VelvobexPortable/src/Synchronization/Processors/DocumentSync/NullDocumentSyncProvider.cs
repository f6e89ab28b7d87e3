/*
 * Stands in when no document handling is wanted: every operation does nothing, returns null for
 * streams and document info, and reports documents as missing. Callers such as
 * DocumentSyncColumnProcessor check for null and false, so with this provider document columns
 * pass through without files being stored or attached.
 */
using Velvobex.Portable.Services;

using System;
using System.Collections.Generic;
using System.IO;

namespace Velvobex.Portable.Synchronization.Processors.DocumentSync
{
    public class NullDocumentSyncProvider : IDocumentSyncProvider
    {
        public DocumentInfo AddDocument(Guid customerId, byte[] documentBytes, Dictionary<string, string> tags)
        {
            return null;
        }

        public Stream GetDocumentStreamFromPath(Guid customerId, string path)
        {
            return null;
        }

        public void RemoveDocument(Guid customerId, string identifier)
        {
            return;
        }

        public Stream GetDocumentStreamFromIdentifier(Guid customerId, string identifier)
        {
            return null;
        }

        public bool DocumentExists(Guid customerId, string path)
        {
            return false;
        }

        public bool DocumentExistsForIdentifier(Guid customerId, string identifier)
        {
            return false;
        }
    }
}
