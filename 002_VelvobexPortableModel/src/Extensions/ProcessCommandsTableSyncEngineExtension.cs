/*
 * Sync-engine hook tied to the velvobex_Command table through TableName; when that table
 * synchronizes, it processes the table-sync commands queued for this device's identifier.
 */
using System;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.Synchronization.Extensions;

namespace Velvobex.Portable.Model.Extensions
{
    public class ProcessCommandsTableSyncEngineExtension : ITableSyncEngineExtension
    {
        private IDeviceService deviceService;
        private ICommandRepository commandRepository;

        public ProcessCommandsTableSyncEngineExtension(IDeviceService deviceService, ICommandRepository commandRepository)
        {
            this.deviceService = deviceService;
            this.commandRepository = commandRepository;
        }

        public void TableSync(SyncEngine syncEngine)
        {
            try
            {
                var deviceInfo = deviceService.GetDeviceInfo();
                commandRepository.ProcessTableSyncCommands(deviceInfo.Identifier);
            }
            catch (Exception ex)
            {
                // Exceptions are logged as warnings and swallowed, so a failing command does not
                // abort the table sync.
                logger.Value.Warn(ex, $"Failed to execute PostTableSync commands.");
            }
        }

        public string TableName => "velvobex_Command";
        /// <summary>
        /// The logger is created on first use through Lazy, unlike the post-sync hook, which
        /// creates its logger eagerly.
        /// </summary>
        private static Lazy<Logger> logger = new Lazy<Logger>(() => Logger.GetLogger(typeof(ProcessCommandsTableSyncEngineExtension)));
    }
}
