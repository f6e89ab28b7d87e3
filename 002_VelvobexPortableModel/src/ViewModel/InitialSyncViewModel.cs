/*
 * Runs the first synchronisation on a start-up page, choosing a system or data sync from
 * Parameters[0]. On initialisation it subscribes to the sync engine's four events and starts the
 * sync. Progress events announce SyncInProgress only when its value flips. Failure and
 * unauthenticated events ask the user whether to retry or terminate. Completion unsubscribes every
 * handler, resets instances and navigates to "Main". Those three handlers post their UI work
 * through DispatcherService.BeginInvoke.
 */
using System;
using System.Linq.Expressions;
using Autofac;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI;

namespace Velvobex.Portable.Model.ViewModel
{
    public class InitialSyncViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the last SyncInProgress value that was announced; it is null until the first
        /// progress event, so that event always raises a notification.
        /// </summary>
        private bool? syncInProgress;

        public InitialSyncViewModel(ILifetimeScope lifetime) : base(lifetime.Resolve<IDispatcherService>(), lifetime)
        {
        }

        public string SyncLabel { get; set; }

        public string SyncPercentLabel { get; set; }

        public bool SyncInProgress
        {
            get
            {
                // Derived from SyncProgressPercentage: 0 counts as not in progress, and any other
                // value counts as in progress.
                return (SyncProgressPercentage != 0);
            }
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            
            // Handlers are attached before BeginSynchronization, so events raised by the sync that
            // starts here reach them.
            SyncEngine.Complete += OnSyncEngineOnComplete;
			
            SyncEngine.Progress += SyncEngine_Progress;

            SyncEngine.Failure += OnSyncEngineOnFailure;

            SyncEngine.Unauthenticated += OnSyncEngineOnUnauthenticated;

            BeginSynchronization();
        }

        void SyncEngine_Progress(object sender, SyncEventArgs e)
        {
            // For example, the first event at 0% finds null, so it raises and stores false;
            // another event at 0% does nothing; an event at 40% gives true, which differs from
            // false, so it raises again.
            if (!syncInProgress.HasValue || syncInProgress.Value != SyncInProgress)
            {
                RaisePropertyChanged(() => SyncInProgress);
                syncInProgress = SyncInProgress;
            }
        }

        private void OnSyncEngineOnUnauthenticated(object sender, EventArgs args)
        {
            var message = string.Format("Synchronisation failed for device \"{0}\" ({1})\nThe device is not authorised. Please contact system administrator for authorisation.\n\nRetry?", DeviceInfo.Name, DeviceInfo.Identifier);

            DispatcherService.BeginInvoke(() =>
            {
                PageService.ShowMessage(message, "Unauthorised", MessageBoxButton.YesNo, yes =>
                {
                    if (yes)
                    {
                        // Yes retries with the same Parameters, and any other answer terminates
                        // the application.
                        BeginSynchronization();
                        return;
                    }

                    PageService.Terminate();
                });
            });
        }

        private void OnSyncEngineOnFailure(object sender, SyncEngineFailureEventArgs args)
        {
            DispatcherService.BeginInvoke(() =>
            {
                var message = string.Format("Synchronisation failed for device \"{0}\" ({1})\n{2}\n\nRetry?", DeviceInfo.Name, DeviceInfo.Identifier, args.Exception.Message);

                PageService.ShowMessage(message, "Synchronisation Failed", MessageBoxButton.YesNo, yes =>
                {
                    if (yes)
                    {
                        BeginSynchronization();
                        return;
                    }

                    PageService.Terminate();
                });
            });
        }

        private void OnSyncEngineOnComplete(object sender, EventArgs args)
        {
            DispatcherService.BeginInvoke(() =>
            {
                RaisePropertyChanged(() => SyncInProgress);

                // Detaching here stops later engine events from reaching this page after it
                // navigates away.
                SyncEngine.Complete -= OnSyncEngineOnComplete;
				SyncEngine.Progress -= SyncEngine_Progress;
                SyncEngine.Failure -= OnSyncEngineOnFailure;
                SyncEngine.Unauthenticated -= OnSyncEngineOnUnauthenticated;

                ResetInstances();

                NavigationService.Navigate("Main");
            });
        }

        private void BeginSynchronization()
        {
            // No parameter or "System" starts a system sync and "Customer" starts a data sync; any
            // other value starts nothing, but the labels below are still set and announced.
            if (Parameters.Length == 0 || Parameters[0] == "System")
            {
                SyncLabel = "System Synchronisation";
                SyncEngine.BeginSystemSynchronize();
            }
            else if (Parameters[0] == "Customer")
            {
                SyncLabel = "Data Synchronisation";
                SyncEngine.BeginSynchronize();
            }

            SyncPercentLabel = "%";

            // Both labels are auto-properties, so their changes must be announced explicitly.
            RaisePropertyChanged(() => SyncLabel);
            RaisePropertyChanged(() => SyncPercentLabel);
        }
    }
}
