/*
 * Runs work on the UI thread: directly when already on it, otherwise queued through
 * Device.BeginInvokeOnMainThread. Task-returning variants let callers await the queued work.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Helpers
{
	public static class DispatcherHelper
	{
	    public static void BeginInvoke(Action action)
	    {
	        if (Device.IsInvokeRequired)
	        {
	            Device.BeginInvokeOnMainThread(action);
	        }
	        else
            {
	            action();
	        }
	    }

        /// <summary>
        /// Bridges the queued lambda to the caller with a TaskCompletionSource. The returned task
        /// then completes with the function's result, or faults with its exception, instead of that
        /// exception escaping from the async lambda.
        /// </summary>
        public static Task<T> BeginInvokeAsync<T>(Func<Task<T>> funcTask)
        {
            if (!Device.IsInvokeRequired)
            {
                return funcTask();
            }
            var tcs = new TaskCompletionSource<T>();
            Device.BeginInvokeOnMainThread(async () =>
                                     	        {
                                     	            try
                                     	            {
                                     	                var r = await funcTask().ConfigureAwait(false);
                                     	                tcs.SetResult(r);
                                     	            }
                                     	            catch (Exception ex)
                                     	            {
                                     	                tcs.SetException(ex);
                                     	            }
                                     	        });
            return tcs.Task;
        }

	    /// <summary>
	    /// Unlike the generic overload, this one always queues, even on the main thread, so the
	    /// function runs later rather than inline.
	    /// </summary>
	    public static Task BeginInvokeAsync(Func<Task> func)
	    {
            var tcs = new TaskCompletionSource<bool>();
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await func();
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
	    }
	}
}
