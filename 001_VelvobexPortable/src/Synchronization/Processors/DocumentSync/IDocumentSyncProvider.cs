using Velvobex.Portable.Services;

using System;
using System.Collections.Generic;
using System.IO;

namespace Velvobex.Portable.Synchronization.Processors.DocumentSync
{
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
