/*
 * Draws the camera overlay for the Quirc scanner: a translucent gray mask around a central scan
 * window outlined in white, a top bar with a settings button, and a bottom bar with torch and
 * close buttons. The settings button opens a popup menu with one checkable item per scan profile,
 * keyed by profile Id. Choosing an item records that Id on the scanner as ChangedAnalyser and
 * cancels the scan, which ProximityService turns into a saved setting and a restarted capture. The
 * other buttons call the scanner directly, so the view keeps no scan state of its own.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Velvobex.Portable.UI.Services;
using System;
using System.Collections.Generic;
using ZXing.Mobile.Quirc;

namespace Velvobex.Portable.UI.Droid.Device.Quirc
{
    /// <summary>
    /// QuircView
    /// </summary>
    public class QuircView : RelativeLayout
    {
        /// <summary>
        /// Stroke paint for the outline of the scan window drawn in OnDraw.
        /// </summary>
        private Paint _paint;
        /// <summary>
        /// Anti-aliased fill for the four mask rectangles.
        /// </summary>
        private Paint _maskPaint;
        private readonly QuircMobileBarcodeScanner _scanner;
        private readonly IList<ScanProfile> _profiles;
        private readonly ScanProfile _selectedProfile;
        private PopupMenu _settingMenu;
        /// <summary>
        /// QuircView
        /// </summary>
        public QuircView(Context context, QuircMobileBarcodeScanner scanner, IList<ScanProfile> profiles, ScanProfile selectedProfile) : base(context)
        {
            _scanner = scanner;
            _profiles = profiles;
            _selectedProfile = selectedProfile;
            // Initialize reads _profiles and _selectedProfile, so both fields must be assigned
            // before it runs.
            Initialize();
        }

        /// <summary>
        /// Initialize
        /// </summary>
        private void Initialize()
        {
            // The font size is in sp, as passed to SetTextSize below; the padding values are in
            // pixels.
            var fontSize = 35;
            var iconPadding = 45;
            var padding = 12;
            this._paint = new Paint
            {
                Color = Color.White
            };

            this._paint.SetStyle(Paint.Style.Stroke);
            // Alpha 145 of 255 leaves the white outline partly see-through; the mask paint uses a
            // lower alpha of 100.
            this._paint.Alpha = 145;
            this._paint.StrokeWidth = 5;

            this._maskPaint = new Paint(PaintFlags.AntiAlias)
            {
                Color = Color.Gray
            };

            this._maskPaint.Alpha = 100;

            // The transparent background keeps the camera preview visible everywhere except where
            // OnDraw paints the mask.
            this.SetBackgroundColor(Android.Graphics.Color.Transparent);

            var topBar = new RelativeLayout(this.Context);
            topBar.SetGravity(GravityFlags.Top);
            topBar.SetPadding(padding, padding, padding, padding);

            var topBarLayoutParams = new RelativeLayout.LayoutParams(Android.Widget.RelativeLayout.LayoutParams.MatchParent, Android.Widget.RelativeLayout.LayoutParams.WrapContent);
            topBarLayoutParams.AddRule(LayoutRules.AlignParentTop);

            this.AddView(topBar, topBarLayoutParams);

            // Each button shows a single glyph from the icomoon.ttf font asset, and each button
            // loads that typeface separately.
            var settingsButton = new Button(Context)
            {
                Text = $"{'\ue635'}",
                Typeface = Typeface.CreateFromAsset(global::Xamarin.Forms.Forms.Context.Assets, "icomoon.ttf")
            };
            settingsButton.SetPadding(iconPadding, iconPadding, iconPadding, iconPadding);
            settingsButton.SetTextSize(Android.Util.ComplexUnitType.Sp, fontSize);
            settingsButton.SetTextColor(Color.White);
            settingsButton.Click += Button_SettingsClick;

            // The menu is anchored to the settings button. It must exist before the loop below
            // calls AddMenuItem.
            _settingMenu = new PopupMenu(Context, settingsButton);
            _settingMenu.MenuItemClick += SettingMenu_MenuItemClick;

            foreach (var profile in _profiles)
            {
                AddMenuItem(profile);
            }

            var settingsButtonParams = new Android.Widget.RelativeLayout.LayoutParams(Android.Widget.RelativeLayout.LayoutParams.WrapContent, Android.Widget.RelativeLayout.LayoutParams.WrapContent);
            settingsButtonParams.AddRule(LayoutRules.AlignParentRight);
            topBar.AddView(settingsButton, settingsButtonParams);

            var bottomBar = new RelativeLayout(this.Context);
            bottomBar.SetGravity(GravityFlags.Bottom);
            bottomBar.SetPadding(padding, padding, padding, padding);

            var bottomBarLayoutParams = new RelativeLayout.LayoutParams(Android.Widget.RelativeLayout.LayoutParams.MatchParent, Android.Widget.RelativeLayout.LayoutParams.WrapContent);
            bottomBarLayoutParams.AddRule(LayoutRules.AlignParentBottom);

            this.AddView(bottomBar, bottomBarLayoutParams);

            var flashButton = new Button(Context)
            {
                Text = $"{'\ue9a5'}",
                Typeface = Typeface.CreateFromAsset(global::Xamarin.Forms.Forms.Context.Assets, "icomoon.ttf")
            };
            flashButton.SetPadding(iconPadding, iconPadding, iconPadding, iconPadding);
            flashButton.SetTextSize(Android.Util.ComplexUnitType.Sp, fontSize);
            flashButton.SetTextColor(Color.White);
            flashButton.Click += Button_FlashClick;

            var flashButtonParams = new Android.Widget.RelativeLayout.LayoutParams(Android.Widget.RelativeLayout.LayoutParams.WrapContent, Android.Widget.RelativeLayout.LayoutParams.WrapContent);
            flashButtonParams.AddRule(LayoutRules.AlignParentLeft);
            bottomBar.AddView(flashButton, flashButtonParams);

            var closeButton = new Button(Context)
            {
                Text = $"{'\uf00d'}",
                Typeface = Typeface.CreateFromAsset(global::Xamarin.Forms.Forms.Context.Assets, "icomoon.ttf")
            };
            closeButton.SetPadding(iconPadding, iconPadding, iconPadding, iconPadding);
            closeButton.SetTextSize(Android.Util.ComplexUnitType.Sp, fontSize);
            closeButton.SetTextColor(Color.White);
            closeButton.Click += Button_CancelClick;

            var closeButtonParams = new Android.Widget.RelativeLayout.LayoutParams(Android.Widget.RelativeLayout.LayoutParams.WrapContent, Android.Widget.RelativeLayout.LayoutParams.WrapContent);
            closeButtonParams.AddRule(LayoutRules.AlignParentRight);
            bottomBar.AddView(closeButton, closeButtonParams);
        }

        private void SettingMenu_MenuItemClick(object sender, PopupMenu.MenuItemClickEventArgs e)
        {
            // Unchecks every item by position. The positions line up with _profiles because
            // Initialize added exactly one item per profile, in list order.
            for (int i = 0; i < _profiles.Count; i++)
            {
                _settingMenu.Menu.GetItem(i).SetChecked(false);
            }
            e.Item.SetChecked(true);
            // The menu item id is the profile Id, so ChangedAnalyser carries the Id of the chosen
            // profile.
            _scanner.ChangedAnalyser = e.Item.ItemId;
            _scanner.Cancel(false);
        }

        private void AddMenuItem(ScanProfile profile)
        {
            // Adds the item in group 1 with the profile Id as item id and order 0.
            // _selectedProfile must not be null here; the item whose Id matches it starts checked.
            var item = _settingMenu.Menu.Add(1, profile.Id, 0, profile.Name);
            item.SetCheckable(true);
            item.SetChecked(profile.Id == _selectedProfile.Id);
        }

        private void Button_CancelClick(object sender, EventArgs e)
        {
            // Unlike the menu handler, this calls Cancel with no argument and leaves
            // ChangedAnalyser untouched, so ProximityService does not restart the scan.
            _scanner.Cancel();
        }

        private void Button_SettingsClick(object sender, EventArgs e)
        {
            _settingMenu.Show();
        }

        private void Button_FlashClick(object sender, EventArgs e)
        {
            _scanner.ToggleTorch();
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            // Integer division splits the canvas into a 4x3 grid. For 1080x1920, quarterWidth = 270 and thirdHeight =
            // 640, so the window spans (270,640)-(810,1280): the middle half of the width and the
            // middle third of the height. The four mask rectangles cover the area outside it
            // exactly once; overlapping them would stack the translucent gray and darken that
            // band.
            int thirdHeight = canvas.Height / 3;
            int quarterWidth = canvas.Width / 4;

            //Top
            canvas.DrawRect(0, 0, quarterWidth, canvas.Height, _maskPaint); //left
            canvas.DrawRect(quarterWidth, 0, canvas.Width, thirdHeight, this._maskPaint);//top

            //Bottom
            canvas.DrawRect(quarterWidth * 3, thirdHeight, canvas.Width, canvas.Height, this._maskPaint); //right
            canvas.DrawRect(quarterWidth, thirdHeight * 2, quarterWidth * 3, canvas.Height, this._maskPaint); // bottom

            // Outlines the scan window with 5 px corner radii. It is drawn last so it sits on top
            // of the mask edges.
            canvas.DrawRoundRect(new RectF(quarterWidth, thirdHeight, quarterWidth * 3, thirdHeight * 2), 5, 5, _paint);
        }
    }
}
