/*
 * Replaces the table view's model renderer with one whose IsEnabled catches any exception from the
 * base, logs it and reports the row as disabled.
 */
using System;
using Android.Content;
using Android.Widget;
using Velvobex.Portable.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ListView = Android.Widget.ListView;

namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class SafeTableViewRenderer : TableViewRenderer
    {
        protected override TableViewModelRenderer GetModelRenderer(ListView listView, TableView view)
        {
            return new SafeTableViewModelRenderer(Context, listView, view);
        }
    }

    public class SafeTableViewModelRenderer : TableViewModelRenderer
    {
        /// <summary>
        /// The logger is created on first use.
        /// </summary>
        public static Lazy<Logger> Logger = new Lazy<Logger>(() => Logging.Logger.GetLogger(typeof(SafeTableViewModelRenderer)));

        public SafeTableViewModelRenderer(Context context, ListView listView, TableView view) : base(context, listView, view)
        {
        }

        public override bool IsEnabled(int position)
        {
            try
            {
                return base.IsEnabled(position);
            }
            catch (Exception e)
            {
                // A failure while logging is swallowed as well, so the method still returns false
                // instead of throwing.
                try
                {
                    Logger.Value.Error(e, "Ignored XForms exception " + e.Message); 
                }
                catch { }

                return false;
            }
        }
    } 
}
