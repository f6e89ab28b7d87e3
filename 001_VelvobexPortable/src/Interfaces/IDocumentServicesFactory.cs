/*
 * Declares a factory for the document storage service and the document sync provider. Each method
 * takes the Autofac ILifetimeScope to build from.
 */
using Autofac;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization.Processors.DocumentSync;

namespace Velvobex.Portable.Interfaces
{
    public interface IDocumentServicesFactory
    {
        IDocumentStorageService GetDocumentStorageService(ILifetimeScope lifetimeScope);

        IDocumentSyncProvider GetDocumentSyncProvider(ILifetimeScope lifetimeScope);
    }
}
