/*
 * Declares adding, deleting and reading a document stream attached to a record, which is located
 * by customer, table name, document field name and document id.
 */
using System;
using System.IO;

namespace Velvobex.Portable.Services
{
    public interface IDocumentService
    {
        void AddDocument(Guid customerId, string tableName, string documentFieldName, string nameField, Guid documentId, Guid userId, string name, string fileName, Stream document);
        void DeleteDocument(Guid customerId, string tableName, string documentFieldName, Guid documentId);
        Stream GetDocument(Guid customerId, string tableName, string documentFieldName, Guid documentId);
    }
}
