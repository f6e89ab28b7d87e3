// Stands in for XLabs.Forms (RepeaterView<T>): a stack layout with one templated child per item.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Input;
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    public class RepeaterView<T> : StackLayout
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable<T>), typeof(RepeaterView<T>), null,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var repeater = (RepeaterView<T>) bindable;
                if (oldValue is INotifyCollectionChanged oldCollection)
                    oldCollection.CollectionChanged -= repeater.OnCollectionChanged;
                if (newValue is INotifyCollectionChanged newCollection)
                    newCollection.CollectionChanged += repeater.OnCollectionChanged;
                repeater.Build();
            });

        public IEnumerable<T> ItemsSource
        {
            get { return (IEnumerable<T>) GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate { get; set; }
        public DataTemplateSelector ItemTemplateSelector { get; set; }
        public ICommand ItemClickCommand { get; set; }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Build();

        private void Build()
        {
            Children.Clear();
            if (ItemsSource == null)
                return;
            foreach (var item in ItemsSource)
            {
                var content = (ItemTemplateSelector?.SelectTemplate(item, this) ?? ItemTemplate).CreateContent();
                var view = content as View ?? ((ViewCell) content).View;
                view.BindingContext = item;
                if (ItemClickCommand != null)
                    view.GestureRecognizers.Add(new TapGestureRecognizer { Command = ItemClickCommand, CommandParameter = item });
                Children.Add(view);
            }
        }
    }
}
