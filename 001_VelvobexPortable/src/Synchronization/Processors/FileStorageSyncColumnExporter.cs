/*
 * Writes one column's value from an exported entity to a file through IFileStorageService, at a
 * path built from JSON configuration. The base constructor parses the configuration before this
 * constructor stores the storage service. ExportEntity then builds the path and picks a write
 * overload by the runtime type of the value.
 */
using Velvobex.Portable.Database;
using Velvobex.Portable.Services;

using Newtonsoft.Json;

using System;
using System.IO;
using System.Text;

namespace Velvobex.Portable.Synchronization.Processors
{
    public class FileStorageSyncColumnExporter : BaseSyncColumnExporter
    {
        readonly IFileStorageService fileStorageService;
        /// <summary>
        /// Assigned from the base constructor through Configure; the initializer runs before that
        /// call, so the parsed value is not overwritten.
        /// </summary>
        FileStorageConfiguration configuration = null;
        public FileStorageSyncColumnExporter(Guid columnExporterId, string tableName, string columnName, string configuration, IFileStorageService fileStorageService)
            : base(columnExporterId, tableName, columnName, configuration)
        {
            this.fileStorageService = fileStorageService;
        }

        protected override void Configure(string configuration)
        {
            // Malformed JSON throws here, which means it throws from the constructor.
            this.configuration = JsonConvert.DeserializeObject<FileStorageConfiguration>(configuration);
        }

        public override void ExportEntity(IEntityConnection connection, Guid instanceId, EntityStub sourceEntity)
        {
            var destinationPath = configuration.Path;

            // The path is Path, then an optional yyyy-MM folder, then the instance id and the
            // extension. For example, Path exports with extension .pdf gives
            // exports\<yyyy-MM>\<instanceId>.pdf, using backslash separators.
            if (configuration.UseDatePathPrefix)
            {
                // Today's date is used unless the configured date column holds a DateTime or a
                // DateTimeOffset; null or any other type keeps today.
                var dateValue = DateTime.Today;

                if (!string.IsNullOrWhiteSpace(configuration.DateColumnName))
                {
                    var configDateColVal = sourceEntity[configuration.DateColumnName];

                    if (configDateColVal != null)
                    {
                        // A DateTimeOffset contributes its clock time with the offset dropped, so
                        // the month folder follows that clock time.
                        if (configDateColVal is DateTime)
                            dateValue = (DateTime)configDateColVal;
                        else if (configDateColVal is DateTimeOffset)
                            dateValue = ((DateTimeOffset)configDateColVal).DateTime;
                    }
                }

                destinationPath += string.Format("\\{0:yyyy-MM}", dateValue);
            }

            destinationPath += string.Format("\\{0}", instanceId);

            // The extension is appended exactly as given, so it must carry its own dot.
            if (!string.IsNullOrWhiteSpace(configuration.FileExtension))
                destinationPath += configuration.FileExtension;

            var columnValue = sourceEntity[ColumnName];

            // Streams and byte arrays are written as they are. Any other non-null value is written
            // as its ToString text in UTF-8, and null writes nothing.
            if (columnValue is Stream)
            {
                fileStorageService.WriteFile(destinationPath, (Stream)columnValue);
            }
            else if (columnValue is byte[])
            {
                fileStorageService.WriteFile(destinationPath, (byte[])columnValue);
            }
            else if (columnValue != null)
            {
                fileStorageService.WriteFile(destinationPath, Encoding.UTF8.GetBytes(columnValue.ToString()));
            }
        }
    }

    /// <summary>
    /// Deserialized from the exporter's configuration string; properties missing from the JSON
    /// default to null or false.
    /// </summary>
    public class FileStorageConfiguration
    {
        public string Path { get; set; }
        public bool UseDatePathPrefix { get; set; }
        public string FileExtension { get; set; }
        public string DateColumnName { get; set; }
    }
}
