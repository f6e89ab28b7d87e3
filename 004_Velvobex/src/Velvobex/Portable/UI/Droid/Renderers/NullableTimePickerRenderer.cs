/*
 * Shows a NullableTimePicker's time in the native text field and colours the text with the
 * placeholder colour while ShowingPlaceholder is true, or black otherwise. The text and colour are
 * refreshed when NullableTime or ShowingPlaceholder changes.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Velvobex.Portable.UI.Controls;
using TimePicker = Xamarin.Forms.TimePicker;

namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class NullableTimePickerRenderer : TimePickerRenderer
    {
        private global::Android.App.TimePickerDialog _dialog;

        protected override void OnElementChanged(ElementChangedEventArgs<TimePicker> e)
        {
            base.OnElementChanged(e);
            SetColor(Element);

        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if ((sender is NullableTimePicker && e.PropertyName == NullableTimePicker.NullableTimeProperty.PropertyName) || e.PropertyName == "ShowingPlaceholder")
            {
                // A null time is shown as the current time in the picker's Format; for example,
                // null with "HH:mm" at 14:05 shows "14:05".
                this.Control.Text = ((NullableTimePicker)sender).NullableTime.GetValueOrDefault(DateTime.Now).ToString(Element.Format);
                SetColor(sender as NullableTimePicker);
            }
        }

        /// <summary>
        /// A null picker or a plain TimePicker leaves the text colour unchanged.
        /// </summary>
        private void SetColor(TimePicker picker)
        {
            if (picker != null)
                if (picker is NullableTimePicker)
                    Control.SetTextColor(((NullableTimePicker)picker).ShowingPlaceholder ? ((NullableTimePicker)picker).PlaceholderColor.ToAndroid() : global::Android.Graphics.Color.Black);
        }
    }
}
