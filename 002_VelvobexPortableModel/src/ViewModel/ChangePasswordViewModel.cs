/*
 * Backs a change-password form: the three fields gate ChangePasswordEnabled, and
 * ChangePasswordCommand first re-authenticates the last logged-in user with the current password,
 * then asks the server to change it. On success it starts a sync of user data and leaves through
 * GoBack once the message closes. On rejection or any exception it re-enables the button and
 * clears IsWorking. canGoBack comes from the first navigation parameter and decides whether
 * leaving goes back or to the main page.
 */
using System;
using System.Windows.Input;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Database;
using Velvobex.Portable.Model.Api;
using System.Linq;
using Autofac;
using Velvobex.Portable.UI;
using Velvobex.Portable.Views;

namespace Velvobex.Portable.Model.ViewModel
{
	public class ChangePasswordViewModel :BaseViewModel
	{
		IPageService pageService;
		bool canGoBack;

		public ChangePasswordViewModel(ILifetimeScope lifetime)
		: base(lifetime.Resolve<IDispatcherService>(), lifetime)
		{
			this.pageService = lifetime.Resolve<IPageService>();
			this.PageTitle = "Change Password";
		}

		protected override void OnInitialize ()
		{
			base.OnInitialize ();

			// Case-insensitive check of the first parameter, e.g. "True" gives true and "yes"
			// gives false; null or empty parameters give false.
			this.canGoBack = this.Parameters != null 
				&& this.Parameters.Any() 
				&& this.Parameters.First().ToUpper() == "TRUE";
		}

		public override Orientation GetOrientation ()
		{
			return Orientation.Portrait;
		}

		protected override void OnDataBound ()
		{
		}

		protected override void OnConfigureMenu ()
		{
		}

		/// <summary>
		/// Manual gate cleared while a request runs; the property combines it with field validity,
		/// so each field setter also announces AllowChangePassword.
		/// </summary>
		bool allowChangePassword = true;
		public bool AllowChangePassword {
			get { return this.allowChangePassword && ChangePasswordEnabled; }
			set { 
				this.allowChangePassword = value;
				this.RaisePropertyChanged(() => this.AllowChangePassword);
			}
		}

		string currentPassword = string.Empty;
		public string CurrentPassword {
			get { return this.currentPassword; }
			set {
				this.currentPassword = value;
				this.RaisePropertyChanged(() => this.CurrentPassword);
				this.RaisePropertyChanged(() => this.ChangePasswordEnabled);
				this.RaisePropertyChanged(() => this.AllowChangePassword);
			}
		}

		string passwordConfirmation = string.Empty;
		public string PasswordConfirmation {
			get { return this.passwordConfirmation; }
			set {
				this.passwordConfirmation = value;
				this.RaisePropertyChanged(() => this.PasswordConfirmation);
				this.RaisePropertyChanged(() => this.ChangePasswordEnabled);
				this.RaisePropertyChanged(() => this.AllowChangePassword);
			}
		}

		string password = string.Empty;
		public string Password {
			get { return this.password; }
			set {
				this.password = value;
				this.RaisePropertyChanged(() => this.Password);
				this.RaisePropertyChanged(() => this.ChangePasswordEnabled);
				this.RaisePropertyChanged(() => this.AllowChangePassword);
			}
		}

		public bool ChangePasswordEnabled {
			// Whitespace-only input counts as empty; the confirmation is sent to the server in the
			// request rather than compared with the new password here.
			get { return !string.IsNullOrWhiteSpace(this.PasswordConfirmation) && !string.IsNullOrWhiteSpace(this.Password) && !string.IsNullOrWhiteSpace(this.CurrentPassword); }
		}

		public ICommand CancelCommand {
			// A new command is created on every read of the property.
			get { return new RelayCommand(GoBack); }
		}

		void GoBack()
		{
			if(this.canGoBack) {
				this.NavigationService.GoBack();
			}
			else {
				this.NavigationService.Navigate("Main");
			}
		}

		public ICommand ChangePasswordCommand {
			get {
				return new RelayCommand(async () => {
					AllowChangePassword = false;
					IsWorking = true;
					// The user name comes from the stored last-logged-in setting, not from the
					// signed-in session.
					string username = SettingRepository.GetSetting(LastLoggedInUser);
					try {
						bool authenticated = await ServerSecurityApi.Authenticate(username, CurrentPassword);
						if (!authenticated) {
							pageService.ShowMessage("Change password failed, please ensure your current password is correct.");
							AllowChangePassword = true;
							IsWorking = false;
							return;
						}
						var result = await ServerSecurityApi.ChangePassword (new Velvobex.Portable.Model.Api.ChangePasswordRequest {
							NewPassword = Password,
							OldPassword = CurrentPassword,
							PasswordConfirmation = PasswordConfirmation
						});

						// Only Complete counts as success; any other result joins the validation
						// error values with CRLF into one message.
						if (result.Result == Models.Security.ChangePasswordResult.Complete) {
							if (SyncEngine != null) {
								SyncEngine.BeginSynchronize("velvobex_User", "velvobex_Device", "velvobex_UserRole");
							}
							// On success the button and IsWorking stay as set, because the page
							// leaves through GoBack once the message is closed.
							pageService.ShowMessage("Your password has been changed successfully.", () => {
								this.GoBack();
							});
						} else {
							AllowChangePassword = true;
							IsWorking = false;
							string validationErrors = string.Join("\r\n", from v in result.ValidationErrors
								select v.Value);
							pageService.ShowMessage(validationErrors);
						}
					}
					catch {
						pageService.ShowMessage("Change password failed, please ensure you are online and your current password is correct.");
						AllowChangePassword = true;
						IsWorking = false;
					}
				});
			}
		}
		/// <summary>
		/// Mirrors the first navigation parameter read in OnInitialize.
		/// </summary>
		public override bool CanGoBack {
			get {
				return canGoBack;
			}
		}
	}
}
