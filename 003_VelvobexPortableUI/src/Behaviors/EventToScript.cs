/*
 * Attaches to a Xamarin.Forms element and finds the event named by EventName through reflection.
 * It hooks that event with a compiled delegate whose signature matches the event's handler type.
 * Each firing goes to OnFired, which picks a command name, a data object (the binding context, or
 * a ListView's selected item) and an optional lookup context. It then runs a JavaScript function
 * or .NET delegate stored on that context under the command name, or else asks the script engine
 * to call the command by name. OnAttach stores the event and handler that OnDetach later removes,
 * and any error in OnFired is logged and shown to the user.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Script;
using Velvobex.Portable.Views;
using Velvobex.Portable.UI.Views;
using Xamarin.Behaviors;
using Xamarin.Forms;
using Element = Xamarin.Forms.Element;
using ListView = Xamarin.Forms.ListView;
using MethodInfo = System.Reflection.MethodInfo;
using ParameterInfo = System.Reflection.ParameterInfo;

namespace Velvobex.Portable.UI.Behaviors
{
    public class EventToScript : Xamarin.Behaviors.Behavior
    {
        public static readonly BindableProperty EventNameProperty = BindableProperty.Create<EventToScript, string>(
            p => p.EventName,
            default(string));

        /// <summary>
        /// Attached property set on the associated element itself; OnFired reads it only when
        /// Command is null.
        /// </summary>
        public static readonly BindableProperty CommandNameProperty
            = BindableProperty.CreateAttached<EventToScript, string>(w => (string) w.GetValue(CommandNameProperty),
                default(string));

        public static readonly BindableProperty CommandProperty = BindableProperty.Create<EventToScript, string>(
            p => p.Command,
            default(string));

        public static readonly BindableProperty CommandParameterProperty = BindableProperty
            .Create<EventToScript, object>(p => p.CommandParameter, default(object));

        /// <summary>
        /// OnFired checks only the values "Parent" and "Page"; any other value keeps the data
        /// object as the lookup context.
        /// </summary>
        public static readonly BindableProperty CommandNameContextProperty = BindableProperty.Create<EventToScript, string>(
            p => p.CommandNameContext,
            default(string));

        public string EventName
        {
            get { return (string) GetValue(EventNameProperty); }
            set { SetValue(EventNameProperty, value); }
        }

        public string Command
        {
            get { return (string) GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public string CommandNameContext
        {
            get { return (string) GetValue(CommandNameContextProperty); }
            set
            {
                SetValue(CommandNameContextProperty, value);
            }
        }

        protected override void OnAttach()
        {
            var events = AssociatedObject.GetType().GetRuntimeEvents().ToArray();
            // A type with no events gets no handler, so _handler stays null and OnDetach does
            // nothing.
            if (!events.Any())
            {
                return;
            }

            // A null or misspelled EventName matches nothing and makes attaching throw.
            _eventInfo = events.FirstOrDefault(e => e.Name == EventName);
            if (_eventInfo == null)
            {
                throw new ArgumentException($"EventToScript: Can't find any event named '{EventName}' on attached type");
            }
            
            AddEventHandler(_eventInfo, AssociatedObject, OnFired);
        }

        protected override void OnDetach()
        {
            if (_handler == null)
            {
                return;
            }

            // Removes the exact delegate instance stored by AddEventHandler, using the event found
            // in OnAttach.
            _eventInfo.RemoveEventHandler(AssociatedObject, _handler);
        }

        private Delegate _handler;

        private void AddEventHandler(EventInfo eventInfo, object item, Action<object, object> action)
        {
            // One parameter expression per parameter of the handler type's Invoke, so the lambda
            // matches the event exactly, e.g. (object, ItemTappedEventArgs) for
            // EventHandler<ItemTappedEventArgs>.
            var parameters =
                eventInfo.EventHandlerType.GetRuntimeMethods()
                    .First(rtm => rtm.Name == "Invoke")
                    .GetParameters()
                    .Select(p => Expression.Parameter(p.ParameterType))
                    .ToList();
            // Forwards the first two parameters to the action on this instance, so the handler
            // type needs at least two parameters whose types can be passed as object.
            var actionExp = Expression.Call(Expression.Constant(this), action.GetMethodInfo(), parameters[0], parameters[1]);
            // Kept in a field because removing a handler needs the same delegate instance that was
            // added.
            _handler =
                Expression.Lambda(eventInfo.EventHandlerType, actionExp, parameters)
                    .Compile();
            eventInfo.AddEventHandler(item, _handler);
        }

        private EventInfo _eventInfo;

        private void OnFired(object sender, object args)
        {
            try
            {
                // Command takes precedence over the attached CommandName; a null or empty result
                // throws, and the catch below turns that into a log entry and a message.
                var command = Command ?? AssociatedObject.GetValue(CommandNameProperty) as string;
                if (string.IsNullOrEmpty(command))
                {
                    throw new InvalidOperationException("No command available, Is Command properly properly set up?");
                }

                if (AssociatedObject == null)
                {
                    return;
                }
                var b = AssociatedObject.BindingContext;
                // For a ListView with a selection, the selected item replaces the list's binding
                // context as the data passed to scripts.
                if (AssociatedObject is ListView listView && listView.SelectedItem != null)
                {
                    b = listView.SelectedItem;
                }

                var se = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine();

                var context = b as IDynamicProperty;

                // With "Parent", a ListView uses its own binding context, not the selected item's.
                // Other elements walk up the parent chain to the first ancestor whose
                // BindingContext is a different object than the data object. If none is found, the
                // context stays as it was.
                if (CommandNameContext == "Parent")
                {
                    if (AssociatedObject is ListView)
                    {
                        context = AssociatedObject.BindingContext as IDynamicProperty;
                    }
                    else
                    {
                        var current = AssociatedObject as Element;
                        while (current != null)
                        {
                            current = current.Parent as Element;
                            if (current != null && current.BindingContext != b)
                            {
                                context = current.BindingContext as IDynamicProperty;
                                break;
                            }
                        }
                    }
                }

                // Example: "Save" on a page whose PageName is "Orders" becomes "Orders.Save"; a
                // name that already contains a dot is left unchanged.
                if (CommandNameContext == "Page" && command.IndexOf('.') < 0)
                {
                    command = ViewPage.Current.ViewModel.PageName + "." + command;
                }

                // The stored-value path is skipped for view models and when the context holds
                // nothing under the command name; those cases fall through to the call by name
                // below.
                if (context != null && !(context is IViewModelBase) && context.GetDynamicValue(command) != null)
                {
                    var value = context.GetDynamicValue(command);

                    // A JavaScript function is called with the data object, CommandParameter (or
                    // the event args when it is null) and the sender.
                    if (context.GetDynamicValue(command) is Jint.Native.JsFunction js)
                    {
                        se.CallFunction(js, b, CommandParameter ?? args, sender);
                        return;
                    }

                    // Delegates are tried in order: no arguments, the data object, then data
                    // object plus parameter-or-args; a delegate of any other type falls through to
                    // the call by name.
                    if (value is Delegate del)
                    {
                        if (del is Action simpleAction)
                        {
                            simpleAction();
                            return;
                        }

                        if (del is Action<object> action)
                        {
                            action(b);
                            return;
                        }

                        if (del is Action<object, object> paramAction)
                        {
                            paramAction(b, CommandParameter ?? args);
                            return;
                        }
                    }

                }

                // Fallback: the script engine resolves the command name itself.
                if (!string.IsNullOrWhiteSpace(command))
                    se.CallFunction(command, b, CommandParameter ?? args, sender);
            }
            catch (Exception ex)
            {
                // Any exception, including the missing-command one, is logged with event name,
                // sender and current page model name, then shown in a dialog.
                Logger.GetLogger(GetType()).Error(ex, "Error handling {0} event from {1} on page {2}.", EventName, sender, ViewPage.Current.ModelName);
                Bootstrapper.Container.Resolve<IPageService>().ShowMessage("An error has occurred. Support team has been notified.\n\nDetails: " + ex.Message, "Oops!");
            }
        }
    }
}
