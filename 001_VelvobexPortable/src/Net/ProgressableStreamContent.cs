/*
 * Wraps a stream as HTTP content, copying it chunk by chunk with progress reports, and owns the
 * stream by disposing it together with the content.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Velvobex.Portable.Net
{
    /// <summary>
    /// Stream content that reports the bytes sent so far after each 64K chunk.
    /// </summary>
    public class ProgressableStreamContent : HttpContent
    {
        private const int ChunkSize = 65536;
        private readonly Stream _content;
        private readonly IProgress<UploadProgress> _progress;

        public ProgressableStreamContent(Stream content, IProgress<UploadProgress> progress)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            // Progress may be null, in which case no reports are made.
            _progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            var buffer = new byte[ChunkSize];
            // The total is read once before copying; an unseekable stream reports null for it.
            long? length = _content.CanSeek ? _content.Length : (long?)null;
            long sent = 0;
            int read;
            while ((read = await _content.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await stream.WriteAsync(buffer, 0, read);
                sent += read;
                // Each report carries the running total, so 150,000 bytes give 65,536, then
                // 131,072, then 150,000.
                _progress?.Report(new UploadProgress(sent, length));
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // Returns false for an unseekable stream, leaving the length unknown to HttpClient.
            length = _content.CanSeek ? _content.Length : -1;
            return _content.CanSeek;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _content.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
