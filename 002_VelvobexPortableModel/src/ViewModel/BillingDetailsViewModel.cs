/*
 * Loads the customer's billing profile from the server and turns it into bindable text and
 * button-visibility flags, then drives the licence actions: buying a personal subscription through
 * the mobile billing service, starting a business licence by redirecting to a hosted payment page,
 * restoring and server-verifying a store purchase, and cancelling the account. OnLoad and
 * OnRefresh start loading on a background task. OnLoad may first verify the store purchase when
 * the first navigation parameter names a non-Ok account status. The loaded _billingDetails is
 * shared state read by PopulateModel, CheckLicenceUpgrade and BuyPersonal, so those only work
 * after a successful load. The flags _iapJustBought and _invalidSubscription carry the outcome of
 * a purchase or verification into the next PopulateModel.
 */
using System;
using Velvobex.Portable.Views;
using Autofac;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Model.Exceptions;
using System.Threading.Tasks;
using Velvobex.Portable.Model.Api;
using Velvobex.Portable.Models.Security;
using System.Linq.Expressions;
using Velvobex.Portable.UI;
using Velvobex.Portable.Repositories;
using Newtonsoft.Json;
using Velvobex.Portable.Models.Billing;
using Velvobex.Portable.Services;
using Velvobex.Portable.Logging;
using System.ComponentModel;
using Velvobex.Portable.Database;
using Velvobex.Portable.Infrastructure;

namespace Velvobex.Portable.Model.ViewModel {
	public class BillingDetailsViewModel : BaseViewModel {
		/// <summary>
		/// One logger for all instances, exposed through the Log override below.
		/// </summary>
		private static readonly Logger BillingLogger = Logger.GetLogger (typeof(BillingDetailsViewModel));

		public override Logger Log {
			get {
				return BillingLogger;
			}
		}

		public const string PersonalLicenceDefaultText = "Personal licence allows for individual use of the app by a single user. If you require multiple users or access to other Velvobex services please use our web portal to enable Business Licence";

		public const string BusinessLicenceDefaultText = "Business licence allows usage of the app for multiple users who can share data, create reports and integrate with other systems using Velvobex Web API and data gateways.";

		public const string BusinessFirstTimeBuyConfirmText = "Please enter your payment method. After successful payment, your business licence will commence. You can manage your licence on our web portal. Continue?";

		public const string BusinessUpgradeWarningText = "Important! To avoid double payment, you have to cancel your In-App purchased subscription via settings on your mobile device.";

		public const string BusinessUpgradeConfirmText = "Please enter your payment method. Once entered, your business licence will commence. First payment will be taken at the start of your next billing period. Continue?";

		/// <summary>
		/// Resolved once from the lifetime scope; answers whether in-app purchase is supported,
		/// buys, restores and tracks the upgraded-from-in-app state.
		/// </summary>
		private readonly IMobileBillingService _mobileBillingService;
		/// <summary>
		/// Raw PaymentMethods JSON from the previous populate; a different string on a load that
		/// asks for the message means the payment method changed, e.g. null before the first card,
		/// then any JSON counts as a change.
		/// </summary>
		private string _oldPaymentMethod;

		private string _actionInProgress;

		private BillingDetails _billingDetails;
		/// <summary>
		/// True only after BuySubscription returned without throwing; PopulateModel then hides the
		/// trial state even if the reloaded profile still reports InTrial.
		/// </summary>
		private bool _iapJustBought;
		/// <summary>
		/// Set from the server verification result; while true the period date shows an error text
		/// and the personal buy button is offered outside trial.
		/// </summary>
		private bool _invalidSubscription;
		/// <summary>
		/// Resolved once here so the background cancellation check in LoadBillingDetails can append
		/// it without another lookup.
		/// </summary>
		private readonly string _businessUpgradeWarning;

		public BillingDetailsViewModel (ILifetimeScope lifetime) : 
				base(lifetime.Resolve<IDispatcherService>(), lifetime) {
			_mobileBillingService = lifetime.Resolve<IMobileBillingService>();
			PageTitle = "Billing";
			PersonalLicenceText = T["BuyPersonalLicenceText|Personal licence allows for individual use of the app by a single user. If you require multiple users or access to other Velvobex services please use our web portal to enable Business Licence"];
			BusinessLicenceText = T["BuyBizLicenceText|Business licence allows usage of the app for multiple users who can share data, create reports and integrate with other systems using Velvobex Web API and data gateways."];
			// Placeholder shown until PopulateModel replaces it, which happens only when in-app
			// purchase is supported.
			ProductInfoPersonal = "Loading details ...";
			_businessUpgradeWarning = T["BusinessUpgradeWarningText|Important! To avoid double payment, you have to cancel your In-App purchased subscription via settings on your mobile device."];
		}

		public override void OnLoad (NavigationDirection direction)
		{
			// Both purchase flags are cleared on each load so a previous visit's purchase or
			// failed verification does not affect this one.
			_iapJustBought = false;
			_invalidSubscription = false;

			IsWorking = true;
			base.OnLoad (direction);
			// Runs on the thread pool and is not awaited, so OnLoad returns at once while
			// IsWorking stays set until loading ends.
			Task.Run(async () => {
				await VerifyLicenceIfNeeded();
			});
		}

		/// <summary>
		/// Parses the first navigation parameter case-insensitively, e.g. "ok" matches Ok; on a
		/// failed parse TryParse writes default(AccountStatus), so an unrecognised parameter
		/// behaves like whichever member has value zero.
		/// </summary>
		public async Task VerifyLicenceIfNeeded() {
			AccountStatus accountStatus = AccountStatus.Ok;
			if (Parameters != null && Parameters.Length > 0) {
				Enum.TryParse<AccountStatus>(Parameters[0], true, out accountStatus);
			}
			if (accountStatus != AccountStatus.Ok) {
				// A successful verification resets navigation and skips loading details; a failed
				// one falls through to the normal load below.
				if (await VerifyPurchase(T["CheckingLicenceRenewalAction|Checking Subscription Renewal ..."])) {
					NavigationService.Reset();
					return;
				}
			}
			await LoadBillingDetails(false);
		}

		/// <summary>
		/// Proceeds only when the confirmation dialog returns true; after a successful server call
		/// it shows the confirmation and terminates the page, while any error is logged and
		/// reported and IsWorking is cleared in every case.
		/// </summary>
		public async Task CancelAccount() {
			string message = T["CancelAccountMessage|Cancelling your account will mean that all data will be removed within 7 working days, all users will be denied access immediately.\nThis action is permanent and cannot be undone.\nAre you sure you wish to cancel your account?"];
			string title = T["CancelAccountMessageTitle|Cancel Account"];
			if (await PageService.ShowMessageAsync(message, title, T["Global_NoLabel|NO"], T["Global_YesLabel|YES"])) {
				try {
					IsWorking = true;
					BillingApi billingApi = new BillingApi ();
					await billingApi.CancelCustomer (new CancelCustomerRequest());
					await PageService.ShowMessageAsync (T["CancelAccountConfirmation|Customer account has been cancelled. All data will be removed within 7 working days. Thank you for using Velvobex app"]);
					PageService.Terminate ();
				} catch (Exception ex) {
					LoggingService.Error (GetType ().Name, ex, "Error cancelling account");
					PageService.ShowMessage ("Error cancelling account", () => {});
				} finally {
					IsWorking = false;
				}
			}
		}

		public string PersonalLicenceText { get; set; }

		public string BusinessLicenceText { get; set; }

		public string CardNumber { get; set; }

		public string Expiry { get; set; }
		public string Name { get; set; }
		public string Email { get; set; }
		public string Message { get; set; }
		public string BillingPeriodName { get; set; }
		public string BillingPeriodDate { get; set; }
		public string PriceInfo { get; set; }
		public string QuantityInfo { get; set; }
		public string LicenceType { get; set; }
		public string TotalPrice { get; set; }
		public bool InTrial { get; set; }
		public bool ShowPrice{ get; set; }
		public bool ShowUpgradeToBiz { get; set; }
		public bool ShowBuyPersonal { get; set; }
		public bool ShowBuyBiz { get; set; }

		public string ProductInfoPersonal { get; set; }
		public string ProductInfoBiz { get; set; }
		/// <summary>
		/// Unlike the plain auto-properties above, this one announces its own changes; the others
		/// are announced together at the end of PopulateModel.
		/// </summary>
		public string ActionInProgress { 
			get {
				return _actionInProgress;
			}
			set {
				_actionInProgress = value;
				RaisePropertyChanged(() => ActionInProgress);
			}
		}

		/// <summary>
		/// Marks the device as upgraded from in-app purchase once the profile is a paid, non-trial,
		/// non-store subscription with payment methods present; each guard returns early, and once
		/// the mark is set the second guard stops every later call.
		/// </summary>
		private void CheckLicenceUpgrade() {
			if (!_mobileBillingService.SupportsInAppPurchase()) {
				return;
			}
			if (_mobileBillingService.IsUpgradedFromIap()) {
				return;
			}
			if (_billingDetails.InTrial) {
				return;
			}
			if (_billingDetails.BillingProfile.IsAppStoreSubscription) {
				return;
			}
			if (_billingDetails.BillingProfile.PaymentMethods == null) {
				return;
			}
			_mobileBillingService.SetUpgradedFromIap();
		}

		/// <summary>
		/// Fetches the profile, populates the bindable model, then runs CheckLicenceUpgrade, which
		/// must follow the fetch because it reads _billingDetails; on any failure it logs and
		/// offers a retry that starts a fresh load with the message disabled.
		/// </summary>
		public async Task LoadBillingDetails(bool showMessage) {
			IsWorking = true;
			ActionInProgress = T["LoadingBillingDetailsAction|Loading licence details ..."];
			try {
				_billingDetails = await new BillingApi().GetBillingProfile(new GetBillingProfileRequest());

				_billingDetails.BillingProfile.DisableEvents = true;
				_billingDetails.BillingProfile.UseScriptEngine = false;
				await PopulateModel(showMessage);
				CheckLicenceUpgrade ();
				if (_mobileBillingService.IsUpgradedFromIap ()) {
					Task.Run (async () => {
						// The store check runs in the background after PopulateModel has set
						// Message, so a separator is added only when text is already there, e.g. a
						// payment-updated message becomes that text, a blank line, then the
						// warning.
						if (await _mobileBillingService.AppStoreSubscriptionRequiresCancellation ()) {
							if (Message != null) {
								Message += "\n\n";
							}
							Message += _businessUpgradeWarning;
							RaisePropertyChanged (() => Message);
						}
					});
				}
			} catch (Exception ex) {
				Log.Error (ex, "Error loading billing profile");
				if (await PageService.ShowMessageAsync("Error loading billing details. Retry?", "Network Error", MessageBoxButton.YesNo)) {
					LoadBillingDetails (false);
				}
			} finally {
				// Progress text, IsWorking and the sync start are handled here so they happen
				// after success and failure alike.
				ActionInProgress = null;
				IsWorking = false;
				SyncEngine.BeginSynchronize("velvobex_Log");
			}
		}

		private async Task PopulateModel(bool showPaymentUpdatedMessage) {
			// A profile that is not a store subscription clears any earlier verification failure
			// before the flags below are computed.
			if (!_billingDetails.BillingProfile.IsAppStoreSubscription) {
				_invalidSubscription = false;
			}
			bool supportsIap = _mobileBillingService.SupportsInAppPurchase();
			// A just-completed in-app purchase overrides the server's trial flag until the server
			// reflects it.
			InTrial = _billingDetails.InTrial && !_iapJustBought;
			BillingPeriodName = _billingDetails.GetCurrentPeriodName ();
			BillingPeriodDate = _invalidSubscription ? "Error verifying subscription" : _billingDetails.GetCurrentPeriodDate ();
			PriceInfo = _billingDetails.BillingProfile.GetPriceInfo();
			QuantityInfo = _billingDetails.BillingProfile.GetQuantityInfo();
			LicenceType = _billingDetails.BillingProfile.Annual ? _billingDetails.BillingProfile.UserTypeAnnual : _billingDetails.BillingProfile.UserType;
			TotalPrice = _billingDetails.BillingProfile.GetTotalPriceInfo();

			// Reset before reading payment methods so a profile without them shows these defaults
			// rather than values from a previous load.
			Name = Email = CardNumber = Expiry = "Not Provided";
			Message = null;
			// Visibility table, e.g. in-app supported and in trial gives only ShowBuyPersonal; not
			// in trial with a store subscription gives only ShowUpgradeToBiz; ShowBuyBiz appears
			// only in trial on a device without in-app purchase.
			ShowPrice = !InTrial && !_billingDetails.BillingProfile.IsAppStoreSubscription;
			ShowUpgradeToBiz = !InTrial && _billingDetails.BillingProfile.IsAppStoreSubscription;
			ShowBuyPersonal = supportsIap && (InTrial || _invalidSubscription);
			ShowBuyBiz = !supportsIap && InTrial;
			// Annual or per-period user price chosen by the Annual flag; the format groups
			// thousands and keeps two decimals, e.g. 1234.5 renders as 1,234.50.
			var licenceUserPrice = _billingDetails.BillingProfile.Annual ? _billingDetails.BillingProfile.UserPriceAnnual : _billingDetails.BillingProfile.UserPrice;
			ProductInfoBiz = string.Format("Monthly Subscription for £{0:#,0.00}+VAT per user", licenceUserPrice);
			if (supportsIap) {
				string description = await _mobileBillingService.GetProductDescription ();
				ProductInfoPersonal = description;
			}
			// PaymentMethods holds a JSON array; only its first element is shown, and an empty
			// array leaves the defaults and the stored old value untouched.
			if (!string.IsNullOrEmpty(_billingDetails.BillingProfile.PaymentMethods)) {
				string paymentMethodsJson = _billingDetails.BillingProfile.PaymentMethods;
				PaymentMethod[] paymentMethods = JsonConvert.DeserializeObject<PaymentMethod[]> (paymentMethodsJson);
				if (paymentMethods != null && paymentMethods.Length > 0) {
					PaymentMethod paymentMethod = paymentMethods[0];
					CardNumber = paymentMethod.CardNumber;
					Expiry = paymentMethod.Expiry;
					Name = paymentMethod.Name;
					Email = paymentMethod.Email;
					// The thank-you message appears only when the caller asked for it and the JSON
					// differs from the last populate; OnRefresh passes true, every other caller
					// false.
					if (showPaymentUpdatedMessage && paymentMethodsJson != null && paymentMethodsJson != _oldPaymentMethod) {
						Message = T["BillingPaymentUpdatedMessage|Thank you for updating payment method. We will process any outstanding invoices using the new details"];
					} else {
						Message = null;
					}
					_oldPaymentMethod = paymentMethodsJson;
				}
			}
			// All notifications are raised together after every value is set, so bindings never
			// read a half-updated model.
			RaisePropertyChanged(() => ShowPrice);
			RaisePropertyChanged(() => ShowUpgradeToBiz);
			RaisePropertyChanged(() => ShowBuyBiz);
			RaisePropertyChanged(() => ShowBuyPersonal);
			RaisePropertyChanged(() => InTrial);
			RaisePropertyChanged(() => CardNumber);
			RaisePropertyChanged(() => Expiry);
			RaisePropertyChanged(() => Name);
			RaisePropertyChanged(() => Email);
			RaisePropertyChanged(() => Message);
			RaisePropertyChanged(() => BillingPeriodName);
			RaisePropertyChanged(() => BillingPeriodDate);
			RaisePropertyChanged(() => PriceInfo);
			RaisePropertyChanged(() => LicenceType);
			RaisePropertyChanged(() => QuantityInfo);
			RaisePropertyChanged(() => TotalPrice);
			RaisePropertyChanged(() => ProductInfoBiz);
			RaisePropertyChanged(() => ProductInfoPersonal);
		}

		/// <summary>
		/// The flag only selects the confirmation text; both paths continue to the same payment
		/// setup.
		/// </summary>
		public async Task BuyBusiness(bool isUpgradeFromPersonal) {
			string confirmText = isUpgradeFromPersonal ?
				T["BusinessUpgradeConfirmText|Please enter your payment method. Once entered, your business licence will commence. First payment will be taken at the start of your next billing period. Continue?"] :
				T["BusinessFirstTimeBuyConfirmText|Please enter your payment method. After successful payment, your business licence will commence. You can manage your licence on our web portal. Continue?"];
			if (await PageService.ShowMessageAsync (confirmText, "Business Licence")) {
				await SetupPaymentMethod();
			}
		}

		/// <summary>
		/// Ignored while another operation runs or when in-app purchase is unsupported; allowed
		/// only in trial with at most one user, or outside trial after a failed verification, e.g.
		/// a trial with TotalUsers 2 gets the one-user error.
		/// </summary>
		public async Task BuyPersonal() {
			if (IsWorking) {
				return;
			}
			if (!_mobileBillingService.SupportsInAppPurchase()) {
				return;
			}
			string errorMessage = null;
			if (_billingDetails.InTrial) {
				if (_billingDetails.BillingProfile.TotalUsers > 1) {
					errorMessage = T["MoreThanOneUserError|Personal Licence can only be bought for one user. In your trial licence you have more than one. Please reduce your licence to one user or buy Business Licence." ];
				}
			} else if (!_invalidSubscription) {
				errorMessage = T["NotInTrialError|Personal Licence can only be bought when your account is in trial ..."];
			}
			if (errorMessage != null) {
				await PageService.ShowMessageAsync (errorMessage);
				return;
			}
			ActionInProgress = T["ContactingAppStoreAction|Requesting Subscription Purchase ..."];
			IsWorking = true;
			try {
				// Cleared first so a failed purchase never leaves it true; the finally block
				// reloads details in every case so the page reflects the purchase outcome.
				_iapJustBought = false;
				await _mobileBillingService.BuySubscription();
				_iapJustBought = true;
			} catch (UserReportableException ex) {
				Log.Error (ex, "Error buying subscription");
				await PageService.ShowMessageAsync (ex.UserMessage);
			} catch (Exception ex) {
				Log.Error (ex, "Error buying subscription");
				await PageService.ShowMessageAsync ("Error purchasing subscription.");
			} finally {
				await LoadBillingDetails (false);
				IsWorking = false;
			}
		}

		/// <summary>
		/// Requests a hosted payment setup whose cancel and success addresses are intercepted by
		/// BillingPaymentMethodViewModel, then navigates on the dispatcher thread with the returned
		/// redirect address as the page parameter.
		/// </summary>
		public async Task SetupPaymentMethod() {
			IsWorking = true;
			BillingApi api = new BillingApi();
			BillingSetup setup = await api.SetupPaymentMethod2 (new SetupPaymentMethod2Request {
				CancelUrl = "http://127.0.0.1/cancel",
				SuccessUrl = "http://127.0.0.1/success"
			});
			DispatcherService.BeginInvoke(() => NavigationService.Navigate(new PageRedirect("BillingPaymentMethod", setup.RedirectUrl)));
		}

		/// <summary>
		/// Goes back only when the store purchase was found, unexpired and verified by the server.
		/// </summary>
		public async Task RestorePurchase() {
			if (await VerifyPurchase(T["RestorePurchaseAction|Restoring App Store Purchase ..."])) {
				NavigationService.GoBack();
			}
		}

		/// <summary>
		/// Two stages: restore the last store subscription, failing on none or an expiry before
		/// now, then have the server verify it; an unverified result sets _invalidSubscription and
		/// throws into the catch just below, and true is returned only after the validation
		/// message.
		/// </summary>
		private async Task<bool> VerifyPurchase(string actionName) {
			ActionInProgress = actionName;
			IsWorking = true;
			try {
				AppStoreSubscription lastSub;
				try {
					lastSub = await _mobileBillingService.RestorePurchase();
					if (lastSub == null) {
						await PageService.ShowMessageAsync("We have no information about subscriptions on your account.");
						return false;
					} else {
						if (lastSub.Expiry < DateTime.UtcNow) {
							await PageService.ShowMessageAsync(string.Format("Your subscription expired on {0:dd MMMM yyyy}", lastSub.Expiry));
							return false;
						}
					}
				} catch (UserReportableException ex) {
					Log.Error (ex, "Restore purchase failed. " + ex.Message);
					await PageService.ShowMessageAsync(ex.UserMessage);
					return false;
				} catch (Exception ex) {
					Log.Error (ex, "Restore purchase failed. " + ex.Message);
					await PageService.ShowMessageAsync("Failed to restore purchase. Please try again later.");
					return false;
				}
				ActionInProgress = T["ContactingServerAction|Validating Subscription ..."];
				try {
					AppStorePurchaseVerificationResult result = await BillingApi.HandleInAppPurchase(new HandleInAppPurchaseRequest{
						Purchase = lastSub.Purchase,
						ProductInfo = lastSub.Product
					});
					_invalidSubscription = !result.Verified;
					if (!result.Verified) {
						throw new UserReportableException ("Invalid subscription. " + result.Message, result.Message);
					}
					await PageService.ShowMessageAsync(T["SubscriptionValidatedMessage|Your subscription has been validated. You licence is valid until "] + lastSub.Expiry.ToString("dd MMMM yyyy"));
					return true;
				} catch (UserReportableException ex) {
					Log.Error (ex, "Failed to verify subscription. " + ex.Message);
					await PageService.ShowMessageAsync("Subscription found but cannot be verified. " + ex.UserMessage);
				} catch (Exception ex) {
					Log.Error (ex, "Failed to verify subscription." + ex.Message);
					await PageService.ShowMessageAsync("Subscription found but cannot be verified at the moment. Please try later.");
				}
			} finally {
				SyncEngine.BeginSynchronize ("velvobex_Log");
				IsWorking = false;
			}
			return false;
		}



		public override void OnBackKeyPress (CancelEventArgs cancelEventArgs)
		{
			// With no signed-in user there is nothing to go back to, so the back press is
			// cancelled and navigation is reset instead.
			if (SecurityService.CurrentUser == null) {
				cancelEventArgs.Cancel = true;
				NavigationService.Reset();
				return;
			}
			base.OnBackKeyPress (cancelEventArgs);
		}

		public override void OnRefresh (NavigationDirection direction, string previousPage)
		{
			IsWorking = true;
			base.OnRefresh (direction, previousPage);
			// Passes true so a payment method changed on the hosted page produces the thank-you
			// message.
			Task.Run(() => LoadBillingDetails (true));
		}

		public Task ShowTermsAndConditions() {
			// Uses the configured terms address and falls back to a built-in one when the setting
			// is null or empty.
			string url = Bootstrapper.Resolve<IConfigurationRepository>().GetAppSettings().TermsLink;
			if (string.IsNullOrEmpty(url)) {
				url = "https://www.velvobex.com/terms-and-conditions-of-service/";
			}
			NavigationService.NavigateToUrl(url);
			return Task.CompletedTask;
		}

		public Task ShowPrivacyPolicy() {
			NavigationService.NavigateToUrl("https://www.velvobex.com/privacy-policy-2/");
			return Task.CompletedTask;
		}

	}
}
