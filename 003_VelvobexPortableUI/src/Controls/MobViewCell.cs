/*
 * Provides a view cell that registers itself with a reference counter and keeps weak references to
 * each child added to it. On Dispose it hands every child still alive to ViewPage.DisposeView,
 * then detaches its View and Parent. Setting Redraw to true makes a parent MobListView raise its
 * refresh event, after which Redraw is reset to false.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Model.Helpers;
using Velvobex.Portable.UI.Views;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls {
    public class MobViewCell : ViewCell, IDisposable {
        public static BindableProperty IsVisibleProperty = BindableProperty.Create("IsVisible", typeof(bool), typeof(MobViewCell), true, BindingMode.TwoWay);

        public static BindableProperty RedrawProperty =
                    BindableProperty.Create("Redraw", typeof(bool), typeof(MobViewCell), false, BindingMode.TwoWay, propertyChanged: OnRedrawChanged);

        /// <summary>
        /// Weak references let children be collected independently of this cell; collected ones are
        /// simply skipped at dispose.
        /// </summary>
        readonly List<WeakReference<Element>> _children = new List<WeakReference<Element>>();

        public MobViewCell() {
            ReferenceCounter.Register(this);
        }

        public bool IsVisible {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        private static void OnRedrawChanged(BindableObject bindable, object oldValue, object newValue) {
            var mvc = (MobViewCell)bindable;
            if(newValue is bool && (bool)newValue) {
                var lv = mvc.Parent as MobListView;
                if(lv != null) lv.ForceNativeTableUpdate();
                // Resetting to false re-enters this callback with false, which the bool check
                // ignores, so the next true triggers a refresh again.
                mvc.SetValue(RedrawProperty, false);
            }
        }

        protected override void OnChildAdded(Element child) {
            _children.Add(new WeakReference<Element>(child));
            base.OnChildAdded(child);
        }

        public void Dispose() {
            // When the device configuration asks to skip disposal, Dispose does nothing and the
            // child list is kept.
            if(DeviceConfigurationHelper.SkipDisposal)
                return;

            // Any exception in these steps is swallowed, so a failure partway can leave later
            // children undisposed and View and Parent still set.
            try {
                foreach(var childref in _children) {
                    if(childref.TryGetTarget(out Element target) == true) {
                        ViewPage.DisposeView(target as View);
                    }
                }
                _children.Clear();

                View = null;
                Parent = null;
            }
            catch { }
        }
    }
}
