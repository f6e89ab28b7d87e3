// Stands in for Xamarin.Behaviors (Behavior, IBehavior): a behavior attached to one bindable object.
using Xamarin.Forms;

namespace Xamarin.Behaviors
{
    public interface IBehavior
    {
        void AttachTo(BindableObject bindable);
        void DetachFrom(BindableObject bindable);
    }

    public abstract class Behavior : BindableObject, IBehavior
    {
        public BindableObject AssociatedObject { get; private set; }

        public void AttachTo(BindableObject bindable)
        {
            AssociatedObject = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnAssociatedBindingContextChanged;
            OnAttach();
        }

        public void DetachFrom(BindableObject bindable)
        {
            OnDetach();
            bindable.BindingContextChanged -= OnAssociatedBindingContextChanged;
            AssociatedObject = null;
        }

        private void OnAssociatedBindingContextChanged(object sender, System.EventArgs e)
        {
            BindingContext = AssociatedObject?.BindingContext;
        }

        protected abstract void OnAttach();

        protected abstract void OnDetach();
    }
}
