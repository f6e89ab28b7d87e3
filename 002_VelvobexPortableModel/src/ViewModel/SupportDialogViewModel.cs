/*
 * Drives a support page that uploads the local database with live progress and cancellation,
 * unlocks protected actions by password, starts a system sync and wipes the database. Upload state
 * flows one way: commands call the upload service, and its four events set IsWorking, ButtonText,
 * Canceling and the UploadProgress and UploadStatus values stored through the indexer.
 * _goBackOnCancel ties the back key to the cancel event: it is set when the user agrees to cancel
 * on back, and it is read when that cancel completes. Display text is looked up with keys written
 * as 'Key|Default text'.
 */
namespace Velvobex.Portable.Model.ViewModel
{
    using System;
    using System.Linq;
    using System.Windows.Input;

    using Velvobex.Portable.Commands;
    using Velvobex.Portable.Helpers;
    using Velvobex.Portable.Model.Repositories;
    using Velvobex.Portable.Providers;
    using Velvobex.Portable.Services;
    using Velvobex.Portable.UI;
    using Velvobex.Portable.ViewModel;

    using Autofac;

    public class SupportDialogViewModel : BaseViewModel
    {
        private readonly IUploadService _uploadService;
        private string _buttonText;
        /// <summary>
        /// True only while a cancel started from the back key is pending; starting a new upload
        /// clears it.
        /// </summary>
        private bool _goBackOnCancel;

        public SupportDialogViewModel(IDispatcherService dispatcher, ILifetimeScope lifetime, IUploadService uploadService) : base(dispatcher, lifetime)
        {
            _uploadService = uploadService;
            // The handlers are attached once, in the constructor, so every upload event from this
            // service updates this instance.
            _uploadService.UploadProgress += this.uploadService_UploadProgress;
            _uploadService.UploadFinished += this.UploadServiceOnUploadFinished;
            _uploadService.UploadFailed += this.UploadServiceOnUploadFailed;
            _uploadService.UploadCanceled += this.UploadServiceOnUploadCanceled;

            this.PageTitle = this.T["SupportPageTitle|Support"];
            this.ButtonText = this.T["UploadButton|Upload Database"];
        }

        /// <summary>
        /// Restores the idle state after a cancel completes. If the cancel came from the back key,
        /// it also performs the navigation that OnBackKeyPress held back.
        /// </summary>
        private void UploadServiceOnUploadCanceled(object sender, EventArgs eventArgs)
        {
            this.IsWorking = false;
            this["UploadStatus"] = this.T["UploadCanceledMessageFormat|Upload canceled"];
            this.ButtonText = this.T["UploadButton|Upload Database"];
            this.Canceling = false;
            this.RaisePropertyChanged("Canceling");

            if (_goBackOnCancel)
            {
                this.NavigationService.GoBack();
            }
        }

        private void UploadServiceOnUploadFailed(
            object sender,
            UploadFailedEventArgs uploadFailedEventArgs)
        {
            this.IsWorking = false;
            // The byte count goes through FileSizeFormatProvider by its 'fs' format, while the
            // percentage and error are inserted as they are.
            this["UploadStatus"] = string.Format(
                                                    new FileSizeFormatProvider(),
                                                    this.T[
                                                     "UploadFailedMessageFormat|Upload failed after {0:fs} ({1}%). {2}"],
                                                    uploadFailedEventArgs.Bytes,
                                                    uploadFailedEventArgs.Progress,
                                                    uploadFailedEventArgs.Error);
            this.ButtonText = this.T["UploadButton|Upload Database"];
        }

        private void UploadServiceOnUploadFinished(
            object sender,
            UploadFinishedEventArgs uploadFinishedEventArgs)
        {
            this.IsWorking = false;
            // Progress is set to 1, the top value desktop clients reach after scaling.
            this["UploadProgress"] = 1;
            this["UploadStatus"] = string.Format(
                                                    new FileSizeFormatProvider(),
                                                    this.T["UploadCompleteMessageFormat|Upload complete. {0:fs} (100%)"],
                                                    uploadFinishedEventArgs.Bytes);
            this.ButtonText = this.T["UploadButton|Upload Database"];
        }

        private void uploadService_UploadProgress(object sender, UploadProgressEventArgs e)
        {
            // Progress arrives as a percentage. For a client whose type includes the Desktop flag
            // it is scaled to 0..1, so 45 becomes 0.45, while other clients receive 45 unchanged.
            // The status text always shows the unscaled percentage.
            double value = Convert.ToDouble(e.Progress);
            if ((DeviceInfo.ClientType & Velvobex.Portable.Synchronization.SyncDeviceType.Desktop) == Velvobex.Portable.Synchronization.SyncDeviceType.Desktop)
            {
                value = value / 100.0;
            }

            this["UploadProgress"] = value;
            this["UploadStatus"] = string.Format(
                                                    new FileSizeFormatProvider(),
                                                    this.T["UploadProgressMessageFormat|Uploaded {0:fs} ({1}%)"],
                                                    e.Bytes,
                                                    e.Progress);
        }

        public string Password { get; set; }
        public bool IsAuthenticated { get; set; }
        /// <summary>
        /// This auto-property does not notify, so every place that changes it raises 'Canceling' by
        /// hand.
        /// </summary>
        public bool Canceling { get; set; }

        public string ButtonText
        {
            get
            {
                return _buttonText;
            }
            set
            {
                _buttonText = value;
                this.RaisePropertyChanged("ButtonText");
            }
        }

        /// <summary>
        /// One button serves as both start and cancel. While IsWorking it only requests
        /// cancellation and marks Canceling, and the cancel event sets the final state.
        /// </summary>
        public virtual ICommand ScanClickedCommand
        {
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        if (this.IsWorking)
                        {
                            _uploadService.CancelUpload();
                            this.Canceling = true;
                            this.RaisePropertyChanged("Canceling");
                        }
                        else
                        {
                            // Starting clears any pending back-on-cancel request, so a later
                            // cancel from this button stays on the page.
                            _goBackOnCancel = false;
                            this.Canceling = false;
                            this.RaisePropertyChanged("Canceling");
                            this.IsWorking = true;
                            this["UploadStatus"] = this.T["UploadStartedMessage|Upload started."];
                            this.ButtonText = this.T["CancelUploadButton|Cancel Upload"];
                            _uploadService.BeginUploadDatabase();
                        }
                    });
            }
        }

        public ICommand AuthenticateCommand
        {
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        this.IsWorking = true;

                        // CustomerId must be a valid GUID string, otherwise Guid.Parse throws
                        // before any password is checked; the one-time password is derived from
                        // it.
                        Guid customerId = Guid.Parse(this.settingRepository.GetSetting("CustomerId"));
                        var totp = new TimeOneTimePassword();
                        string oneTimePassword = totp.GetPassword(customerId);

                        // Access is granted when a non-blank password matches a user in the device
                        // manager or administrator role, or when it equals the current one-time
                        // password.
                        if ((!string.IsNullOrWhiteSpace(this.Password)
                             && (this.UserRepository.FindUsersByRoleAndPassword(RoleRepository.DeviceManagerRoleName, this.Password).Any()
                                 || this.UserRepository.FindUsersByRoleAndPassword(RoleRepository.AdministratorRoleName, this.Password).Any()))
                            || (oneTimePassword == this.Password))
                        {
                            this.IsAuthenticated = true;
                            this.RaisePropertyChanged("IsAuthenticated");
                            this.IsWorking = false;
                        }
                        else
                        {
                            // On rejection the password is cleared, and IsWorking is reset only
                            // when the message is dismissed.
                            this.PageService.ShowMessage("Invalid password. Please try again.", () => { this.IsWorking = false; });
                            this.Password = null;
                            this.RaisePropertyChanged("Password");
                        }
                    });
            }
        }

        /// <summary>
        /// While an upload runs, back navigation is always cancelled. Yes requests cancellation and
        /// sets _goBackOnCancel so the cancel event navigates back later; No leaves the upload
        /// running.
        /// </summary>
        public override void OnBackKeyPress(System.ComponentModel.CancelEventArgs cancelEventArgs)
        {
            if (this.IsWorking)
            {
                this.PageService.ShowMessage(
                    this.T["CancelUploadPrompt|Upload is in progress. Cancel it and go back?"],
                    this.T["CancelUploadPromptTitle|Cancel Upload"],
                    MessageBoxButton.YesNo,
                    (result) =>
                    {
                        if (result)
                        {
                            _uploadService.CancelUpload();
                            this.Canceling = true;
                            this.RaisePropertyChanged("Canceling");
                            _goBackOnCancel = true;
                        }
                    });
                cancelEventArgs.Cancel = true;
            }
        }

        public virtual ICommand UpdateSystemClickedCommand
        {
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        // Only starts the synchronization; this command does not follow its
                        // progress.
                        this.SyncEngine.BeginSystemSynchronize();
                    });
            }
        }
        public virtual ICommand ResetDatabaseClickedCommand
        {
            get
            {
                return new RelayCommand(
                    () =>
                    {
                        this.PageService.ShowMessage(
                            this.T["DeleteDatabaseConfirmation|All data will be destroyed. This cannot be reverted. Continue?"],
                            this.T["DeleteDatabaseButton|Reset Device"],
                            MessageBoxButton.OKCancel, 
                            async (result) =>
                            {
                                // The deletion runs only when the OKCancel prompt returns true.
                                if (result)
                                {
                                    // Deletes the database and terminates the app; if the delete
                                    // throws, the error is shown and the loop ends.
                                    while (true)
                                    {
                                        try
                                        {
                                            await this.DatabaseFactory.GetConnection().DeleteDatabase();
                                            PageService.Terminate();
                                        }
                                        catch (Exception ex)
                                        {
                                            this.PageService.ShowMessage(string.Format(this.T["DeleteDatabaseFailedMessageFormat|Reset failed. {0}"], ex.Message), () => { });
                                            break;
                                        }
                                    }
                                }
                            });
                    });
            }
        }

    }
}
