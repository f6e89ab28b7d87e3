/*
 * Runs work on the UI dispatcher and hands out repeating timers, keeping each one it creates so
 * ClearTimers can stop them together. GetCurrentModel finds the view model of the page now shown.
 * Each VelvobexTimer runs on Device.StartTimer, and a generation counter lets a restart or Stop
 * end the earlier loop at its next tick.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.UI.Helpers;
using Velvobex.Portable.UI.Views;
using Velvobex.Portable.Views;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.UI
{
    public class DispatcherService : IDispatcherService
    {
        public void BeginInvoke(Action action)
        {
            DispatcherHelper.BeginInvoke(action);
        }

		/// <summary>
		/// Grows with each GetTimer call and is emptied only by ClearTimers.
		/// </summary>
		List<VelvobexTimer> timerCache = new List<VelvobexTimer>();
		public IDispatchTimer GetTimer(Action action, int interval)
		{
			var timer = new VelvobexTimer();

            // interval is in milliseconds; 0 gives a zero TimeSpan, so Start returns without
            // scheduling anything.
            timer.Interval = new TimeSpan(0, 0, 0, 0, interval);
			timer.Tick = action;
			timer.Start();

			timerCache.Add(timer);

			return timer;
		}

		public IViewModelBase GetCurrentModel()
		{
            ViewPage page = null;

            if (Application.Current.MainPage is NavigationPage n)
			    page = n.CurrentPage as ViewPage;

            if (page == null)
                page = Application.Current.MainPage as ViewPage;
            
            if (page != null)
            {
                return page.ViewModel;
            }

            return null;
		}

		public void ClearTimers()
		{
			foreach(var timer in timerCache)
			{
				timer.Stop();
			}

			timerCache.Clear();
		}
    }

	public class VelvobexTimer : IDispatchTimer
	{
		public TimeSpan Interval { get; set; }
		public Action Tick { get; set; }
		public bool Stopped { get; set; }
		private int startCount;

		public void Start()
		{
			if (Interval == default(TimeSpan) || Tick == null)
				return;

			Stopped = false;
			var generation = ++startCount;

			DispatcherHelper.BeginInvoke(() => {
				Device.StartTimer(Interval, () => {
					// A restart bumps startCount, so a loop from an earlier Start sees a stale
					// generation and ends itself.
					if (Stopped || generation != startCount)
						return false;

					Tick.Invoke();
					return true;
				});
			});
		}

		public void Stop()
		{
			Stopped = true;
		}
	}
}
