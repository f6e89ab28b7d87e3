/*
 * Queues actions, creates interval timers, clears timers, and returns the current view model.
 */
using Velvobex.Portable.Views;
using System;

namespace Velvobex.Portable.UI
{
    public interface IDispatcherService
    {
        void BeginInvoke(Action action);

        IDispatchTimer GetTimer(Action action, int interval);

        IViewModelBase GetCurrentModel();

        void ClearTimers();
    }
}
