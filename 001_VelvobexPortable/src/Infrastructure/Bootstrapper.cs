/*
 * Builds the Autofac container for the portable client by scanning the caller's assemblies plus
 * this library's and the query library's. Most components are registered by class-name suffix,
 * with lifetimes chosen per kind: sync engine, communicator and interrupt transports as
 * singletons; services, repositories, factories and loggers per lifetime scope; view models, jobs
 * and processors per dependency. Run or Build stores the finished container in the static
 * Container property, which the Resolve helpers read. Configure alone leaves that property
 * untouched, so callers that add registrations must pass their builder to Build.
 */
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Builder;
using Autofac.Features.Scanning;
using Velvobex.Portable.Database;
using Velvobex.Portable.Hardware;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Net;
using Velvobex.Portable.Script;
using Velvobex.Portable.Security;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.Synchronization.Processors;
using Velvobex.Portable.Synchronization.Processors.DocumentSync;
using Velvobex.Portable.Synchronization.Providers;
using Velvobex.Portable.Views;

namespace Velvobex.Portable.Infrastructure
{
    public static class Bootstrapper
    {
        public static Assembly[] Assemblies { get; private set; }
        public static IContainer Container { get; private set; }

        public static ContainerBuilder Configure(params Assembly[] assemblies)
        {
            return Configure(typeof(SQLiteSyncEngine), null, null, assemblies);
        }

        public static ContainerBuilder Configure(Type engineType, Type jobExecutorType,
            Type scheduledJobExecutorType, params Assembly[] assemblies)
        {
            var commonAssembly = typeof(Bootstrapper).Assembly;
            var queryAssembly = typeof(Velvobex.Portable.Query.DBStatementBuilder).Assembly;
            // Duplicates are removed by full name, keeping the first occurrence, so passing this
            // library's assembly again does not register its types twice.
            Assemblies =
                (from a in assemblies.Concat(new[] { commonAssembly, queryAssembly })
                 group a by a.FullName
                     into i
                        select i.First()).ToArray();

            var builder = new ContainerBuilder();

             // The engine type must implement ISyncEngine; the overloads without it supply
             // SQLiteSyncEngine.
             builder.RegisterType(engineType).As<ISyncEngine>().SingleInstance();

            // Generic synchronization engine extensions
            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("SyncEngineExtension"))
                .AsImplementedInterfaces()
                .SingleInstance();

            // Sync commands are registered only as their own concrete types. The column processors
            // and exporters that follow are also named by the text before their suffix, so a
            // DateSyncColumnProcessor resolves under the name Date, and each resolution gets a new
            // instance.
            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("SyncCommand"))
                .SingleInstance();

            // Register our column processors as a particular processor
            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("SyncColumnProcessor"))
                .As<ISyncColumnProcessor>()
                .Named<ISyncColumnProcessor>(
                    (type) => type.Name.Substring(0, type.Name.IndexOf("SyncColumnProcessor"))
                )
                .InstancePerDependency();

            // Register our column exporters
            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("SyncColumnExporter"))
                .As<ISyncColumnExporter>()
                .Named<ISyncColumnExporter>(
                    (type) => type.Name.Substring(0, type.Name.IndexOf("SyncColumnExporter"))
                )
                .InstancePerDependency();

            builder.RegisterType<GarbageCollector>().As<IGarbageCollector>().SingleInstance();
            builder.RegisterType<SyncCommunicator>().As<ISyncCommunicator>().SingleInstance();
            // No lifetime is given, so Autofac creates a new security configuration on each
            // resolution.
            builder.RegisterType<ClientSecurityConfiguration>().As<ISecurityConfiguration>();

            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("EntityConnection"))
                .As<IEntityConnection>()
                .InstancePerDependency();

            // Each resolution of ITransport yields a fresh HTTP transport, while the interrupt
            // transports below are shared singletons.
            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("HttpTransport"))
                .As<ITransport>()
                .InstancePerDependency();

            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("InterruptTransport"))
                .As<IInterruptTransport>()
                .SingleInstance();

            // ExternallyOwned means the container never disposes script engines; whoever resolves
            // one must dispose it.
            builder.RegisterType<Jint.JintEngine>()
                .As<IScriptEngine>()
                .ExternallyOwned();

            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("RepositoryContext"))
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();

            // Document storage services are left out here because they are registered further
            // down, keyed by class name, rather than exposed through their interfaces.
            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("Service") && !t.Name.EndsWith("DocumentStorageService"))
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();

            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("Repository"))
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();
            
            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("Factory"))
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();
            
            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("Logger"))
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();

            // View models are available only by their class name, e.g.
            // ResolveNamed<IViewModelBase>("LoginViewModel"), not as an unnamed service.
            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("ViewModel"))
                .Named<IViewModelBase>((t) => t.Name)
                .InstancePerDependency();

            builder.RegisterAssemblyTypes(Assemblies)
                .Where(t => t.Name.EndsWith("Job"))
                .InstancePerDependency();

            // Processors registered by name
            builder.RegisterAssemblyTypes(Assemblies)
                .Keyed<ISyncEntityProcessor>(t => t.Name)
                .InstancePerDependency();

            // Like the entity processors above, document sync providers and storage services are
            // keyed by simple class name, so a class name string picks the implementation through
            // ResolveKeyed.
            builder.RegisterAssemblyTypes(Assemblies)
                .Keyed<IDocumentSyncProvider>(t => t.Name)
                .InstancePerDependency();

            builder.RegisterAssemblyTypes(Assemblies)
                .Keyed<IDocumentStorageService>(t => t.Name)
                .InstancePerDependency();


            // Executor types are registered as themselves only when supplied.
            if (jobExecutorType != null) builder.RegisterType(jobExecutorType);

            if (scheduledJobExecutorType != null) builder.RegisterType(scheduledJobExecutorType);

            return builder;
        }

        public static IContainer Run(params Assembly[] assemblies)
        {
            return Run(typeof(SQLiteSyncEngine), null, null, assemblies);
        }

        public static IContainer Run(Type engineType, Type jobExecutorType,
            Type scheduledJobExecutorType, params Assembly[] assemblies)
        {
            // Replaces any previously stored container.
            Container = Configure(engineType, jobExecutorType, scheduledJobExecutorType, assemblies).Build();
            return Container;
        }

        public static IContainer Build(ContainerBuilder builder)
        {
            Container = builder.Build();
            return Container;
        }

        public static T Resolve<T>()
        {
            try
            {
                // A null container and any resolution exception both end in the same
                // InvalidOperationException, so the original cause is not passed on.
                if (Container != null) return Container.Resolve<T>();
            }
            catch
            {
                // ignored
            }

            throw new InvalidOperationException("Could not resolve via bootstrapper");
        }

        public static T ResolveKeyed<T>(object key)
        {
            try
            {
                if (Container != null) return Container.ResolveKeyed<T>(key);
            }
            catch
            {
                // ignored
            }

            throw new InvalidOperationException("Could not resolve via bootstrapper");
        }

        /// <summary>
        /// Non-generic variant for callers that know the service type only at runtime.
        /// </summary>
        public static object ResolveKeyed(String key, Type type)
        {
            try
            {
                if (Container != null) return Container.ResolveKeyed(key, type);
            }
            catch
            {
                // ignored
            }

            throw new InvalidOperationException("Could not resolve via bootstrapper");
        }
    }
}
