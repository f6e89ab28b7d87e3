/*
 * Declares per-customer document storage addressed by path or by identifier: existence checks,
 * stream reads, removal, adding bytes with string tags to get a DocumentInfo, and mapping an
 * identifier to its path.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Velvobex.Portable.Services
{
    public interface IDocumentStorageService
    {
        bool DocumentExists(Guid customerId, string path);
        Stream GetDocumentStreamFromPath(Guid customerId, string path);
        Stream GetDocumentStreamFromIdentifier(Guid customerId, string identifier);
        void RemoveDocument(Guid customerId, string identifier);
        DocumentInfo AddDocument(Guid customerId, byte[] documentBytes, Dictionary<string, string> tags);

        string GetDocumentPathForIdentifier(Guid customerId, string identifier);
    }
}
