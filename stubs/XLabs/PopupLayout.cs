// Stands in for XLabs.Forms (PopupLayout): a content view that can lay one popup over its content.
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    public class PopupLayout : ContentView
    {
        public static new readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(PopupLayout), null,
            propertyChanged: (bindable, oldValue, newValue) => ((PopupLayout) bindable).OnContentChanged((View) oldValue, (View) newValue));

        private readonly RelativeLayout _layout = new RelativeLayout();
        private View _popup;

        public PopupLayout()
        {
            base.Content = _layout;
        }

        public new View Content
        {
            get { return (View) GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        private void OnContentChanged(View oldContent, View newContent)
        {
            if (oldContent != null)
                _layout.Children.Remove(oldContent);
            if (newContent != null)
                _layout.Children.Add(newContent, Constraint.Constant(0), Constraint.Constant(0),
                    Constraint.RelativeToParent(p => p.Width), Constraint.RelativeToParent(p => p.Height));
        }

        public bool IsPopupActive => _popup != null;

        public void ShowPopup(View popup, Constraint xConstraint, Constraint yConstraint, Constraint widthConstraint = null, Constraint heightConstraint = null)
        {
            DismissPopup(null);
            _popup = popup;
            _layout.Children.Add(popup, xConstraint, yConstraint, widthConstraint, heightConstraint);
        }

        public void DismissPopup(View popup)
        {
            if (_popup == null || (popup != null && popup != _popup))
                return;
            _layout.Children.Remove(_popup);
            _popup = null;
        }
    }
}
