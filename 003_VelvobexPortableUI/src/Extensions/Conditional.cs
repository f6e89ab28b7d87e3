/*
 * Declares an attached string property named Field, default null and bound one-way, that any
 * bindable object can carry.
 */
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Extensions
{
    public static class Conditional
    {
        public static readonly BindableProperty FieldProperty = BindableProperty.CreateAttached(
            "Field",
            typeof(string),
            typeof(BindableObject),
            null,
            BindingMode.OneWay);
    }
}
