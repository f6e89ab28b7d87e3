/*
 * Declares column processing in three directions: entities arriving for the client, entities from
 * a source with tags, and entities going to the server, plus adding changed-column exclusions to a
 * caller's list.
 */
using Velvobex.Portable.Database;
using System;
using System.Collections.Generic;

namespace Velvobex.Portable.Synchronization.Processors
{
    public interface ISyncColumnProcessor
    {
        /// <param name="customerId">Used to store the info locally.</param>
        void ProcessEntityForClient(IEntityConnection connection, EntityStub serverEntity, Guid customerId);

        void ProcessEntityFromSource(IEntityConnection connection, EntityStub sourceEntity, Dictionary<string, string> tags, Guid customerId);

        void ProcessEntityForServer(IEntityConnection connection, EntityStub clientEntity);

        void AddChangedColumnExclusions(List<string> exclusions);
    }
}
