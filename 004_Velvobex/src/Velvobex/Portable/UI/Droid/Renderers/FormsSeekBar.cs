/*
 * Keeps a SeekBar's pressed state tied to its own touches: the Pressed setter is ignored unless a
 * touch began on this bar.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Velvobex.Portable.UI.Droid.Renderers
{
    /// <summary>
    /// Version of SeekBar that disables the "Pressed" property to work
    /// with the Forms ListView
    /// </summary>
    class FormsSeekBar : SeekBar
    {
        bool isTouching;

        public FormsSeekBar(Context context)
            : base(context)
        {
            DuplicateParentStateEnabled = false; // this appears to be required
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    isTouching = true;
                    break;

                case MotionEventActions.Up:
                    // This passes the setter's gate because isTouching is still true, so it clears
                    // both the visual state and the flag before base handles the release.
                    Pressed = false;
                    break;
            }

            return base.OnTouchEvent(e);
        }

        public override bool Pressed
        {
            get { return base.Pressed; }
            set
            {
                // Outside a touch, set requests coming from elsewhere are dropped.
                if (!isTouching)
                    return;

                base.Pressed = value;
                isTouching = value;
            }
        }
    }
}
