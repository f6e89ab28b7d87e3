// Stands in for the old Jint 0.9 API (type lookup by dotted name in scripts); the work is handed to Jint 4.18.0.
extern alias JintNew;
using JintNew::Jint;
using JintNew::Jint.Native.Object;
using JintNew::Jint.Runtime.Interop;
using JsValue = JintNew::Jint.Native.JsValue;

namespace Jint
{
    public partial class JintEngine
    {
        partial void AddNamespaces()
        {
            foreach (var root in new[] { "System", "Velvobex", "Xamarin" })
                _engine.SetValue(root, new TypePath(_engine, root));
        }

        /// <summary>
        /// A dotted name that CachedTypeResolver resolves to a type, or else a namespace to go on from.
        /// </summary>
        private class TypePath : ObjectInstance
        {
            private readonly string _path;

            public TypePath(Engine engine, string path)
                : base(engine)
            {
                _path = path;
            }

            public override JsValue Get(JsValue property, JsValue receiver)
            {
                var name = _path + "." + property;
                var type = CachedTypeResolver.Default.ResolveType(name);
                return type != null ? TypeReference.CreateTypeReference(Engine, type) : new TypePath(Engine, name);
            }
        }
    }
}
