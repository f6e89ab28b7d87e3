/*
 * Lets MobViewCell rows collapse on Android. The cell's IsVisible maps to Visible or Gone on the
 * native view returned by GetCellCore, both when the view is produced and when IsVisible later
 * changes.
 */
using System.ComponentModel;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using static Android.Views.ViewGroup;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(MobViewCell), typeof(MobViewCellRenderer))]

namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class MobViewCellRenderer : ViewCellRenderer
    {
        /// <summary>
        /// The view last returned from GetCellCore; SetVisibility acts on it.
        /// </summary>
        private View _view;

        public MobViewCellRenderer()
        {
            Velvobex.Portable.Logging.ReferenceCounter.Register(this);
        }

        protected override View GetCellCore(Cell item, View convertView, ViewGroup parent, Context context)
        {
            _view = base.GetCellCore(item, convertView, parent, context);
            var cell = (MobViewCell) item;
            SetVisibility(cell);

            return _view;
        }

        private void SetVisibility(MobViewCell cell)
        {
            var visibility = cell.IsVisible ? ViewStates.Visible : ViewStates.Gone;
            // Only on an actual change does it ask the cell to update its size, switch the
            // visibility and request a new layout, so repeated calls do nothing.
            if (_view.Visibility != visibility)
            {
                cell.ForceUpdateSize();
                _view.Visibility = visibility;
                _view.RequestLayout();
            }
        }

        protected override void OnCellPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnCellPropertyChanged(sender, e);

            if (e.PropertyName == "IsVisible")
            {
                SetVisibility((MobViewCell)Cell);
            }
        }

    }
}
