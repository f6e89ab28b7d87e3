namespace Velvobex.Portable.Net
{
    /// <summary>
    /// Data structure representing the data uploaded so far in a multipart post request
    /// </summary>
    public class UploadProgress
    {
        /// <summary>
        /// Creates a new instance of the <see cref="UploadProgress" /> class.
        /// </summary>
        /// <param name="bytesTransfered">
        /// The number of bytes transfered so far.
        /// </param>
        /// <param name="totalBytes">
        /// The total number of bytes to send.
        /// </param>
        public UploadProgress(long bytesTransfered, long? totalBytes)
        {
            this.BytesTransfered = bytesTransfered;
            this.TotalBytes = totalBytes;

            // ProgressPercentage stays 0 when the total is unknown. For example, 512 of 2048 bytes
            // gives 25; the cast truncates, so 999 of 1000 gives 99.
            if (totalBytes.HasValue)
            {
                this.ProgressPercentage = (int)(((float)bytesTransfered / (float)totalBytes.Value) * 100);
            }
        }

        /// <summary>
        /// Gets the number of bytes transfered so far.
        /// </summary>
        public long BytesTransfered { get; private set; }
        
        /// <summary>
        /// Gets the current upload progress.
        /// </summary>
        public int ProgressPercentage { get; private set; }
        
        /// <summary>
        /// Gets the total number of bytes to send.
        /// </summary>
        public long? TotalBytes { get; private set; }
        
        /// <summary>
        /// Gets a string representation of the current progress
        /// </summary>
        /// <returns>The progress percentage</returns>
        public override string ToString()
        {
            // With an unknown total the last field prints empty, for example "0% (100 / )".
            return string.Format("{0}% ({1} / {2})", this.ProgressPercentage, this.BytesTransfered, this.TotalBytes);
        }
    }
}
