/*
 * Holds the bindable state of one menu entry and decides what its command runs. Each setter stores
 * a new value and raises a change notification only when the value differs. Setting Function
 * installs either the given ICommand or a relay that runs the function through the script engine.
 * Setting Popup installs a popup-opening relay only when no command exists yet. So Popup set
 * before Function is replaced, while Function or Command set first stays in place.
 */
using Autofac;
using Jint.Native;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.UI;
using Velvobex.Portable.Views;
using System.Windows.Input;

namespace Velvobex.Portable.ViewModel.Controls
{
    public class MenuItem : ViewModelBase
    {
        private ICommand command;
        private string text;
        private object function;
        private object commandParameter;
        private string icon;
        private string popup;
        private bool isButton;
        private bool isFontIcon;

        public MenuItem(IDispatcherService dispatcherService) : base(dispatcherService)
        {
        }

        public ICommand Command
        {
            get => command;
            set
            {
                if (command != value)
                {
                    command = value;
                    RaisePropertyChanged(() => Command);
                }
            }
        }

        public object CommandParameter
        {
            get => commandParameter;
            set
            {
                // For object-typed fields, != compares references, so a newly boxed value equal to
                // the old one still counts as a change and raises a notification.
                if (commandParameter != value)
                {
                    commandParameter = value;
                    RaisePropertyChanged(() => CommandParameter);
                }
            }
        }

        public string Text
        {
            get => text;
            set
            {
                if (text != value)
                {
                    text = value;
                    RaisePropertyChanged(() => Text);
                }
            }
        }

        public object Function
        {
            get => function;
            set
            {
                if (function != value)
                {
                    function = value;
                    // An ICommand passed as Function is used as is, so its own execute logic runs
                    // instead of the script engine.
                    if (function is ICommand)
                    {
                        command = (ICommand)function;
                    }
                    else
                    {
                        // Any other value, including null, gets a relay to FunctionHandler, which
                        // decides at run time how to call it.
                        command = new RelayCommand<object>(FunctionHandler);
                    }
                    RaisePropertyChanged(() => Function);
                }
            }
        }

        private void FunctionHandler(object element)
        {
            // The engine is resolved from the container on every invocation. The menu item itself,
            // not the command parameter, becomes the function's argument, and a value that is
            // neither a JsFunction nor a string makes the call do nothing.
            var engine = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine();
            if (function is JsFunction jsFunction)
            {
                engine.CallFunction(jsFunction, this);
            }
            else if (function is string stringFunction)
            {
                engine.CallFunction(stringFunction,this);
            }
        }

        public string Popup
        {
            get => popup;
            set
            {
                if (popup != value)
                {
                    popup = value;
                    if (command == null)
                    {
                        // Later changes to Popup create no new command, because this relay reads
                        // the current Popup value each time it runs.
                        command = new RelayCommand<object>(PopupHandler);
                    }
                    RaisePropertyChanged(() => Popup);
                }
            }
        }

        private void PopupHandler(object element)
        {
           // The parameter given to Execute is passed on as the element the popup belongs to,
           // together with the current Popup text.
           Bootstrapper.Container.Resolve<IPopupService>().ShowPopup(element,Popup);
        }

        public string Icon
        {
            get => icon;
            set
            {
                if (icon != value)
                {
                    icon = value;
                    RaisePropertyChanged(() => Icon);
                }
            }
        }

        public bool IsButton
        {
            get => isButton;
            set
            {
                if (isButton != value)
                {
                    isButton = value;
                    RaisePropertyChanged(() => IsButton);
                }
            }
        }

        public bool IsFontIcon
        {
            get => isFontIcon;
            set
            {
                if (isFontIcon != value)
                {
                    isFontIcon = value;
                    RaisePropertyChanged(() => IsFontIcon);
                }
            }
        }
    }
}
