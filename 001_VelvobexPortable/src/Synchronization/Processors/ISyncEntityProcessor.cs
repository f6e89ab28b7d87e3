/*
 * Declares processing of one entity for a customer, given its operation name.
 */
using Velvobex.Portable.Database;
using System;

namespace Velvobex.Portable.Synchronization.Processors
{
    public interface ISyncEntityProcessor
    {
        void Process(Guid customerId, EntityStub entity, string operation);
    }
}
