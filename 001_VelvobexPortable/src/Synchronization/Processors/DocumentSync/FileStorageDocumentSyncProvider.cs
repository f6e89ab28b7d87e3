/*
 * Adapts the document storage service chosen by IDocumentServicesFactory to the sync provider
 * contract, passing each call straight through. The storage service is resolved once in the
 * constructor and reused for every call on this instance.
 */
using Autofac;

using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Services;

using System;
using System.Collections.Generic;
using System.IO;

namespace Velvobex.Portable.Synchronization.Processors.DocumentSync
{
    public class FileStorageDocumentSyncProvider : IDocumentSyncProvider
    {
        readonly IDocumentStorageService documentStorageService;
        public FileStorageDocumentSyncProvider(IDocumentServicesFactory factory, ILifetimeScope lifetimeScope)
        {
            // Which storage service is used depends on the configuration value read by the factory
            // at this moment.
            documentStorageService = factory.GetDocumentStorageService(lifetimeScope);
        }

        public DocumentInfo AddDocument(Guid customerId, byte[] documentBytes, Dictionary<string, string> tags)
        {
            return documentStorageService.AddDocument(customerId, documentBytes, tags);
        }

        public Stream GetDocumentStreamFromPath(Guid customerId, string path)
        {
            return documentStorageService.GetDocumentStreamFromPath(customerId, path);
        }

        public void RemoveDocument(Guid customerId, string identifier)
        {
            documentStorageService.RemoveDocument(customerId, identifier);
        }

        public Stream GetDocumentStreamFromIdentifier(Guid customerId, string identifier)
        {
            return documentStorageService.GetDocumentStreamFromIdentifier(customerId, identifier);
        }

        public bool DocumentExists(Guid customerId, string path)
        {
            return documentStorageService.DocumentExists(customerId, path);
        }

        public bool DocumentExistsForIdentifier(Guid customerId, string identifier)
        {
            // Storage checks existence by path, so the storage service first turns the identifier
            // into a path and that path is then checked.
            return documentStorageService.DocumentExists(customerId, documentStorageService.GetDocumentPathForIdentifier(customerId, identifier));
        }
    }
}
