/*
 * Argument types for login and page navigation. Credentials is immutable once built.
 * NavigatingCancelEventArgs has a public Cancel that a handler can set, next to the target view
 * model. NavigatedEventArgs names the view model that was reached.
 */
using System;

using Velvobex.Portable.Views;

namespace Velvobex.Portable.UI
{
    public class Credentials
    {
        public Credentials(string username, string password)
        {
            this.Password = password;
            this.Username = username;
        }

        public string Username { get; private set; }
        public string Password { get; private set; }
    }

    public class NavigatingCancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public IViewModelBase Model { get; set; }
        /// <summary>
        /// The initial Cancel value comes from the raiser, so a handler sees any cancellation
        /// already requested and can change it.
        /// </summary>
        public NavigatingCancelEventArgs(bool cancel, IViewModelBase model)
        {
            this.Cancel = cancel;
            this.Model = model;
        }
    }

    public class NavigatedEventArgs : EventArgs
    {
        public IViewModelBase Model { get; set; }

        public NavigatedEventArgs(IViewModelBase model)
        {
            this.Model = model;
        }
    }
}
