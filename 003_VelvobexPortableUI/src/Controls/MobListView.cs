/*
 * Extends the list view so that whenever ItemsSource is replaced, every Entity it holds gets
 * DisableIdentity set to true. Entities one level inside an EntityGroup are included, as are items
 * added later through collection-change notifications. On iOS it captures IsGroupingEnabled and
 * HasUnevenRows just before ItemsSource changes and writes them back right after. It builds cells
 * through a template selector when one is set. Cells can make it raise ViewCellSizeChangedEvent so
 * that listeners refresh the native table.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using Velvobex.Portable.Database;
using Xamarin.Forms;
using XLabs.Forms.Controls;
using DataTemplateSelector = XLabs.Forms.Controls.DataTemplateSelector;

namespace Velvobex.Portable.UI.Controls {
    public class MobListView : ListView {
        [Obsolete]
        public static readonly BindableProperty ReloadProperty = BindableProperty.Create("Reload", typeof(bool), typeof(MobListView), false, BindingMode.TwoWay);
        public static readonly BindableProperty ShowHeaderProperty = BindableProperty.Create("ShowHeader", typeof(bool), typeof(MobListView), false, BindingMode.TwoWay);
        /// <summary>
        /// Captured in MobListView_PropertyChanging and restored after an ItemsSource change; both
        /// steps run only on iOS.
        /// </summary>
        bool _storedUnevenRows;
        bool _storedGrouping;

        /// <summary>
        /// Raised by ForceNativeTableUpdate, which MobViewCell calls when its Redraw property is
        /// set to true.
        /// </summary>
        public event Action ViewCellSizeChangedEvent;

        /// <summary>
        /// PropertyChanging is hooked only on iOS, since the captured flags are only restored on
        /// iOS.
        /// </summary>
        public MobListView(ListViewCachingStrategy cachingStrategy) : base(cachingStrategy) {
            PropertyChanged += MobListView_PropertyChanged;

            if(Device.RuntimePlatform == Device.iOS) {
                PropertyChanging += MobListView_PropertyChanging;
            }

        }

        /// <summary>
        /// Runs before the new ItemsSource is stored, so the flags captured are the ones in effect
        /// with the old source.
        /// </summary>
        private void MobListView_PropertyChanging(object sender, Xamarin.Forms.PropertyChangingEventArgs e) {
            if(e.PropertyName == ItemsSourceProperty.PropertyName) {
                _storedGrouping = IsGroupingEnabled;
                _storedUnevenRows = HasUnevenRows;
            }
        }

        public void ForceNativeTableUpdate() {
            ViewCellSizeChangedEvent?.Invoke();
        }

        /// <summary>
        /// The parameterless constructor defaults to the RecycleElement caching strategy.
        /// </summary>
        public MobListView() : this(ListViewCachingStrategy.RecycleElement) { }

        public bool ShowHeader {
            get { return (bool)GetValue(ShowHeaderProperty); }
            set { SetValue(ShowHeaderProperty, value); }
        }

        [Obsolete]
        public bool Reload {
            get { return (bool)GetValue(ReloadProperty); }
            set { SetValue(ReloadProperty, value); }
        }

        void MobListView_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if(e.PropertyName == ItemsSourceProperty.PropertyName) {
                IEnumerable items = ItemsSource;

                // Only sources that raise collection-change notifications get the handler, so
                // items added later to a plain list are not flagged.
                INotifyCollectionChanged newCollection = items as INotifyCollectionChanged;
                if(newCollection != null)
                    newCollection.CollectionChanged += MobListView_CollectionChanged;

                // Every item in the new source is flagged; the disable argument is always true
                // from both callers in this class.
                ProcessItemsIdentity(true, items);

                if(Device.RuntimePlatform == Device.iOS) {
                    //Xamarin bug workaround. Force back cached versions if exist for ios.....
                    IsGroupingEnabled = _storedGrouping;
                    HasUnevenRows = _storedUnevenRows;
                }
            }
        }

        void MobListView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // For a Reset notification NewItems is null, which matches neither Entity nor
            // EntityGroup and so changes nothing. Removed items keep their flag.
            ProcessItemsIdentity(true, e.NewItems);
        }

        /// <summary>
        /// An IList is walked item by item; anything else is treated as one item. For example, a
        /// List of three Entities sets three flags, while a lazy non-IList enumerable matches
        /// nothing unless it is itself an Entity or EntityGroup.
        /// </summary>
        private void ProcessItemsIdentity(bool disable, object items) {
            if(items is IList) {
                foreach(var rec in (IList)items)
                    ProcessEntityIdentity(disable, rec);
            }
            else {
                ProcessEntityIdentity(disable, items);
            }
        }

        private void ProcessEntityIdentity(bool disable, object item) {
            // An Entity is handled and returns before the group check. For a group, only its
            // direct GroupedItems that are Entities are flagged; nested groups are not descended
            // into.
            if(item is Entity) {
                ((Entity)item).DisableIdentity = disable;
                return;
            }
            if(item is EntityGroup) {
                foreach(var rec in ((EntityGroup)item).GroupedItems) {
                    if(rec is Entity) {
                        ((Entity)rec).DisableIdentity = disable;
                    }
                }
            }
        }


        public DataTemplateSelector ItemTemplateSelector {
            get { return (DataTemplateSelector)GetValue(ItemTemplateSelectorProperty); }
            set { SetValue(ItemTemplateSelectorProperty, value); }
        }


        /// <summary>
        /// The change callback forwards to the instance method, so subclasses can override how a
        /// new selector is accepted.
        /// </summary>
        public static readonly BindableProperty ItemTemplateSelectorProperty = BindableProperty.Create("ItemTemplateSelector", typeof(DataTemplateSelector), typeof(MobListView), null, BindingMode.TwoWay, propertyChanged: OnDataTemplateSelectorChanged);

        private DataTemplateSelector _currentItemSelector;

        static void OnDataTemplateSelectorChanged(BindableObject bindable, object oldvalue, object newvalue) {
            var view = (MobListView)bindable;
            view.OnDataTemplateSelectorChanged((DataTemplateSelector)oldvalue, (DataTemplateSelector)newvalue);
        }

        protected virtual void OnDataTemplateSelectorChanged(DataTemplateSelector oldValue, DataTemplateSelector newValue) {
            // Assigning a non-null selector while ItemTemplate is set throws; clearing the
            // selector to null is always accepted.
            if(ItemTemplate != null && newValue != null)
                throw new ArgumentException("Cannot set both ItemTemplate and ItemTemplateSelector", "ItemTemplateSelector");

            _currentItemSelector = newValue;
        }

        protected override Cell CreateDefault(object item) {
            // The selector's cell is used when one comes back; a null result falls back to the
            // base list view's default cell.
            return this.CellFor(item, _currentItemSelector) ?? base.CreateDefault(item);
        }
    }
}
