/*
 * Chainable extension methods for building Xamarin.Forms views in code. Each one applies a
 * binding, a grid position, an arbitrary action or a behaviour list to the object, then returns
 * that same object so calls can be strung together.
 */
using System;
using Xamarin.Behaviors;
using Xamarin.Forms;

namespace Velvobex.Portable.UI
{
    /// <summary>
    /// Fluent helpers for pages built in code; each returns the object it was called on.
    /// </summary>
    public static class ViewMarkupExtensions
    {
        public static T Bind<T>(this T bindable, BindableProperty property, string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null) where T : BindableObject
        {
            bindable.SetBinding(property, path, mode, converter);
            return bindable;
        }

        public static T Column<T>(this T bindable, int column, int span = 1) where T : BindableObject
        {
            Grid.SetColumn(bindable, column);
            // Span defaults to 1, so calling Column again without a span resets any earlier span.
            Grid.SetColumnSpan(bindable, span);
            return bindable;
        }

        public static T Row<T>(this T bindable, int row) where T : BindableObject
        {
            Grid.SetRow(bindable, row);
            return bindable;
        }

        public static T Apply<T>(this T bindable, Action<T> action)
        {
            action(bindable);
            return bindable;
        }

        public static T Behaviours<T>(this T bindable, params IBehavior[] behaviors) where T : BindableObject
        {
            // A fresh collection replaces whatever behaviours were attached before, so a second
            // call drops the first call's behaviours.
            var collection = new BehaviorCollection();
            foreach (var behavior in behaviors)
                collection.Add(behavior);
            Interaction.SetBehaviors(bindable, collection);
            return bindable;
        }
    }
}
