/*
 * Picks the document storage service and the document sync provider for a lifetime scope from
 * configuration. Each method reads a configuration value and uses it as an Autofac key when it is
 * non-blank and registered. Otherwise it falls back to a fixed default key.
 * FileStorageDocumentSyncProvider calls back into this factory to get its storage service.
 */
using Autofac;

using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Synchronization.Processors.DocumentSync;


namespace Velvobex.Portable.Services
{
    public class DocumentServicesFactory : IDocumentServicesFactory
    {
        public IDocumentStorageService GetDocumentStorageService(ILifetimeScope lifetimeScope)
        {
            var documentProvider = lifetimeScope.Resolve<IConfigurationRepository>().GetValue("DocumentStorageService");

            // A blank value and a key with no registration both fall through to the default. The
            // default key itself must be registered, or ResolveKeyed throws.
            if (!string.IsNullOrWhiteSpace(documentProvider) && lifetimeScope.IsRegisteredWithKey<IDocumentStorageService>(documentProvider))
            {
                return lifetimeScope.ResolveKeyed<IDocumentStorageService>(documentProvider);
            }

            return lifetimeScope.ResolveKeyed<IDocumentStorageService>("FileSystemDocumentStorageService");
        }

        public IDocumentSyncProvider GetDocumentSyncProvider(ILifetimeScope lifetimeScope)
        {
            var documentProvider = lifetimeScope.Resolve<IConfigurationRepository>().GetValue("DocumentSyncProvider");

            if (!string.IsNullOrWhiteSpace(documentProvider) && lifetimeScope.IsRegisteredWithKey<IDocumentSyncProvider>(documentProvider))
            {
                return lifetimeScope.ResolveKeyed<IDocumentSyncProvider>(documentProvider);
            }

            return lifetimeScope.ResolveKeyed<IDocumentSyncProvider>("FileStorageDocumentSyncProvider");
        }
    }
}
