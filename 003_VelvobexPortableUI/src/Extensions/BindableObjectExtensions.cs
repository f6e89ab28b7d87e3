/*
 * Adds extension methods that reach into Xamarin.Forms internals by reflection. One loads XAML
 * text into an existing bindable object through a XAML-loading method that is looked up once, in
 * the static constructor. The other reads the Binding attached to a given bindable property from
 * the object's private property table. Both rely on non-public framework members, so renaming
 * those members breaks them at run time, not at compile time.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Velvobex.Portable.UI.Extensions
{
    public static class BindableObjectExtensions
    {
        private static readonly Func<BindableObject, string, BindableObject> _loadXaml;

        /// <summary>
        /// Finds the first declared method of Xamarin.Forms.Xaml.Extensions whose last parameter is
        /// a string, closes it over BindableObject and caches a delegate for it. If no such method
        /// exists, the cached delegate throws NotSupportedException on every call instead of
        /// failing here.
        /// </summary>
        static BindableObjectExtensions()
        {
            //using a MethodInfo here instead of a delegate as a workaround for https://github.com/xamarin/Xamarin.Forms/pull/3521
            MethodInfo loadXaml = typeof(Xamarin.Forms.Xaml.Extensions).GetTypeInfo().DeclaredMethods
                .FirstOrDefault(m => m.GetParameters().Last().ParameterType == typeof(string));

            if (loadXaml == null)
            {
                _loadXaml = (BindableObject view, string xaml) => throw new NotSupportedException("Xamarin.Forms implementation of XAML loading not found. Please update the Dynamic nuget package.");
                return;
            }

            loadXaml = loadXaml.MakeGenericMethod(typeof(BindableObject));

            _loadXaml = (BindableObject view, string xaml) => (BindableObject)loadXaml.Invoke(null, new object[] { view, xaml });
        }

        public static TView LoadFromXaml<TView>(this TView view, string xaml) where TView : BindableObject
        {
            return (TView)_loadXaml(view, xaml);
        }

        public static Binding GetBinding(this BindableObject source, BindableProperty targetProperty)
        {
            var bindableObjectInfo = typeof(BindableObject).GetTypeInfo();
            // If the private _properties field does not hold a dictionary, there is no binding to
            // find and null is returned.
            var properties = (bindableObjectInfo.GetDeclaredField("_properties").GetValue(source) as IDictionary)?.Values;
            if (properties == null)
            {
                return null;
            }

            var propertyInfo = bindableObjectInfo.GetDeclaredNestedType("BindablePropertyContext");
            var propertyField = propertyInfo.GetDeclaredField("Property");
            var bindingField = propertyInfo.GetDeclaredField("Binding");

            // Returns the Binding of the first context whose Property equals the target. It
            // returns null when nothing matches or when the match carries no Binding.
            foreach (var property in properties)
            {
                if ((propertyField.GetValue(property) as BindableProperty) == targetProperty)
                {
                    return bindingField.GetValue(property) as Binding;
                }
            }

            return null;
        }
    }
}
