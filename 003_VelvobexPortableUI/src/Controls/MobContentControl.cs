/*
 * Shows a view built from a data template, taken from ContentTemplate or, when a TemplateSelector
 * is set, picked by passing the current binding context to the selector. Changing the selector,
 * the template or the binding context rebuilds Content through CreateContent, which accepts
 * templates that produce either a View or a ViewCell. On iOS, clearing content and the base
 * binding-context call in the all-null case are posted to the main thread.
 */
using Xamarin.Forms;
using Velvobex.Portable.Logging;
using DataTemplateSelector = XLabs.Forms.Controls.DataTemplateSelector;

namespace Velvobex.Portable.UI.Controls
{
	public class MobContentControl : ContentView
	{
		public static readonly BindableProperty ContentTemplateProperty =
		BindableProperty.Create ("ContentTemplate", typeof(DataTemplate), typeof(MobContentControl), default(DataTemplate), BindingMode.OneWay, propertyChanged: OnContentTemplateChanged);

		/// <summary>
		/// Binding path; when set, it is bound to the BindingContext of content created from
		/// ContentTemplate before that content is built.
		/// </summary>
		public static readonly BindableProperty ContentBindingProperty =
		BindableProperty.Create ("ContentBinding", typeof(string), typeof(MobContentControl));

		public static BindableProperty TemplateSelectorProperty =
		BindableProperty.Create("TemplateSelector", typeof(DataTemplateSelector), typeof(MobContentControl), null, BindingMode.OneWay, null, (bindable, value, newValue) => 
			{
				var userControl = (MobContentControl) bindable;
				userControl.TemplateSelector = (DataTemplateSelector) newValue;
				// Content is built only once both a selector and a binding context exist, so
				// whichever of the two is assigned second triggers the build;
				// OnBindingContextChanged applies the same check.
				if (userControl.BindingContext != null && userControl.TemplateSelector != null)
				{
					var item = userControl.TemplateSelector.SelectTemplate(userControl.BindingContext, userControl);
					userControl.Content = CreateContent(item);
				}
			});

		public MobContentControl() {
			ReferenceCounter.Register (this);
		}

		protected override void OnBindingContextChanged ()
		{
			if (BindingContext != null && TemplateSelector != null)
			{
				var template = TemplateSelector.SelectTemplate(BindingContext, this);
				Content = CreateContent(template);
			}
			// Only the case with neither context nor selector is posted to the main thread on iOS;
			// every other case calls the base directly, and in both paths an exception from the
			// base call is discarded.
			if (Device.RuntimePlatform == Device.iOS && BindingContext == null && TemplateSelector == null)
			{
				Device.BeginInvokeOnMainThread(() => {
					try
					{
						base.OnBindingContextChanged ();
					} catch {
					}
				});
			}
			else
			{
				try
				{
					base.OnBindingContextChanged ();
				} catch {
				}
			}
		}

		private static void OnContentTemplateChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var cp = (MobContentControl) bindable;
			if (newValue != null)
			{
				if (cp.ContentBinding != null)
					((DataTemplate) newValue).SetBinding(BindingContextProperty, cp.ContentBinding);

				cp.Content = CreateContent((DataTemplate)newValue);
			}
			else
			{
				if (Device.RuntimePlatform == Device.iOS)
				{
					Device.BeginInvokeOnMainThread(() => {
						try {
							cp.Content = null;	
						} catch {}
					});
				}
				else
					cp.Content = null;
			}
		}

		/// <summary>
		/// Returns a View as is, unwraps a ViewCell to its View, and returns null for any other
		/// root, which leaves the control empty.
		/// </summary>
		private static View CreateContent(DataTemplate template) {
			var content = template.CreateContent();
			var asView = content as View;
			if (asView != null)
				return asView;
			var asViewCell = content as ViewCell;
			if (asViewCell != null)
				return asViewCell.View;
			return null;
		}

		public DataTemplateSelector TemplateSelector
		{
			get { return (DataTemplateSelector)GetValue(TemplateSelectorProperty); }
			set { SetValue(TemplateSelectorProperty, value); }
		}

		public DataTemplate ContentTemplate
		{
			get { return (DataTemplate)GetValue(ContentTemplateProperty); }
			set { SetValue(ContentTemplateProperty, value); }
		}

		public string ContentBinding
		{
			get { return (string) GetValue(ContentBindingProperty); }
			set { SetValue(ContentBindingProperty, value); }
		}
	}
}
