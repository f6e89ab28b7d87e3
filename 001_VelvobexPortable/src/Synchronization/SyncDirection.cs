/*
 * Sync direction; DownloadOnly is 0 and therefore the default value.
 */
namespace Velvobex.Portable.Synchronization
{
    public enum SyncDirection
    {
        DownloadOnly,
        UploadOnly,
        Bidirectional
    }
}
