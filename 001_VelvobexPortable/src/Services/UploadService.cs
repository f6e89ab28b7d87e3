/*
 * Uploads the local database file as a multipart POST to the provisioned host's support upload
 * endpoint and reports the outcome through events. BeginUploadDatabase builds the URL and form
 * fields, then starts HttpUploadFile on a background task without waiting for it. Progress flows
 * from ProgressableStreamContent through Report into UploadProgress as a percentage. CancelUpload
 * sets a flag and cancels the shared token source, and the catch block reads that flag to raise
 * UploadCanceled instead of UploadFailed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using Velvobex.Portable.Net;
using Newtonsoft.Json;

namespace Velvobex.Portable.Services
{
    /// <summary>
    /// Carries the upload percentage forwarded from Report.
    /// </summary>
    public class UploadProgressEventArgs : EventArgs
    {
        public UploadProgressEventArgs()
        {
        }

        public UploadProgressEventArgs(int progress)
        {
            Progress = progress;
        }

        public int Progress { get; set; }

        public long Bytes { get; set; }
    }

    public class UploadFinishedEventArgs : EventArgs
    {
        public long Bytes { get; set; }
    }

    /// <summary>
    /// Raised with the target URL and the exception details in Error.
    /// </summary>
    public class UploadFailedEventArgs : EventArgs
    {
        public long Bytes { get; set; }

        public int Progress { get; set; }

        public string Error { get; set; }
    }

    public class UploadService : IUploadService, IProgress<UploadProgress>
    {
        private const int BufferSize = 64 * 1024;
        private readonly DeviceInfo _deviceInfo;
        private readonly IProvisioningService _provisioningService;
        private readonly IDatabaseFactory _databaseFactory;
        private readonly IFileService _fileService;
        /// <summary>
        /// Set by CancelUpload and reset at each start, so the catch block can tell a requested
        /// cancellation from a real failure, since both arrive as exceptions.
        /// </summary>
        private bool _cancelled;
        /// <summary>
        /// Replaced on each BeginUploadDatabase so a source cancelled during an earlier upload does
        /// not abort the new one; HttpUploadFile captures its token when it starts.
        /// </summary>
        private CancellationTokenSource _cancellation = new CancellationTokenSource();

        public event EventHandler<UploadProgressEventArgs> UploadProgress;
        public event EventHandler<UploadFinishedEventArgs> UploadFinished;
        public event EventHandler<UploadFailedEventArgs> UploadFailed;
        public event EventHandler<EventArgs> UploadCanceled;

        public UploadService(IProvisioningService provisioningService, IDeviceService deviceService, IDatabaseFactory databaseFactory, IFileService fileService)
        {
            // Device info is read once at construction, and its Identifier is sent with every
            // upload.
            _deviceInfo = deviceService.GetDeviceInfo();
            _provisioningService = provisioningService;
            _databaseFactory = databaseFactory;
            _fileService = fileService;
        }

        public void BeginUploadDatabase()
        {
            _cancelled = false;
            _cancellation = new CancellationTokenSource();
            var provisioningInfo = _provisioningService.GetProvisioningInfo();
            // The host URL keeps any base path, so the endpoint is appended after it.
            var uploadUrl = provisioningInfo.GetHostUrl() + "/Admin/Support/Upload";
            string file;

            // The connection is opened only to learn the database folder and is disposed right
            // after.
            using (var conn = _databaseFactory.GetConnection())
            {
                file = conn.DatabaseFolder + "/" + "Velvobex.db";
            }
            var nvs = new Dictionary<string, object>
                      {
                          {"identifier", _deviceInfo.Identifier.ToString()}
                      };

            // Not awaited. HttpUploadFile catches its own exceptions and reports them through
            // UploadFailed, or UploadCanceled after CancelUpload.
            Task.Run(async () => { await HttpUploadFile(uploadUrl, file, "file", "application/octet-stream", nvs); });
        }

        private async Task HttpUploadFile(string url, string file, string paramName, string contentType, Dictionary<string, object> nvc)
        {
            long uploaded = 0;
            int progress = 0;
            var token = _cancellation.Token;
            try
            {
                // The boundary is built from the current tick count in hex, a separator unlikely
                // to appear in the file bytes.
                var boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                using (var client = new HttpClient(new HttpClientHandler()))
                {
                    using (var requestMsg = new HttpRequestMessage(HttpMethod.Post, new Uri(url)))
                    {
                        using (var requestContent = new MultipartFormDataContent(boundary))
                        {
                            using (var fileStream = await _fileService.OpenFileForRead(file))
                            {
                                // Passing this as the progress target routes the content's reports
                                // into Report.
                                using (var fileStreamContent = new ProgressableStreamContent(fileStream, this))
                                {
                                    // A sixty-minute timeout replaces HttpClient's default of 100
                                    // seconds, which could cut off a large database upload.
                                    client.Timeout = new TimeSpan(0, 60, 0);
                                    var length = fileStream.Length;

                                    // Each form value becomes its own form-data part named by its
                                    // key; values go through ToString, so a null value throws here
                                    // and ends up reported as a failure.
                                    foreach (var key in nvc.Keys)
                                    {
                                        var stringContent = new StringContent(nvc[key].ToString());
                                        stringContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data");
                                        stringContent.Headers.ContentDisposition.Name = key;
                                        requestContent.Add(stringContent);
                                    }

                                    fileStreamContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data");
                                    // The full local path is sent as the file name.
                                    fileStreamContent.Headers.ContentDisposition.FileName = file;
                                    fileStreamContent.Headers.ContentDisposition.Name = paramName;
                                    fileStreamContent.Headers.ContentDisposition.Size = fileStream.Length;
                                    fileStreamContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                                    requestContent.Add(fileStreamContent);

                                    requestMsg.Content = requestContent;
                                    // The token lets CancelUpload abort the request, and the
                                    // resulting exception reaches the catch block.
                                    using (var response = await client.SendAsync(requestMsg, token))
                                    {
                                        // A 401 is turned into UnauthorizedAccessException before
                                        // EnsureSuccessStatusCode runs, so it reaches UploadFailed
                                        // with that exception type.
                                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                                        {
                                            throw new UnauthorizedAccessException();
                                        }

                                        response.EnsureSuccessStatusCode();
                                        // The body is read but not used; completion is reported
                                        // only after it has arrived.
                                        await response.Content.ReadAsStringAsync();

                                        // Bytes reports the file length taken before sending.
                                        if (UploadFinished != null)
                                        {
                                            UploadFinished(this, new UploadFinishedEventArgs
                                                                 {
                                                                     Bytes = length
                                                                 });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Checked first, because a cancellation surfaces as an exception from the send or
                // the stream; any exception after CancelUpload is reported as a cancel.
                if (_cancelled)
                {
                    if (UploadCanceled != null) UploadCanceled(this, EventArgs.Empty);
                    return;
                }

                if (UploadFailed != null)
                {
                    // The plain message is built first, so if serializing the exception fails, a
                    // readable error text still remains.
                    var error = "Failed to upload to " + url + "\r\n" + ex.Message;
                    try
                    {
                        error = "Failed to upload to " + url + "\r\n" + JsonConvert.SerializeObject(ex, Formatting.Indented);
                    }
                    catch
                    {
                    }

                    UploadFailed(this, new UploadFailedEventArgs
                                       {
                                           Bytes = uploaded,
                                           Error = error,
                                           Progress = progress
                                       });
                }
            }
        }

        /// <summary>
        /// Raises UploadProgress synchronously on the calling thread, and only when a handler is
        /// attached.
        /// </summary>
        protected void OnUploadProgress(int progress)
        {
            if (UploadProgress != null) UploadProgress(this, new UploadProgressEventArgs(progress));
        }

        /// <summary>
        /// The flag is set before Cancel so the catch block, which may run as soon as the token
        /// fires, already sees it.
        /// </summary>
        public void CancelUpload()
        {
            _cancelled = true;
            _cancellation.Cancel();
        }

        /// <summary>
        /// Receives progress reports from ProgressableStreamContent and forwards only the
        /// percentage.
        /// </summary>
        public void Report(UploadProgress value)
        {
            OnUploadProgress(value.ProgressPercentage);
        }
    }
}
