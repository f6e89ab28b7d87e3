// Stands in for Xamarin.Behaviors (EventToCommand): runs a command when the named event of the control fires.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace Xamarin.Behaviors
{
    public class EventToCommand : Behavior
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommand));

        public string EventName { get; set; }
        public ICommand Command { get => (ICommand) GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public string CommandName { get; set; }
        public object CommandNameContext { get; set; }
        public object CommandParameter { get; set; }

        private EventInfo _eventInfo;
        private Delegate _handler;

        protected override void OnAttach()
        {
            _eventInfo = AssociatedObject.GetType().GetRuntimeEvent(EventName) ?? throw new ArgumentException($"EventToCommand: no event named '{EventName}'");
            var parameters = _eventInfo.EventHandlerType.GetRuntimeMethods().First(m => m.Name == "Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType)).ToList();
            var call = Expression.Call(Expression.Constant(this), GetType().GetTypeInfo().GetDeclaredMethod(nameof(OnFired)),
                Expression.Convert(parameters.Last(), typeof(object)));
            _handler = Expression.Lambda(_eventInfo.EventHandlerType, call, parameters).Compile();
            _eventInfo.AddEventHandler(AssociatedObject, _handler);
        }

        protected override void OnDetach()
        {
            _eventInfo?.RemoveEventHandler(AssociatedObject, _handler);
        }

        private void OnFired(object args)
        {
            var command = Command;
            if (command == null && CommandName != null)
            {
                var context = CommandNameContext ?? BindingContext;
                command = context?.GetType().GetRuntimeProperty(CommandName)?.GetValue(context) as ICommand;
            }
            var parameter = CommandParameter ?? args;
            if (command != null && command.CanExecute(parameter))
                command.Execute(parameter);
        }
    }
}
