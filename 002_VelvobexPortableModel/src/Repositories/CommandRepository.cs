/*
 * Queues and runs per-device sync commands kept as rows in the velvobex_Command table. The Create
 * methods insert rows holding an assembly-qualified command type name and a CommandData payload.
 * The two Process methods read one device's rows, keep those whose type implements the requested
 * interface, resolve that type from the Autofac lifetime scope and execute it with its payload. A
 * row is deleted once its command has run. Rows of the other interface, of unknown types, or whose
 * run failed stay queued.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Database;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;
using Velvobex.Portable.Model.Commands;
using Velvobex.Portable.Repositories;
using Autofac;
using Velvobex.Portable.Synchronization;
using System.Linq;

namespace Velvobex.Portable.Model.Repositories
{
    public class CommandRepository : ICommandRepository
    {
        private static readonly Logger _logger = Logger.GetLogger(typeof(CommandRepository));
        /// <summary>
        /// Autofac scope used both to check that a command type is registered and to resolve an
        /// instance of it from its runtime Type.
        /// </summary>
        private readonly ILifetimeScope _lifetime;

        private readonly IDatabaseFactory _databaseFactory;
        private readonly IDeviceRepository _deviceRepository;

        /// <summary>
        /// The query is rebuilt on every access, so each caller adds its own Where clause to a new
        /// query instead of a shared one.
        /// </summary>
        private static DBSelectQuery CommandQuery
        {
            get
            {
                return DBQuery.SelectTableFields("velvobex_Command",
                    "CommandId", "Created", "DeviceIdentifier", "Command", "CommandData")
                .From("velvobex_Command");
            }
        }

        public CommandRepository(ILifetimeScope lifetime, IDatabaseFactory databaseFactory, IDeviceRepository deviceRepository)
        {
            _lifetime = lifetime;
            _databaseFactory = databaseFactory;
            _deviceRepository = deviceRepository;

        }

        /// <summary>
        /// Runs this device's queued commands whose types implement IPostSyncCommand; rows of other
        /// types stay in the table.
        /// </summary>
        public void ProcessPostSyncCommands(Guid deviceIdentifier)
        {
            ProcessCommands(deviceIdentifier, typeof(IPostSyncCommand));
        }

        /// <summary>
        /// Same as the post-sync pass, but only for types implementing ITableSyncCommand.
        /// </summary>
        public void ProcessTableSyncCommands(Guid deviceIdentifier)
        {
            ProcessCommands(deviceIdentifier, typeof(ITableSyncCommand));
        }

        /// <summary>
        /// Shared by both passes; commandTypeToProcess selects which queued rows are run and
        /// removed, and everything happens on one connection.
        /// </summary>
        private void ProcessCommands(Guid deviceIdentifier, Type commandTypeToProcess)
        {
            _logger.Debug("Processing velvobex_Command records of type {0}.", commandTypeToProcess.Name);
            // The device identifier is compared in its string form.
            var commandQueryForDevice = CommandQuery
                .Where(
                    DBField.Field("velvobex_Command", "DeviceIdentifier"), Compare.Is,
                    DBParam.ParamWithValue(deviceIdentifier.ToString()));
            using (var connection = _databaseFactory.GetConnection())
            {
                var allCommands = connection.ExecuteEntities<CommandInstance>(commandQueryForDevice);
                _logger.Debug("Found {0} commands to process.", allCommands.Count);
                // Rows handled so far in this run, used to avoid executing a repeat with the same
                // Command and CommandData. A row is added only after its delete succeeds.
                List<CommandInstance> instances = new List<CommandInstance>();
                foreach (CommandInstance commandInstance in allCommands)
                {
                    try
                    {
                        // Command holds an assembly-qualified name such as those written by the
                        // Create methods. Type.GetType returns null when the type cannot be
                        // loaded, and such rows are logged but not deleted.
                        var commandType = Type.GetType(commandInstance.Command);
                        if (commandType == null || !_lifetime.IsRegistered(commandType))
                        {
                            _logger.Warn("Cannot find Type for Command {0}.", commandInstance.Command);
                            continue;
                        }
                        // Skipped rows are not deleted, so the other Process method can still pick
                        // them up.
                        if (!commandTypeToProcess.IsAssignableFrom(commandType))
                        {
                            _logger.Info("Command {0} does not implement {1}, skipping.", commandInstance.Command, commandTypeToProcess.Name);
                            continue;
                        }
                        // The as cast yields null rather than throwing when the resolved object is
                        // not an ISyncCommand.
                        var syncCommand = _lifetime.Resolve(commandType) as ISyncCommand;
                        if (syncCommand == null)
                        {
                            _logger.Warn("Command {0} does not implement ISyncCommand so will not be run.", commandInstance.Command);
                            continue;
                        }

                        // Example: two queued rows, both ResetTablePostSyncCommand with "A,B". The
                        // first runs and is deleted; the second matches it here and is deleted
                        // without running again.
                        if (!instances.Any(c => c.Command == commandInstance.Command && c.CommandData == commandInstance.CommandData))
                        {
                            syncCommand.Execute(commandInstance.CommandData);
                        }
                        _logger.Info("Executed command {0}", commandInstance.Command);

                        // The delete runs even for a skipped repeat. If Execute threw above, this
                        // step is never reached and the row stays queued for a later pass.
                        connection.Execute(
                            DBQuery.DeleteFrom("velvobex_Command")
                                .WhereField("velvobex_Command", "CommandId", Compare.Is, DBParam.ParamWithValue(commandInstance.CommandId)));
                        instances.Add(commandInstance);
                    }
                    catch (Exception ex)
                    {
                        // A failure affects only this record; the loop goes on with the next one.
                        _logger.Error(ex, "Failed to process command {0} with id: {1}", commandInstance.Command, commandInstance.CommandId);
                    }
                }
            }
        }

        /// <summary>
        /// Queues a ResetTablePostSyncCommand for each of the customer's devices whose last login
        /// was userId.
        /// </summary>
        public void CreateResetTableCommandForTables(Guid customerId, string[] tables, Guid userId)
        {
            // The user group tables are always reset first. With tables ["A"], CommandData becomes
            // "velvobex_UserGroupUser,velvobex_UserGroup,A".
            var tableList = tables.ToList();
            // Inserting both at index 0 in this order leaves velvobex_UserGroupUser ahead of
            // velvobex_UserGroup.
            tableList.Insert(0, "velvobex_UserGroup");
            tableList.Insert(0, "velvobex_UserGroupUser");

            var tablesString = string.Join(",", tableList);

            // If the customer has no devices, or none match the filter below, no rows are
            // inserted.
            IEnumerable<DeviceInfo> allDevices = _deviceRepository.GetAllDevices(customerId);
            using (var connection = _databaseFactory.GetConnection())
            {
                foreach (var device in allDevices)
                {
                    // Windows service clients are never targeted; only devices last used by this
                    // user get the command.
                    if (device.ClientType != SyncDeviceType.WindowsService && device.LastLoginUserId == userId)
                    {
                        // The type string must load through Type.GetType in ProcessCommands. The
                        // joined table list becomes the CommandData that the command's Execute
                        // receives.
                        connection.Execute("INSERT INTO [velvobex_Command] " +
                                           "([Created],[DeviceIdentifier],[Command],[CommandData],[CustomerId]) " +
                                           "VALUES (@p1,@p2,@p3,@p4, @p5)",
                            DateTime.UtcNow,
                            device.Identifier,
                            "Velvobex.Portable.Model.Commands.ResetTablePostSyncCommand, Velvobex.Portable.Model",
                            tablesString,
                            customerId);
                    }
                }
            }
        }

        /// <summary>
        /// Queues the script as an ExecuteScriptPostSyncCommand on every non-service device of the
        /// customer last logged into by userId.
        /// </summary>
        public void CreateCustomScriptCommandForUser(Guid customerId, Guid userId, string script)
        {
            IEnumerable<DeviceInfo> allDevices = _deviceRepository.GetAllDevices(customerId);
            using (var connection = _databaseFactory.GetConnection())
            {
                foreach (var device in allDevices)
                {
                    if (device.ClientType != SyncDeviceType.WindowsService && device.LastLoginUserId == userId)
                    {
                        connection.Execute("INSERT INTO [velvobex_Command] " +
                                           "([Created],[DeviceIdentifier],[Command],[CommandData],[CustomerId]) " +
                                           "VALUES (@p1, @p2, @p3, @p4, @p5)",
                            DateTime.UtcNow,
                            device.Identifier,
                            "Velvobex.Portable.Model.Commands.ExecuteScriptPostSyncCommand, Velvobex.Portable.Model",
                            script,
                            customerId);
                    }
                }
            }
        }

        /// <summary>
        /// Queues the script for one named device directly, with no client type or user check.
        /// </summary>
        public void CreateCustomScriptCommand(Guid deviceIdentifier, Guid customerId, string script)
        {
            using (var connection = _databaseFactory.GetConnection())
            {
                connection.Execute("INSERT INTO [velvobex_Command] " +
                                   "([Created],[DeviceIdentifier],[Command],[CommandData],[CustomerId]) " +
                                   "VALUES (@p1, @p2, @p3, @p4, @p5)",
                    DateTime.UtcNow,
                    deviceIdentifier,
                    "Velvobex.Portable.Model.Commands.ExecuteScriptPostSyncCommand, Velvobex.Portable.Model",
                    script,
                    customerId);
            }
        }
    }
}
