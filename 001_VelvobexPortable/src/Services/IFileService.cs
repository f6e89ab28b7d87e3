/*
 * Declares file access that is asynchronous except for WriteTextSync and SaveFile: listing
 * databases and files, existence checks, rename, delete, reading and writing text, creating a
 * database, and opening a stream by full path. Most calls take an optional base folder that
 * defaults to null.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Velvobex.Portable.Services
{
    public interface IFileService
    {
        Task<string[]> GetDatabases();
        Task<string[]> GetFiles(string pattern = null, string baseFolder = null);
        Task<bool> FileExists(string fileName, string baseFolder = null);
        Task RenameFile(string fileName, string newFileName, string baseFolder = null);
        Task DeleteFile(string fileName, string baseFolder = null);
        Task<string> ReadText(string fileName, string baseFolder = null);
        Task WriteText(string fileName, string text, string baseFolder = null);
        void WriteTextSync(string fileName, string text);
        Task CreateDatabase();
        void SaveFile(string defaultName, string defaultExtension, string fileTypeDescription,
            Func<string> getLineAction);

        Task<Stream> OpenFileForRead(string fullPath);
    }
}
