/*
 * Resolves type names for script code, and lists namespace or type segments for code completion.
 * Static registration methods put extra assemblies and namespaces into lists that every instance
 * shares, guarded by one lock. ResolveType searches a fixed set of assemblies and then the
 * registered ones. In each assembly it tries the name as given, then with each registered
 * namespace in front, and caches the result per instance. GetTypeNamesForCodeCompletion scans the
 * public types of a similar assembly set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Velvobex.Portable.Database;
using Velvobex.Portable.Query;

namespace Jint
{
    public class CachedTypeResolver : ITypeResolver
    {
        static readonly List<Assembly> AssemblyCache = new List<Assembly>();
        static readonly List<string> Namespaces = new List<string>();
        static readonly object SyncRoot = new object();

        public static void AddAssembly(Assembly assembly)
        {
            lock (SyncRoot)
            {
                if (!AssemblyCache.Contains(assembly))
                {
                    AssemblyCache.Add(assembly);
                }
            }
        }

        /// <summary>
        /// Names that Type.GetType cannot resolve are ignored. Otherwise both the type's assembly
        /// and its namespace are registered.
        /// </summary>
        public static void AddType(string typeName)
        {
            Type type = Type.GetType(typeName);

            if (type == null) return;

            lock (SyncRoot)
            {
                if (!AssemblyCache.Contains(type.Assembly))
                {
                    AssemblyCache.Add(type.Assembly);
                }

                if (!Namespaces.Contains(type.Namespace))
                {
                    Namespaces.Add(type.Namespace);
                }
            }
        }

        public static void AddNamespace(string ns)
        {
            lock (SyncRoot)
            {
                if (Namespaces.Contains(ns))
                {
                    return;
                }

                Namespaces.Add(ns);
            }
        }

        private static CachedTypeResolver _default;

        public static CachedTypeResolver Default
        {
            get
            {
                // This lazy singleton locks on the type object, not SyncRoot, so it never contends
                // with registration or resolution.
                lock (typeof(CachedTypeResolver))
                {
                    return _default ?? (_default = new CachedTypeResolver());
                }
            }
        }

        /// <summary>
        /// Per-instance cache. It is guarded by the static SyncRoot, so resolution is serialized
        /// across all instances.
        /// </summary>
        private readonly Dictionary<string, Type> _cache = new Dictionary<string, Type>();

        public Type ResolveType(string fullname)
        {
            lock (SyncRoot)
            {
                // Misses are cached as null too. An assembly or namespace registered later does
                // not change an earlier null result for this instance.
                if (_cache.ContainsKey(fullname)) return _cache[fullname];

                List<Assembly> assemblies = new List<Assembly>();

                // Assembly.Load runs on every cache miss, and the built-in assemblies are searched
                // before registered ones.
                assemblies.AddRange(new[]
                {
                    typeof(CachedTypeResolver).Assembly,
                    typeof(string).Assembly,
                    typeof(Uri).Assembly,
                    typeof(Entity).Assembly,
                    typeof(DBQuery).Assembly,
                    typeof(System.Dynamic.ExpandoObject).Assembly,
                    typeof(System.Collections.ObjectModel.ObservableCollection<int>).Assembly,
                    Assembly.Load("Velvobex.Portable.Model"),
                });

                foreach (Assembly assembly in AssemblyCache)
                {
                    if (!assemblies.Contains(assembly)) assemblies.Add(assembly);
                }

                Type typeToReturn = null;

                // For each assembly, the exact name is tried first and then each namespace prefix.
                // The first hit ends the whole search. With namespaces ["A.B"] and name "C", each
                // assembly is asked for "C" and then "A.B.C".
                foreach (Assembly assembly in assemblies)
                {
                    typeToReturn = assembly.GetType(fullname, false);
                    if (typeToReturn != null) break;
                    bool foundInExtraAssemblies = false;
                    foreach (string nameSpace in Namespaces)
                    {
                        typeToReturn = assembly.GetType(nameSpace + "." + fullname, false);
                        if (typeToReturn != null)
                        {
                            foundInExtraAssemblies = true;
                            break;
                        }
                    }
                    if (foundInExtraAssemblies) break;
                }

                _cache.Add(fullname, typeToReturn);

                return typeToReturn;
            }
        }

        public string[] GetTypeNamesForCodeCompletion(string[] context)
        {
            List<Assembly> assemblies = new List<Assembly>();

            assemblies.AddRange(new[]
            {
                typeof(CachedTypeResolver).Assembly,
                typeof(string).Assembly,
                typeof(DateTime).Assembly,
                typeof(Entity).Assembly,
                typeof(DBQuery).Assembly
            });

            // The shared list is copied under the lock. Scanning the types afterwards runs without
            // holding it.
            lock (SyncRoot)
            {
                foreach (Assembly assembly in AssemblyCache)
                {
                    if (!assemblies.Contains(assembly)) assemblies.Add(assembly);
                }
            }

            List<Type> types = new List<Type>();

            foreach (Assembly assembly in assemblies)
                types.AddRange(assembly.GetTypes().Where(t => t.IsPublic));

            // The context arrives innermost segment first. ["Collections","System"] gives prefix
            // "System.Collections" and a length of 2.
            int contextLength = (context == null ? 0 : context.Length);
            string prefix = (contextLength == 0 ? string.Empty : string.Join(".", context.Reverse()));

            // Returns the distinct segment right after the context.
            // "System.Collections.Generic.List`1" has 4 parts, skip 2 and take 1 gives "Generic".
            // With no context, each type's first segment is returned.
            return (from t in types where t.FullName.Split('.').Length > contextLength
                    where string.IsNullOrWhiteSpace(prefix) || t.FullName.StartsWith(prefix)
                    select string.Join(".", (from f in t.FullName.Split('.').Skip(contextLength).Take(1) select f).ToList()))
                .Distinct().ToArray();
        }
    }
}
