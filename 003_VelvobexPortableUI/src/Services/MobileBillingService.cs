/*
 * Manages a monthly iOS in-app subscription: buying it, restoring it from the store, caching the
 * latest one in settings and deriving a status from that cache. BuySubscription and
 * RestorePurchase both connect to the store and build an AppStoreSubscription from the store's
 * purchase and product data. They persist it through StoreSubscription and disconnect in a finally
 * block; the purchase path also finalises the transaction and asks the server to verify it.
 * GetLastSubscription reads the same settings back, and GetSubscriptionStatus and
 * AppStoreSubscriptionRequiresCancellation work from that cached copy, querying the store again
 * only for the cancellation check. Store and verification failures reach callers as
 * UserReportableException.
 */
namespace Velvobex.Portable.UI.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Model.Api;
    using Model.Exceptions;
    using Models.Billing;
    using Newtonsoft.Json;
    using Plugin.InAppBilling;
    using Polly;
    using Polly.Contrib.WaitAndRetry;
    using Portable.Logging;
    using Portable.Repositories;
    using Portable.Services;
    using Xamarin.Essentials;
    using Logger = Logging.Logger;

    public class MobileBillingService: IMobileBillingService
    {
        /// <summary>
        /// Retry delays for reading purchases from the store: two retries, waiting 500 ms and then
        /// 2000 ms (500 × 4), so a failing lookup makes at most three calls.
        /// </summary>
        private static readonly IEnumerable<TimeSpan> ExponentialDelay = Backoff.ExponentialBackoff(TimeSpan.FromMilliseconds(500), 2, 4);

        /// <summary>
        /// Store errors treated as transient; only these make GetLastInAppPurchaseFromAppStore
        /// retry, and any other purchase error fails at once.
        /// </summary>
        private static readonly HashSet<PurchaseError> RetryErrors = new HashSet<PurchaseError>
        {
            PurchaseError.RestoreFailed,
            PurchaseError.GeneralError,
            PurchaseError.ProductRequestFailed,
            PurchaseError.ServiceDisconnected,
            PurchaseError.ServiceTimeout,
            PurchaseError.ServiceUnavailable
        };

        /// <summary>
        /// Setting keys for the cached subscription; the expiry, receipt and product entries are
        /// always written together by StoreSubscription.
        /// </summary>
        const string AppStoreSubExpiryKey = "Apple App Store Subscription Expiry";

        const string AppStoreSubReceiptKey = "Apple App Store Subscription Receipt";

        const string AppStoreSubProductKey = "Apple App Store Subscription ProductInfo";

        /// <summary>
        /// Holds the text "True" once SetUpgradedFromIap has run; any other value, including a
        /// missing one, reads as not upgraded.
        /// </summary>
        const string IsUpgradedSubscriptionKey = "Account Upgraded from IAP";

        private readonly ISettingRepository _settingRepository;
        private readonly IConfigurationRepository _configurationRepository;
        private readonly INotificationService _notificationService;

        private static readonly Logger Logger = Logger.GetLogger(typeof(MobileBillingService));

        public MobileBillingService(ISettingRepository settingRepository, IConfigurationRepository configurationRepository, INotificationService notificationService)
        {
            _settingRepository = settingRepository;
            _configurationRepository = configurationRepository;
            _notificationService = notificationService;
        }

        /// <summary>
        /// Rebuilds the cached subscription from settings, returning null when no usable expiry is
        /// stored or when anything fails while reading, so callers treat a corrupt cache like an
        /// empty one.
        /// </summary>
        public AppStoreSubscription GetLastSubscription()
        {
            try
            {
                string dateString = _settingRepository.GetSetting(AppStoreSubExpiryKey);

                // The expiry decides whether a subscription exists at all; with it cleared, the
                // receipt and product entries are never read.
                if (String.IsNullOrWhiteSpace(dateString)) return null;

                DateTime dt;
                if (!DateTime.TryParse(dateString, out dt)) return null;

                // The expiry was written in round-trip "O" format, so TryParse keeps its UTC
                // marker and ToUniversalTime returns the stored instant unchanged.
                return new AppStoreSubscription
                {
                    Expiry = dt.ToUniversalTime(),
                    Purchase = JsonConvert.DeserializeObject<AppStorePurchase>(_settingRepository.GetSetting(AppStoreSubReceiptKey)),
                    Product = JsonConvert.DeserializeObject<AppStoreProductInfo>(_settingRepository.GetSetting(AppStoreSubProductKey))
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error deserialising app store purchases. Ignoring settings.");
                // Swallowing the error keeps status checks working; the caller sees the same
                // result as having no subscription.
                return null;
            }
        }

        /// <summary>
        /// Overwrites all three cached entries; the expiry uses the "O" format so
        /// GetLastSubscription can parse it back exactly.
        /// </summary>
        void StoreSubscription(AppStoreSubscription subscription)
        {
            _settingRepository.SetSetting(AppStoreSubExpiryKey, subscription.Expiry.ToString("O"));
            _settingRepository.SetSetting(AppStoreSubReceiptKey, JsonConvert.SerializeObject(subscription.Purchase));
            _settingRepository.SetSetting(AppStoreSubProductKey, JsonConvert.SerializeObject(subscription.Product));
        }

        /// <summary>
        /// Purchases the configured monthly product, caches it locally, finalises it with the store
        /// and then reports it to the server for verification. Returns quietly when purchases are
        /// unsupported or the store returns no purchase; every failure is rethrown as
        /// UserReportableException.
        /// </summary>
        public async Task BuySubscription()
        {
            if (!SupportsInAppPurchase()) return;
            try
            {
                await ConnectToAppStore();
                // A null result here makes the next line throw, which ends up in the general catch
                // as "Error buying subscription".
                var productInfo = await GetProductInfo();

                Logger.Debug($"Calling PurchaseAsync({productInfo.ProductId}, Subscription). Connected: {CrossInAppBilling.Current.IsConnected}");
                var purchase = await CrossInAppBilling.Current.PurchaseAsync(productInfo.ProductId, ItemType.Subscription);

                if (purchase == null)
                {
                    Logger.Info("App store purchase not complete.");
                    return;
                }

                Logger.Info($"App store purchase complete. Result: {purchase.State}");

                // Any state other than Purchased or Restored is turned into a GeneralError
                // purchase exception, which the switch below maps to the default message, e.g.
                // "Error code: GeneralError".
                if (purchase.State != PurchaseState.Restored && purchase.State != PurchaseState.Purchased)
                    throw new InAppBillingPurchaseException(PurchaseError.GeneralError, $"Error purchasing subscription. State: [{purchase.State}]");


                if (purchase.State == PurchaseState.Restored)
                {
                    Logger.Warn("Purchase was restored in the process of buying");
                }

                // The store does not return an expiry here, so one month from now is assumed;
                // RestorePurchase instead counts the month from the transaction date.
                var subscription = new AppStoreSubscription
                {
                    Expiry = DateTime.UtcNow.AddMonths(1),
                    Purchase = ConvertAppStorePurchase(purchase),
                    Product = ConvertAppStoreProductInfo(productInfo),
                };

                // Caching happens before finalising and server verification, so a verification
                // failure still leaves a local subscription, and the user message below points to
                // restoring the purchase.
                StoreSubscription(subscription);
                
                Logger.Debug("Finalising app store purchase " + purchase.TransactionIdentifier);
                // Finalises only this transaction; the returned id/success pairs are logged, not
                // checked.
                var ids = await CrossInAppBilling.Current.FinalizePurchaseAsync(new[] { purchase.TransactionIdentifier });
                var idList = String.Join(",", ids.Select(r => $"ID:{r.Item1}, Success:{r.Item2}"));
                Logger.Info($"App store purchase {purchase.TransactionIdentifier} finalised. {idList}. Token: {purchase.PurchaseToken}");
                try
                {
                    // Any failure in this block, including an unverified result, becomes a
                    // UserReportableException that the outer catch passes through untouched.
                    var result = await new BillingApi().HandleInAppPurchase(new HandleInAppPurchaseRequest
                        {Purchase = subscription.Purchase, ProductInfo = subscription.Product});
                    Logger.Info($"IAP verification result: {result.Verified}, message: {result.Message}");
                    if (!result.Verified)
                    {
                        throw new Exception("Error validating subscription. " + result.Message);
                    }
                }
                catch (Exception ex)
                {
                    throw new UserReportableException("Failed to verify subscription. " + ex.Message, "Your purchase was successful but failed to report to server. Please try restoring purchase.",ex);
                }
            }
            catch (UserReportableException)
            {
                // Listed first so messages already meant for the user, from ConnectToAppStore or
                // verification, are not wrapped again by the general catch below.
                throw;
            }
            catch (InAppBillingPurchaseException ex)
            {
                // Maps known store errors to short user messages; the original exception is kept
                // only in the default case.
                switch (ex.PurchaseError)
                {
                    case PurchaseError.UserCancelled:
                        throw new UserReportableException("User cancelled purchase", "Purchase cancelled");
                    case PurchaseError.ProductRequestFailed:
                        throw new UserReportableException("Product unavailable [ProductRequestFailed]", "Product is unavailable");
                    case PurchaseError.ItemUnavailable:
                        throw new UserReportableException("Product item unavailable [ItemUnavailable]", "Product item is unavailable");
                    case PurchaseError.AlreadyOwned:
                        throw new UserReportableException("Product already owned [AlreadyOwned]", "Product is already owned");
                    case PurchaseError.AppStoreUnavailable:
                        throw new UserReportableException("AppStore Unavailable [AppStoreUnavailable]", "App store unavailable on device");
                    case PurchaseError.PaymentNotAllowed:
                        throw new UserReportableException("AppStore error [PaymentNotAllowed]", "One of the payment parameters was not recognized by app store");
                    default:
                        throw new UserReportableException("Error buying subscription", "Error purchasing subscription. Error code: " + ex.PurchaseError, ex);
                }
            }
            catch (Exception ex)
            {
                throw new UserReportableException("Error buying subscription", "Error purchasing subscription. ",ex);
            }
            finally
            {
                // Runs on every path, including early returns and thrown exceptions, so the store
                // connection never outlives the call.
                await CrossInAppBilling.Current.DisconnectAsync();
            }
        }


        /// <summary>
        /// Looks up the configured subscription product; throws ApplicationException when no
        /// product id is configured and returns null when the store knows no such product.
        /// </summary>
        async Task<InAppBillingProduct> GetProductInfo()
        {
            var productId = _configurationRepository.GetAppSettings().MonthlySubscriptionId ?? throw new ApplicationException("Monthly subscription ID is not configured");

            Logger.Debug($"Calling GetProductInfoAsync({productId}). Connected: {CrossInAppBilling.Current.IsConnected}");
            var productInfo = (await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.Subscription, productId)).FirstOrDefault();
            Logger.Info("Product info received. " + JsonConvert.SerializeObject(productInfo));
            return productInfo;
        }

        /// <summary>
        /// Checks for internet access first so that an offline device gets a clear message instead
        /// of a failed connect.
        /// </summary>
        static async Task ConnectToAppStore()
        {
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                throw new UserReportableException("No network connection.");
            }

            if (!await CrossInAppBilling.Current.ConnectAsync())
            {
                throw new UserReportableException("Failed to connect to App Store");
            }
        }


        /// <summary>
        /// True only on iOS with a monthly subscription id configured; every public store operation
        /// here checks this first and does nothing otherwise.
        /// </summary>
        public bool SupportsInAppPurchase()
        {
            return Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS && _configurationRepository.GetAppSettings().MonthlySubscriptionId != null;
        }

        /// <summary>
        /// Finds the newest matching purchase in the store, caches it with an expiry one month
        /// after its transaction date, and returns it; returns null if purchases are unsupported or
        /// none is found.
        /// </summary>
        public async Task<AppStoreSubscription> RestorePurchase()
        {
            if (!SupportsInAppPurchase()) return null;

            try
            {
                await ConnectToAppStore();

                Logger.Debug("Requesting purchase info from app store ...");
                // Passing false turns a lookup that still fails after retries into null, so
                // restoring then reports nothing found instead of an error.
                var latest = await GetLastInAppPurchaseFromAppStore(false);



                if (latest != null)
                {
                    // Product details are fetched again for the restored product id, because the
                    // purchase record alone does not carry them.
                    var productInfo = (await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.Subscription, latest.ProductId)).FirstOrDefault();
                    if (productInfo == null)
                    {
                        throw new UserReportableException("Error retrieving product into for " + latest.ProductId, "Last purchase found but details cannot be retrieved. Please try later.");
                    }

                    // Example: a transaction on 10 March gives an expiry of 10 April.
                    var subscription = new AppStoreSubscription
                    {
                        Expiry = latest.TransactionDateUtc.AddMonths(1),
                        Purchase = ConvertAppStorePurchase(latest),
                        Product = ConvertAppStoreProductInfo(productInfo),
                    };

                    StoreSubscription(subscription);

                    return subscription;
                }

            }
            catch (UserReportableException)
            {
                throw;
            }
            catch (InAppBillingPurchaseException ex)
            {
                throw new UserReportableException($"Error restoring purchase. Error: {ex.PurchaseError}. " + ex.Message, $"Error restoring purchase.\n\nError code: [{ex.PurchaseError}]", ex);
            }
            catch (Exception ex)
            {
                throw new UserReportableException("Error restoring purchase. " + ex.Message, "Error restoring purchase", ex);
            }
            finally
            {
                await CrossInAppBilling.Current.DisconnectAsync();
            }

            // Reached when the store has no matching purchase; nothing is written to settings in
            // that case.
            return null;
        }



        /// <summary>
        /// Returns the newest Purchased or Restored purchase of the configured product, retrying
        /// transient store errors. After retries are exhausted it throws or returns null depending
        /// on throwOnUnavailable.
        /// </summary>
        async Task<InAppBillingPurchase> GetLastInAppPurchaseFromAppStore(bool throwOnUnavailable)
        {
            var retryPolicy = Policy.Handle<InAppBillingPurchaseException>(ex => RetryErrors.Contains(ex.PurchaseError))
                .WaitAndRetryAsync(ExponentialDelay,
                    (ex, ts, retry, ctx) =>
                    {
                        Logger.Error(ex, $"Error getting purchases. Retry {retry}. {ex.Message}");
                    }
                );

            // ExecuteAndCaptureAsync reports failure through the result's Outcome instead of
            // throwing, which lets the caller choose between throwing and returning null.
            var res = await retryPolicy.ExecuteAndCaptureAsync(() => CrossInAppBilling.Current.GetPurchasesAsync(ItemType.Subscription));

            if (res.Outcome == OutcomeType.Failure)
            {
                if (throwOnUnavailable)
                {
                    throw new UserReportableException("Error restoring purchase. " + res.FinalException.Message);
                }
                else
                {
                    Logger.Error(res.FinalException, "Failed to get IAP info after retries. Pretending there are none.");
                    return null;
                }
            }

            // A null result and an empty list are both treated as no purchases.
            var purchases = res.Result?.ToList();
            
            if (purchases == null || purchases.Count == 0)
            {
                Logger.Info("App store has no info about IAP subscriptions.");
                return null;
            }

            Logger.Debug($"App store returned {purchases.Count} subscriptions. Finding the latest one ...");
            InAppBillingPurchase latest = null;
            
            // The product id is checked only after purchases were found, so an unconfigured id
            // surfaces only when there is something to filter.
            var productId = _configurationRepository.GetAppSettings().MonthlySubscriptionId ?? throw new ApplicationException("Monthly subscription ID is not configured");

            // Keeps the latest transaction date; on equal dates the first one seen wins. Example:
            // purchases dated 1 Jan and 1 Feb give the 1 Feb one.
            foreach (var s in purchases)
            {
                if (s.ProductId != productId) continue;

                if (s.State == PurchaseState.Purchased || s.State == PurchaseState.Restored)
                {
                    if (latest == null || s.TransactionDateUtc > latest.TransactionDateUtc)
                    {
                        latest = s;
                    }
                }
            }

            if (latest != null)
            {
                Logger.Info($"Found latest subscription from {latest.TransactionDateUtc}, ID: {latest.TransactionIdentifier}");
            }

            return latest;
        }


        /// <summary>
        /// Removes the cached expiry and receipt; once the expiry is gone GetLastSubscription
        /// returns null, so the product entry left in settings is no longer read.
        /// </summary>
        public void ClearLastSubscription()
        {
            var subscription = GetLastSubscription();
            if (subscription == null) return;
            Logger.Info("IAP subscription cleared. Last sub details: " + JsonConvert.SerializeObject(subscription));
            _settingRepository.SetSetting(AppStoreSubExpiryKey, null);
            _settingRepository.SetSetting(AppStoreSubReceiptKey, null);
        }


        /// <summary>
        /// Decides whether to warn that an in-app subscription is still running. It needs a recent
        /// cached purchase that is not cancelled, then confirms with the store that the newest
        /// purchase is less than a month old; any store error yields false.
        /// </summary>
        public async Task<bool> AppStoreSubscriptionRequiresCancellation()
        {
            // The state comparison works on text because ConvertAppStorePurchase stores the enum
            // name. Example: expiry 10 March, today 15 May gives a cutoff of 15 March, so the
            // check returns false.
            var lastPurchase = GetLastSubscription();

            // Ignore if subscription has been refunded/cancelled pr expired more than 2 months in the past
            if (lastPurchase == null || lastPurchase.Expiry < DateTime.Today.AddMonths(-2) ||
                lastPurchase.Purchase.State == PurchaseState.Canceled.ToString())
            {
                return false;
            }

            // We get here only when we've found a recent purchase which has not been cancel/refunded via IAP.
            // But we still need to check if app store has a more recent IAP purchase before sending a cancellation 
            // warning.
            try
            {
                // Passing true makes an unreachable store throw, which the catch below logs before
                // returning false.
                var latest = await GetLastInAppPurchaseFromAppStore(true);
                if (latest != null && latest.State != PurchaseState.Canceled)
                {
                    // Example: a transaction on 20 April is still current on 15 May, because 20
                    // May is later than that day.
                    if (latest.TransactionDateUtc.AddMonths(1) > DateTime.Today)
                    {
                        // We found a non-cancelled subscription issued within the last month
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error reading IAP from app store. " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns a display string with the store's localized price, or a fixed error text if the
        /// lookup fails, including when no product is found.
        /// </summary>
        public async Task<string> GetProductDescription()
        {
            try
            {
                var info = await GetProductInfo();

                return "Monthly Subscription for " + info.LocalizedPrice;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting product details.");
                return "Error getting product details from App Store";
            }
        }


        public bool IsUpgradedFromIap()
        {
            // Settings hold text, so booleans are compared through their ToString values, "True"
            // and "False".
            return _settingRepository.GetSetting(IsUpgradedSubscriptionKey, false.ToString()) == true.ToString();
        }

        /// <summary>
        /// Marks the account as moved off in-app billing; GetSubscriptionStatus then returns
        /// Upgraded for as long as a cached subscription exists.
        /// </summary>
        public void SetUpgradedFromIap()
        {
            _settingRepository.SetSetting(IsUpgradedSubscriptionKey, true.ToString());
        }

        /// <summary>
        /// Classifies the account from the cached subscription alone, without calling the store on
        /// the calling thread.
        /// </summary>
        public SubscriptionStatus GetSubscriptionStatus()
        {
            var iapSub = GetLastSubscription();
            if (iapSub != null)
            {
                // Account has an IAP subscription
                Logger.Debug("IAP detected, checking status");


                if (IsUpgradedFromIap())
                {
                    Logger.Debug("Upgrade from IAP to Biz Licence detected, checking for uncancelled IAP");
                    // Not awaited: the status returns immediately while the cancellation check
                    // runs in the background and raises an alert through the notification service
                    // if needed; its errors are only logged.
                    Task.Run(async () =>
                    {
                        try
                        {
                            if (await AppStoreSubscriptionRequiresCancellation())
                            {
                                _notificationService.EnqueueAlert("Important! To avoid double payment, you " +
                                                                  "have to cancel your In-App purchased subscription via settings on your mobile device.");
                                Logger.Info($"Found biz licence and IAP, issued warning to user");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Error checking for subscription cancellation. " + ex.Message);
                        }
                    });

                    return SubscriptionStatus.Upgraded;
                }

                // Expired only after the expiry passes; the expiry day itself still counts as
                // valid.
                if (iapSub.Expiry < DateTime.Today)
                {
                    Logger.Info($"Found IAP subscription expired on {iapSub.Expiry}, redirecting to billing page");
                    return SubscriptionStatus.Expired;
                }

                Logger.Info($"Found valid IAP subscription expiring on {iapSub.Expiry}");
                return SubscriptionStatus.Valid;
            }

            Logger.Info("No IAP detected, skipping check");
            return SubscriptionStatus.NoIap;
        }

        /// <summary>
        /// Copies the plugin's purchase into the model sent to the server and cached in settings;
        /// the state enums are stored by name and the quantity is always set to 1.
        /// </summary>
        public static AppStorePurchase ConvertAppStorePurchase(InAppBillingPurchase purchase)
        {
            return new AppStorePurchase
            {
                Id = purchase.Id,
                TransactionIdentifier = purchase.TransactionIdentifier,
                TransactionDateUtc = purchase.TransactionDateUtc,
                ProductId = purchase.ProductId,
                Quantity = 1,
                ProductIds = purchase.ProductIds,
                AutoRenewing = purchase.AutoRenewing,
                PurchaseToken = purchase.PurchaseToken,
                State = purchase.State.ToString(),
                ConsumptionState = purchase.ConsumptionState.ToString(),
                IsAcknowledged = purchase.IsAcknowledged,
                ObfuscatedAccountId = purchase.ObfuscatedAccountId,
                ObfuscatedProfileId = purchase.ObfuscatedProfileId,
                ApplicationUsername = purchase.ApplicationUsername,
                Payload = purchase.Payload,
                OriginalJson = purchase.OriginalJson,
                Signature = purchase.Signature
            };
        }

        public static AppStoreProductInfo ConvertAppStoreProductInfo(InAppBillingProduct product)
        {
            // Copies product details for caching and server verification; Apple-specific extras
            // are kept as a JSON string, or null when absent.
            return new AppStoreProductInfo
            {
                Name = product.Name,
                Description = product.Description,
                ProductId = product.ProductId,
                LocalizedPrice = product.LocalizedPrice,
                CurrencyCode = product.CurrencyCode,
                MicrosPrice = product.MicrosPrice,
                Extras = product.AppleExtras == null ? null : JsonConvert.SerializeObject(product.AppleExtras),
            };
        }


    }
}
