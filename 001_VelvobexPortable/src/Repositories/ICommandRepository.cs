/*
 * Declares device commands. Two processing calls are keyed by device identifier. Creation calls
 * cover a table-reset command over several tables and custom scripts aimed at a device or at a
 * user.
 */
using System;

namespace Velvobex.Portable.Repositories
{
    public interface ICommandRepository
    {
        void ProcessPostSyncCommands(Guid deviceIdentifier);

        void ProcessTableSyncCommands(Guid deviceIdentifier);

        void CreateResetTableCommandForTables(Guid customerId, string[] tables, Guid userId);

        void CreateCustomScriptCommand(Guid deviceIdentifier, Guid customerId, string script);

        void CreateCustomScriptCommandForUser(Guid customerId, Guid userId, string script);
    }
}
