/*
 * Writes contents to a path, given as a byte array or as a stream.
 */
namespace Velvobex.Portable.Services
{
    public interface IFileStorageService
    {
        void WriteFile(string path, byte[] contents);
        void WriteFile(string path, System.IO.Stream contents);
    }
}
