/*
 * An ImageView that shows each new bitmap and then recycles and disposes the bitmap it held
 * before, followed by a forced garbage collection.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;

namespace Velvobex.Portable.UI.Droid.Renderers.InkBox
{
    class ClearingImageView : ImageView
    {
        Bitmap _imageBitmap;

        public ClearingImageView(Context context) : base(context) { }
        public ClearingImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ClearingImageView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public override void SetImageBitmap(Bitmap bm)
        {
            // The base call runs first so the view has moved to the new bitmap before the old one
            // is recycled.
            base.SetImageBitmap(bm);
            if (_imageBitmap != null)
            {
                _imageBitmap.Recycle();
                _imageBitmap.Dispose();
            }
            _imageBitmap = bm;
            GC.Collect();
        }
    }
}
