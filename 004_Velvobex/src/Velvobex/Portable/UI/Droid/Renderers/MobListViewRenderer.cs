/*
 * Extends the list view renderer so that a list with a header scrolls by the height of its first
 * child view after its next layout. On Android below API 24 it also finds a SearchBar inside the
 * header and removes its focus whenever a touch on the list ends.
 */
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ListView = Xamarin.Forms.ListView;

namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class MobListViewRenderer : ListViewRenderer
    {
        /// <summary>
        /// A one-shot flag that is set when an element with a header arrives and cleared by the
        /// next layout that sees it.
        /// </summary>
        bool _shouldSetScrollY;
        SearchBar _searchBar;

        public MobListViewRenderer(Context context) : base(context)
        {
        } 

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);

            // Cleared on each element change so that a search bar from an earlier element is not
            // kept.
            _searchBar = null;

            if (Control == null)
                return; 

            if (e.NewElement?.Header != null)
            {
                if ((int) global::Android.OS.Build.VERSION.SdkInt < 24)
                {
                    _searchBar = FindSearchBar(e.NewElement.HeaderElement);
                }
                 _shouldSetScrollY = true;
            } 
        }
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);

            if (_shouldSetScrollY)
            {
                // A list with no children yet is not scrolled, but the flag is still cleared, so
                // the scroll is tried only once; the scroll takes 100 ms.
                var view = ((ViewGroup)Control).GetChildAt(0);
                if (view != null)
                    ((AbsListView)Control).SmoothScrollBy(view.Height, 100);
                _shouldSetScrollY = false;
            }
             
        }

        public override bool DispatchTouchEvent(MotionEvent e)
        {
            if (_searchBar != null)
            {
                // Up means the last finger was lifted, and the touch is still passed on to the
                // base afterwards.
                if (_searchBar.IsFocused && e.ActionMasked == MotionEventActions.Up)
                {
                    _searchBar.Unfocus();
                }
            }
            return base.DispatchTouchEvent(e);
        }

        /// <summary>
        /// Searches depth-first, checking the element itself, then each child directly, then that
        /// child's own subtree, and returns the first SearchBar it finds or null.
        /// </summary>
        SearchBar FindSearchBar(Element element)
        {
            if (element == null)
                return null;

            var searchBar = element as SearchBar;
            if (searchBar != null)
                return searchBar;

            foreach (var child in element.LogicalChildren)
            {
                searchBar = child as SearchBar;
                if (searchBar != null)
                    return searchBar;

               searchBar = FindSearchBar(child);

                if (searchBar != null)
                    return searchBar;
            }
            return null;
        } 
    }
} 
