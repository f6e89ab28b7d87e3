/*
 * Pairs a file name and MIME type with the attachment's bytes; the stream constructor copies the
 * stream into memory once, at construction.
 */
namespace Velvobex.Portable.Services
{
    public class Attachment
    {
        public Attachment(string fileName, string mimeType, byte[] contents)
        {
            FileName = fileName;
            MimeType = mimeType;
            Contents = contents;
        }

        public Attachment(string fileName, string mimeType, System.IO.Stream contents)
        {
            FileName = fileName;
            MimeType = mimeType;
            // The buffer is sized from Length, so the stream must report its length, and reading
            // starts at its current position.
            var buffer = new byte[contents.Length];
            var total = 0;
            while (total < buffer.Length)
            {
                var read = contents.Read(buffer, total, buffer.Length - total);
                // A zero read means the stream ended early; the loop stops and the unread tail of
                // the buffer stays zero.
                if (read == 0)
                {
                    break;
                }
                total += read;
            }
            Contents = buffer;
        }

        public string FileName { get; }

        public string MimeType { get; }

        public byte[] Contents { get; }
    }
}
