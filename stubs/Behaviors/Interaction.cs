// Stands in for Xamarin.Behaviors (Interaction, BehaviorCollection): the attached list of behaviors of a control.
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Xamarin.Behaviors
{
    public class BehaviorCollection : ObservableCollection<IBehavior>
    {
    }

    public static class Interaction
    {
        public static readonly BindableProperty BehaviorsProperty = BindableProperty.CreateAttached("Behaviors", typeof(BehaviorCollection), typeof(Interaction), null,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (oldValue is BehaviorCollection old)
                    foreach (var behavior in old) behavior.DetachFrom(bindable);
                if (newValue is BehaviorCollection behaviors)
                    foreach (var behavior in behaviors) behavior.AttachTo(bindable);
            });

        public static BehaviorCollection GetBehaviors(BindableObject bindable)
        {
            return (BehaviorCollection) bindable.GetValue(BehaviorsProperty);
        }

        public static void SetBehaviors(BindableObject bindable, BehaviorCollection behaviors)
        {
            bindable.SetValue(BehaviorsProperty, behaviors);
        }
    }
}
