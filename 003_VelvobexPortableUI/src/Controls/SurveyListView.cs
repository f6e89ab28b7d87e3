/*
 * A survey list view that always uses the RetainElement caching strategy.
 */
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
    public class SurveyListView : MobListView
    {
        public SurveyListView() : base(ListViewCachingStrategy.RetainElement)
        {
        }
    }
}
