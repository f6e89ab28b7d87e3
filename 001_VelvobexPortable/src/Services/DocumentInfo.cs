/*
 * Holds the result of storing a document: its identifier, checksum, byte size and provider
 * metadata, all fixed at construction and read back by the document sync processor.
 */
namespace Velvobex.Portable.Services
{
    public class DocumentInfo
    {
        public DocumentInfo(string identifier, string checksum, long size, DocumentMetadata metadata)
        {
            Identifier = identifier;
            Checksum = checksum;
            Size = size;
            Metadata = metadata;
        }

        public long Size { get; }
        public string Identifier { get; }
        public string Checksum { get; }
        public DocumentMetadata Metadata { get; }
    }
}
