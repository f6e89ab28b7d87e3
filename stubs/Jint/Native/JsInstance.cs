// Stands in for the old Jint 0.9 API (Jint.Native wrappers of script values); the work is handed to Jint 4.18.0.
extern alias JintNew;
using System.Collections;
using System.Collections.Generic;
using JintNew::Jint;
using JintNew::Jint.Native.Object;
using JintNew::Jint.Runtime.Interop;
using JsValue = JintNew::Jint.Native.JsValue;
using Converter = JintNew::Jint.Runtime.TypeConverter;

namespace Jint.Native
{
    public class JsInstance
    {
        internal readonly JsValue JsValue;

        internal JsInstance(JsValue value)
        {
            JsValue = value;
        }

        /// <summary>
        /// The wrapped CLR value or the primitive; null for a script object.
        /// </summary>
        public object Value
        {
            get
            {
                if (JsValue is IObjectWrapper wrapper)
                    return wrapper.Target;
                return JsValue is ObjectInstance ? null : JsValue.ToObject();
            }
        }

        public bool ToBoolean()
        {
            return Converter.ToBoolean(JsValue);
        }

        public double ToNumber()
        {
            return Converter.ToNumber(JsValue);
        }

        public override string ToString()
        {
            return Converter.ToString(JsValue);
        }

        internal static JsInstance Wrap(JsValue value)
        {
            if (value.IsUndefined())
                return JsUndefined.Instance;
            if (value is JintNew::Jint.Native.Function.Function)
                return new JsFunction(value);
            if (value is JintNew::Jint.Native.JsArray)
                return new JsArray(value);
            if (value is ObjectInstance && !(value is IObjectWrapper))
                return new JsObject(value);
            return new JsInstance(value);
        }
    }

    public class JsDictionaryObject : JsInstance, IEnumerable<KeyValuePair<string, JsInstance>>
    {
        internal JsDictionaryObject(JsValue value)
            : base(value)
        {
        }

        public IEnumerator<KeyValuePair<string, JsInstance>> GetEnumerator()
        {
            var obj = JsValue as ObjectInstance;
            if (obj == null)
                yield break;
            foreach (var property in obj.GetOwnProperties())
                if (property.Key.IsString() && property.Value.Enumerable)
                    yield return new KeyValuePair<string, JsInstance>(property.Key.ToString(), Wrap(obj.Get(property.Key)));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class JsObject : JsDictionaryObject
    {
        internal JsObject(JsValue value)
            : base(value)
        {
        }
    }

    public class JsFunction : JsObject
    {
        internal JsFunction(JsValue value)
            : base(value)
        {
        }
    }

    public class JsArray : JsObject
    {
        internal JsArray(JsValue value)
            : base(value)
        {
        }

        public IEnumerable<JsInstance> GetValues()
        {
            foreach (var item in (JintNew::Jint.Native.JsArray) JsValue)
                yield return Wrap(item);
        }
    }

    public class JsUndefined : JsObject
    {
        internal static readonly JsUndefined Instance = new JsUndefined();

        private JsUndefined()
            : base(JsValue.Undefined)
        {
        }
    }
}
