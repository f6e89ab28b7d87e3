// Stands in for XLabs.Forms (PopupLayout): a content view that can lay one popup over its content.
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    public class PopupLayout : ContentView
    {
        private readonly RelativeLayout _layout = new RelativeLayout();
        private View _content;
        private View _popup;

        public PopupLayout()
        {
            base.Content = _layout;
        }

        public new View Content
        {
            get { return _content; }
            set
            {
                if (_content != null)
                    _layout.Children.Remove(_content);
                _content = value;
                if (value != null)
                    _layout.Children.Add(value, Constraint.Constant(0), Constraint.Constant(0),
                        Constraint.RelativeToParent(p => p.Width), Constraint.RelativeToParent(p => p.Height));
            }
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
