/*
 * Stores documents as files in a "Documents" folder under the user's local application data
 * folder. Each added document gets a new GUID as its file name, and AddDocument returns that
 * identifier with an MD5 digest and the byte length. GetPath creates the folder when needed.
 * Readers open files either by a full path or by an identifier joined to the storage folder.
 */
using System;
using Velvobex.Portable.Services;
using Velvobex.Portable.Repositories;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Velvobex.Win.Business.Services
{
    public class FileSystemDocumentStorageService : IDocumentStorageService
    {
        private string storagePath;

        public FileSystemDocumentStorageService(IConfigurationRepository configurationRepository)
        {
            storagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Documents");            
        }

        private string GetPath(Guid customerId, string path)
        {
            string finalPath = Path.Combine(storagePath, path);
            // The folder is created on demand, so the first write works even on a fresh machine.
            if (!Directory.Exists(storagePath)) {
                Directory.CreateDirectory(storagePath);
            }

            return finalPath;
        }

        public bool DocumentExists(Guid customerId, string path)
        {
            return File.Exists(path);		        	        
        }

        public Stream GetDocumentStreamFromPath(Guid customerId, string path)
        {
            // Read-only access; FileShare.Read lets other readers open the same file alongside
            // this stream. The caller owns the stream and must dispose it.
            return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);	
        }

        public Stream GetDocumentStreamFromIdentifier(Guid customerId, string identifier)
        {
            return GetDocumentStreamFromPath(customerId, Path.Combine(storagePath, identifier));	                               
        }

		public void RemoveDocument (Guid customerId, string identifier)
		{
		}

        public DocumentInfo AddDocument(Guid customerId, byte[] documentBytes, Dictionary<string, string> tags)
        {
            // Default Guid formatting gives a 36-character name with hyphens and no extension.
            var identifier = Guid.NewGuid().ToString();
            
            File.WriteAllBytes(GetPath(customerId, identifier), documentBytes);

            return new DocumentInfo(identifier, ToMd5Hash(documentBytes), documentBytes.Length, new DocumentMetadata() {
                Provider = this.GetType().Name
            });
        }

        public string GetDocumentPathForIdentifier(Guid customerId, string identifier){
            return GetPath(customerId, identifier);	            
        }

        /// <summary>
        /// The 16-byte digest becomes 32 lowercase hex characters; for example, a byte 0x0A is
        /// written as "0a".
        /// </summary>
        private string ToMd5Hash(byte[] bytes)
        {
            byte[] retVal;
			using (MD5 hasher = MD5.Create())
			{
				retVal = hasher.ComputeHash(bytes);
			}

			var sb = new System.Text.StringBuilder();
			foreach (var b in retVal)
			{
				sb.Append(b.ToString("x2"));
			}

            return sb.ToString();
        }
    }
}
