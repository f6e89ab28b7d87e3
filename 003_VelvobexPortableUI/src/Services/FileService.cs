/*
 * Reads, writes, lists, renames and deletes files by name inside one folder, which is the
 * Documents folder when no folder is given. Every by-name method gets its folder from
 * GetBaseFolder and combines it with the plain file name. Listings return names only, without
 * paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Velvobex.Portable.Services;

namespace Velvobex.Portable.UI.Services
{
    public class FileService : IFileService
    {
        /// <summary>
        /// Completes synchronously, and the Task wrapper only fits the async signatures. A null
        /// path selects the Documents special folder.
        /// </summary>
        private Task<DirectoryInfo> GetBaseFolder(string path)
        {
            var baseFolder = path == null ? new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)) : new DirectoryInfo(path);

            return Task.FromResult(baseFolder);
        }

        public async Task<string[]> GetDatabases()
        {
            // Filters the names from the Documents folder, so only files whose names end in ".db"
            // are returned, as names without a path.
            return (await GetFiles()).Where(s => s.EndsWith(".db")).ToArray();
        }

        public async Task<string[]> GetFiles(string pattern = null, string baseFolder = null)
        {
            var directoryInfo = await GetBaseFolder(baseFolder);

            // A missing folder yields an empty array instead of an exception, and a null pattern
            // matches all files.
            return !directoryInfo.Exists ? new string[0] : directoryInfo.GetFiles(pattern ?? "*").Select(f => f.Name).ToArray();
        }

        public async Task<bool> FileExists(string fileName, string baseFolder = null)
        {
            var directoryInfo = await GetBaseFolder(baseFolder);

            // Compares the exact file name with ordinal, case-sensitive string equality.
            return directoryInfo?.GetFiles().FirstOrDefault(x => x.Name == fileName) != null;
        }

        public virtual async Task RenameFile(string fileName, string newFileName, string baseFolder = null)
        {
            var directoryInfo = await GetBaseFolder(baseFolder);

            if (directoryInfo != null)
            {
                var fileInfo = new FileInfo(Path.Combine(directoryInfo.FullName, fileName));
                // A missing source is silently ignored, and FileInfo.MoveTo throws if newFileName
                // already exists.
                if (fileInfo.Exists)
                    fileInfo.MoveTo(Path.Combine(directoryInfo.FullName, newFileName));
            }
        }

        public async Task DeleteFile(string fileName, string baseFolder = null)
        {
            var directoryInfo = await GetBaseFolder(baseFolder);

            if (directoryInfo != null)
            {
                var fileInfo = new FileInfo(Path.Combine(directoryInfo.FullName, fileName));
                // Deleting a missing file does nothing.
                if (fileInfo.Exists)
                    fileInfo.Delete();
            }
        }

        public async Task<string> ReadText(string fileName, string baseFolder = null)
        {
            var directoryInfo = await GetBaseFolder(baseFolder);

            if (directoryInfo != null)
            {
                var fileInfo = new FileInfo(Path.Combine(directoryInfo.FullName, fileName));

                // A missing file reads as an empty string, the same as an empty file.
                if (fileInfo == null || !fileInfo.Exists)
                    return string.Empty;

                return File.ReadAllText(fileInfo.FullName);
            }

            return string.Empty;
        }

        public async Task WriteText(string fileName, string text, string baseFolder = null)
        {
            var bytes = Encoding.UTF8.GetBytes(text.ToCharArray());
            var directoryInfo = await GetBaseFolder(baseFolder);

            // Creates the file or overwrites it entirely, using UTF-8.
            File.WriteAllText(Path.Combine(directoryInfo.FullName, fileName), text);
        }

        public void WriteTextSync(string fileName, string text)
        {
            // Always writes to the Documents folder and takes no folder argument.
            var path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var directoryInfo = new DirectoryInfo(path);

            File.WriteAllText(Path.Combine(directoryInfo.FullName, fileName), text);
        }

        public Task CreateDatabase()
        {
            return Task.Run(() => { });
        }

        public void SaveFile(string defaultName, string defaultExtension, string fileTypeDescription, Func<string> getLineAction)
        {
            // Every call throws, because saving through getLineAction isn't supported by this
            // class.
            throw new NotSupportedException();
        }

        public Task<Stream> OpenFileForRead(string fullPath)
        {
            // The caller owns the returned stream and must dispose it. A missing file makes
            // File.OpenRead throw.
            return Task.FromResult((Stream) File.OpenRead(fullPath));
        }
    }
}
