/*
 * Lays out child views in wrapping lines with FlexLayout, row by row or column by column depending
 * on Orientation. Children can be generated from ItemsSource through ItemTemplate, each created
 * view getting one item as its BindingContext. When the source raises collection changes, appended
 * items add views and any other change rebuilds them all. VerticalOptions is translated into where
 * the wrapped lines are packed, and changing a spacing property forces a new layout pass.
 */
using System;
using System.Collections;

using Xamarin.Forms;

using Specialized = System.Collections.Specialized;

namespace Velvobex.Portable.UI.Controls
{
    public class WrapLayout : FlexLayout
    {
        /// <summary>
        /// Has no CLR wrapper; Vertical switches the flex direction to Column, any other value to
        /// Row.
        /// </summary>
        public static readonly BindableProperty OrientationProperty =
            BindableProperty.Create("Orientation", typeof(StackOrientation), typeof(WrapLayout), StackOrientation.Horizontal, propertyChanged: OnOrientationChanged);

        /// <summary>
        /// Defaults to 6; a change only forces a layout pass.
        /// </summary>
        public static readonly BindableProperty HorizontalSpacingProperty =
            BindableProperty.Create("HorizontalSpacing", typeof(double), typeof(WrapLayout), 6.0, propertyChanged: OnSizeChanged);

        public static readonly BindableProperty VerticalSpacingProperty =
            BindableProperty.Create("VerticalSpacing", typeof(double), typeof(WrapLayout), 6.0, propertyChanged: OnSizeChanged);

        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create("ItemTemplate", typeof(DataTemplate), typeof(WrapLayout), null, propertyChanged: ItemTemplateChanged);

        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create("ItemsSource", typeof(IEnumerable), typeof(WrapLayout), null, propertyChanged: ItemsSourceChanged);

        public double HorizontalSpacing
        {
            get { return (double)GetValue(HorizontalSpacingProperty); }
            set { SetValue(HorizontalSpacingProperty, value); }
        }

        public double VerticalSpacing
        {
            get { return (double)GetValue(VerticalSpacingProperty); }
            set { SetValue(VerticalSpacingProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Lines wrap, items are centred across each line, free space along a line is spread evenly
        /// and lines pack at the start.
        /// </summary>
        public WrapLayout()
        {
            AlignContent = FlexAlignContent.Start;
            AlignItems = FlexAlignItems.Center;
            Direction = FlexDirection.Row;
            JustifyContent = FlexJustify.SpaceEvenly;
            Wrap = FlexWrap.Wrap;
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Maps the vertical alignment onto AlignContent, so Center packs the wrapped lines in
            // the middle; Start and Fill both map to Start.
            if (propertyName == View.VerticalOptionsProperty.PropertyName)
            {
                switch (VerticalOptions.Alignment)
                {
                    case LayoutAlignment.Center:
                        AlignContent = FlexAlignContent.Center;
                        break;

                    case LayoutAlignment.End:
                        AlignContent = FlexAlignContent.End;
                        break;

                    default:
                        AlignContent = FlexAlignContent.Start;
                        break;
                }
            }
        }

        static void OnOrientationChanged(object bindable, object value, object newValue)
        {
            ((WrapLayout)bindable).Direction = (StackOrientation)newValue == StackOrientation.Vertical ? FlexDirection.Column : FlexDirection.Row;
        }

        /// <summary>
        /// Clears the children and moves the collection handler from the old source to the new one;
        /// items are built only if a template is already set, and a null source leaves the layout
        /// empty.
        /// </summary>
        static void ItemsSourceChanged(BindableObject bindable, object value, object newValue)
        {
            var layout = (WrapLayout)bindable;

            layout.Children.Clear();
            if (value is Specialized.INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= layout.ItemsSource_OnCollectionChanged;

            if (newValue != null)
            {
                if (newValue is Specialized.INotifyCollectionChanged newCollection)
                    newCollection.CollectionChanged += layout.ItemsSource_OnCollectionChanged;
                layout.ItemsSource = (IEnumerable)newValue;
                if (layout.ItemTemplate != null)
                    layout.CreateItems((IEnumerable)newValue);
            }
        }

        /// <summary>
        /// A new template rebuilds every child from the current source; a null template leaves the
        /// layout empty.
        /// </summary>
        static void ItemTemplateChanged(BindableObject bindable, object value, object newValue)
        {
            var layout = (WrapLayout)bindable;
            layout.Children.Clear();
            if (layout.ItemsSource != null && newValue != null)
                layout.CreateItems(layout.ItemsSource);

            OnSizeChanged(bindable, value, newValue);
        }

        /// <summary>
        /// Each CreateContent call makes a new instance; content that is not a View is skipped, so
        /// the child count can fall below the item count.
        /// </summary>
        void CreateItems(IEnumerable items)
        {
            foreach (var item in items)
            {
                var itemContent = ItemTemplate.CreateContent() as View;
                if (itemContent != null)
                {
                    itemContent.BindingContext = item;
                    Children.Add(itemContent);
                }
            }
        }

        /// <summary>
        /// An Add at the end appends new children; any other change clears the children and
        /// rebuilds them from ItemsSource when a template is set.
        /// </summary>
        void ItemsSource_OnCollectionChanged(object sender, Specialized.NotifyCollectionChangedEventArgs e)
        {
            // An Add counts as an append when its index is unspecified (-1) or equals the child
            // count, e.g. 3 children and index 3; this relies on children matching items one to
            // one.
            if (e.Action == Specialized.NotifyCollectionChangedAction.Add && (e.NewStartingIndex < 0 || e.NewStartingIndex == Children.Count))
                CreateItems(e.NewItems);
            else
            {
                Children.Clear();
                if (ItemTemplate != null && ItemsSource != null)
                    CreateItems(ItemsSource);
            }
        }

        /// <summary>
        /// Requests a fresh layout pass so the new spacing or template takes effect.
        /// </summary>
        static void OnSizeChanged(object bindable, object value, object newValue)
        {
            ((WrapLayout)bindable).ForceLayout();
        }
    }
}
