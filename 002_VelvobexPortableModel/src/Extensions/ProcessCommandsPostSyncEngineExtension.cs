/*
 * Sync-engine hook that, after a synchronization, asks the command repository to process the
 * post-sync commands queued for this device, identified by its device identifier.
 */
using System;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.Synchronization.Extensions;

namespace Velvobex.Portable.Model.Extensions
{
    public class ProcessCommandsPostSyncEngineExtension: IPostSyncEngineExtension
    {
        private IDeviceService deviceService;
        private ICommandRepository commandRepository;

        public ProcessCommandsPostSyncEngineExtension(IDeviceService deviceService, ICommandRepository commandRepository)
        {
            this.deviceService = deviceService;
            this.commandRepository = commandRepository;
        }

        public void PostSync(SyncEngine syncEngine)
        {        
            try
            {
                var deviceInfo = deviceService.GetDeviceInfo();
                commandRepository.ProcessPostSyncCommands(deviceInfo.Identifier);
            }
            catch (Exception ex)
            {
                // Any failure, including one from the device lookup, is logged as a warning and
                // swallowed, so a failing command never fails the sync from this hook.
                logger.Warn(ex, "Failed to execute PostSync commands.");
            }
        }

        /// <summary>
        /// Created when the class is first used, not lazily.
        /// </summary>
        private static Logger logger = Logger.GetLogger(typeof(ProcessCommandsPostSyncEngineExtension));
    }
}
