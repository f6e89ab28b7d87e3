using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Velvobex.Portable.UI.Droid.Renderers;
using System.Drawing.Text;
using Velvobex.Portable.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using EntryCellRenderer = Xamarin.Forms.Platform.Android.EntryCellRenderer;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(MobEntryCell), typeof(MobEntryCellRenderer))]

namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class MobEntryCellRenderer : EntryCellRenderer
    {
        /// <summary>
        /// Height the row had when last hidden, restored when it is shown again.
        /// </summary>
        private int _height;

        protected override View GetCellCore(Cell item, View convertView, ViewGroup parent, Context context)
        {

            var view = base.GetCellCore(item, convertView, parent, context);
            var cell = (MobEntryCell) item;

            // The minimum height is cleared so that a zero-height layout can actually collapse the
            // row.
            view.SetMinimumHeight(0);
            if (!cell.IsVisible)
            {
                // Taken from the current layout. A collapsed or not yet laid out view gives 0, which
                // keeps the saved height; with none saved, showing it again leaves its layout as it is.
                if (view.Height > 0)
                    _height = view.Height;
                view.LayoutParameters = new ViewGroup.LayoutParams(view.Width, 0);
            }
            else if (_height > 0)
            {
                view.LayoutParameters = new ViewGroup.LayoutParams(view.Width, _height);
            }

            return view;
        }

        
    }
}
