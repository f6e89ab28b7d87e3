using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Velvobex.Portable.UI.Droid.Renderers
{
    /*
     * NOTE: Until Xamarin address how to resolve the far too common issue that the ListView case resolves,
     *       I need to continue applying this fix. Hopefully won't encounter the issue elsewhere (as I'd
     *       have to apply it in all entries and editors).
     *
     * Xamarin ref: https://bugzilla.xamarin.com/show_bug.cgi?id=27073#c6
     *
     * The issue: With a ListView or TableView with Entry cells, one click results in two Entry cells having focus,
     *            and so one keyboard but two text entry cursors showing. This can be a rendering issue only,
     *            because moving focus between entries doesn't reliably move the editing cursor, and sometimes
     *            restores focus to the 'wrong' entry.
     * The fix: I haven't been able to pick my way through the juice Xamarin have neatly/abstractly specified
     *          in ListView, so unfortunately this fix is pretty form-based (and ultimately IsReadOnly-based).
     */
    public abstract class DoubleFocusPreventingEntryRenderer : EntryRenderer
    {
        /// <summary>
        /// True only while base.OnElementChanged runs. It marks the IsReadOnly changes made by the
        /// setup and teardown below.
        /// </summary>
        private bool _initializingHackFixForListViewSuperfluousMultipleEntryFocusBug;

        protected DoubleFocusPreventingEntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            // Order matters. The entry is read-only while the base renderer attaches the native
            // control, so it cannot take focus then. The original value is restored afterwards.
            bool? isReadOnly = HackFixForListViewSuperfluousMultipleEntryFocusBug_OnElementChanged_Setup(e);
            base.OnElementChanged(e);
            HackFixForListViewSuperfluousMultipleEntryFocusBug_OnElementChanged_Teardown(e, isReadOnly);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Swallows the IsReadOnly change raised by the temporary toggle.
            if (HackFixForListViewSuperfluousMultipleEntryFocusBug_OnElementPropertyChanged_Handler(sender, e))
            {
	            return;
            }
            base.OnElementPropertyChanged(sender, e);
        }

        private bool? HackFixForListViewSuperfluousMultipleEntryFocusBug_OnElementChanged_Setup(ElementChangedEventArgs<Entry> e)
		{
			_initializingHackFixForListViewSuperfluousMultipleEntryFocusBug = true;
			// Null when there is no new element, so the teardown has nothing to restore.
			bool? isReadOnly = null;
			if (e.NewElement != null)
			{
				isReadOnly = e.NewElement.IsReadOnly;
				e.NewElement.IsReadOnly = true;
			}
			return isReadOnly;
		}

		private void HackFixForListViewSuperfluousMultipleEntryFocusBug_OnElementChanged_Teardown(ElementChangedEventArgs<Entry> e, bool? isReadOnly)
		{
			// The flag is cleared before the restore, so the restored IsReadOnly value does reach
			// the native control.
			_initializingHackFixForListViewSuperfluousMultipleEntryFocusBug = false;
			if (e.NewElement != null && isReadOnly.HasValue)
			{
				e.NewElement.IsReadOnly = isReadOnly.Value;
			}
		}

		private bool HackFixForListViewSuperfluousMultipleEntryFocusBug_OnElementPropertyChanged_Handler(object sender, PropertyChangedEventArgs e)
		{
			// Only IsReadOnly changes are swallowed. Other properties pass through.
			return e.PropertyName == InputView.IsReadOnlyProperty.PropertyName && _initializingHackFixForListViewSuperfluousMultipleEntryFocusBug;
		}        
    }
}
