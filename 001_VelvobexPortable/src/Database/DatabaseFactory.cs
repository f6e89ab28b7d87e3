/*
 * Creates database connections by resolving IEntityConnection from a child Autofac lifetime scope,
 * passing either the configured file name or a SQL Server connection string as named parameters. A
 * process-wide flag can block new file connections. Reset and ResetPool both get their connection
 * through GetConnection, so they obey that flag too. DatabaseFolder asks the registered connection
 * type itself for its folder through reflection.
 */
using Autofac;
using Autofac.Core;
using Autofac.Core.Activators.Reflection;
using Velvobex.Portable.Database;
using Velvobex.Portable.Exceptions;
using System;
using System.Linq;
using System.Reflection;

namespace Velvobex.Portable.Database
{
    public class DatabaseFactory : IDatabaseFactory
    {
        /// <summary>
        /// Static, so setting it through any factory instance affects every instance in the
        /// process.
        /// </summary>
        private static bool _preventConnectionCreation;

        private readonly ILifetimeScope _lifetimeScope;
        private readonly string _databaseFileName;
        private readonly bool _useLiteConnection;

        public DatabaseFactory(ILifetimeScope lifetimeScope) : this(lifetimeScope, "Velvobex.db", false)
        {
        }

        /// <summary>
        /// Prevent new connection creation in the scope. ALways use it with <see cref="ResetPool"/>
        /// otherwise when <paramref name="set"/> is set to false new connections are allowed
        /// to be created again.
        /// </summary>
        /// <param name="set"></param>
        public void PreventConnectionCreation(bool set)
        {
            _preventConnectionCreation = set;
        }

        public DatabaseFactory(ILifetimeScope lifetimeScope, string databaseFileName,
            bool useLiteConnection = false)
        {
            _lifetimeScope = lifetimeScope;
            _databaseFileName = databaseFileName;
            _useLiteConnection = useLiteConnection;
        }

        public IEntityConnection GetConnection()
        {
            if (_preventConnectionCreation)
            {
                throw new DatabaseConnectionDisabledException("New connection cannot be created at this time");
            }
            IEntityConnection con;
            using (var scope = _lifetimeScope.BeginLifetimeScope())
            {
                // useSchema is the inverse of the lite flag, so the default constructor requests a
                // schema-backed connection to Velvobex.db.
                con = scope.Resolve<IEntityConnection>(
                    new NamedParameter("databaseFileName", _databaseFileName),
                    new NamedParameter("useSchema", !_useLiteConnection));
                // Disposing an Autofac lifetime scope disposes the disposable components it
                // resolved. The flag is held true while the scope ends, then cleared so the caller
                // can still dispose the connection later.
                con.PreventDispose = true;
            }
            con.PreventDispose = false;
            return con;
        }

        public IEntityConnection GetSqlConnection(string connectionString)
        {
            IEntityConnection con;
            using (var scope = _lifetimeScope.BeginLifetimeScope())
            {
                // Resolves the registration named SQLServer; unlike GetConnection, this path does
                // not consult the prevention flag.
                con = scope.ResolveNamed<IEntityConnection>("SQLServer",
                    new NamedParameter("connectionString", connectionString));
                con.PreventDispose = true;
            }
            con.PreventDispose = false;
            return con;
        }
        /// <summary>
        /// This only resets pool with single connection which should be main entity connection.
        /// </summary>
        public void Reset()
        {
            GetConnection().Reset();
        }
        /// <summary>
        /// This resets whole pool which includes ALL connections.
        /// </summary>
        public void ResetPool()
        {
            GetConnection().ResetPool();
        }

        public string DatabaseFolder()
        {
            // Takes the first reflection-activated registration for IEntityConnection and invokes
            // a public static parameterless GetDbFolder on its concrete type; First throws when no
            // such registration exists.
            return (string)_lifetimeScope.ComponentRegistry.RegistrationsFor(new TypedService(typeof(IEntityConnection))).Select(x => x.Activator)
                .OfType<ReflectionActivator>().Select(x => x.LimitType).First().GetMethod("GetDbFolder", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
        }
    }
}
