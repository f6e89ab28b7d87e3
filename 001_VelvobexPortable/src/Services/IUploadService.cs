/*
 * Declares starting and cancelling a database upload, with progress, completion, failure and
 * cancellation reported through four events.
 */
using System;

namespace Velvobex.Portable.Services
{
    public interface IUploadService
    {
        event EventHandler<UploadProgressEventArgs> UploadProgress;

        event EventHandler<UploadFinishedEventArgs> UploadFinished;

        event EventHandler<UploadFailedEventArgs> UploadFailed;

        event EventHandler<EventArgs> UploadCanceled;

        void BeginUploadDatabase();

        void CancelUpload();
    }
}
