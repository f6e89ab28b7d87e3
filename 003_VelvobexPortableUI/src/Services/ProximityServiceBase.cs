/*
 * Shared barcode-scanning flow for the platform proximity services. CaptureBarcode chooses a scan
 * profile from a script function, from platform defaults or from a fixed default. It then asks for
 * camera permission and scans either with a ZXing Forms page built here or with a native UI
 * supplied by a subclass. The chosen profile id is stored in the settings repository. The
 * protected Restart flag lets the Forms scanner end a scan and start a new one after a profile
 * switch. The NFC and publishing members are empty virtual hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velvobex.Portable.Hardware;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Models;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.NdefLibrary;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Views;
using Plugin.Permissions;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;
using Jint.Native;

namespace Velvobex.Portable.UI.Services
{
    public abstract class ProximityServiceBase : IProximityService, IResettable
    {
        private readonly ISnippetRepository _snippetRepository;

        protected readonly ISettingRepository SettingRepository;

        /// <summary>
        /// Set by the profile picker on the scanner page and cleared at the start of every
        /// CaptureBarcode. It is read after the page closes to choose between rescanning and
        /// completing.
        /// </summary>
        protected bool Restart;

        protected ProximityServiceBase(ISettingRepository settingRepository, ISnippetRepository snippetRepository)
        {
            SettingRepository = settingRepository;
            _snippetRepository = snippetRepository;
        }

        public virtual async void CaptureBarcode(Action<ProximityData[]> onSuccess, Action onComplete, string mode = null, string scannerMode = null)
        {
            Restart = false;

            ScanProfile profile;
            var profiles = new List<ScanProfile>();
            if (mode == "NoScript")
            {
                profile = ScanProfile.Default;
                profiles.Add(profile);
            }
            else
            {
                // Profiles come from the script function DeviceHelper.GetScanProfiles. A non-array
                // result or an empty list falls back to the subclass's defaults for the mode.
                var result = await _snippetRepository.GetScriptEngine().CallFunctionAsync("DeviceHelper.GetScanProfiles") as JsArray;
                if (result != null)
                {
                    profiles = result.GetValues().Select(a => new ScanProfile((JsObject)a)).ToList();
                }
                if (profiles.Count == 0)
                {
                    profiles = GetDefaultProfiles(mode);
                }
                profile = SelectProfile(profiles);
                // Stores the chosen id so that SelectProfile picks the same profile next time.
                SettingRepository.SetSetting("ScanProfile", profile.Id.ToString());
            }

            // Without camera access the scan ends here and neither callback is invoked.
            if (!await CheckAccessToCamera()) return;

            // Ui 2 selects the Forms scanner page built in this class; any other value goes to the
            // subclass's native UI.
            if (profile.Ui == 2) // 2='ZXingForms.controls'
            {
                ScanUsingZXingForms(onSuccess, onComplete, profiles, profile, mode);
            }
            else
            {
                await ScanUsingNativeUi(onSuccess, onComplete, profiles, profile, mode);
            }
        }

        protected abstract List<ScanProfile> GetDefaultProfiles(string mode);

        protected abstract Task ScanUsingNativeUi(Action<ProximityData[]> onSuccess, Action onComplete, IList<ScanProfile> profiles, ScanProfile profile, string mode);

        public virtual void ShowReadTag(Action<ProximityData[]> callback)
        {
        }

        public virtual void ShowWriteTag(NdefMessage message, Action<bool> callback)
        {
        }

        public virtual void HideReadWriteTag()
        {
        }

        public virtual void WriteTag(NdefMessage message)
        {
        }

        /// <summary>
        /// Prefers the profile whose id matches the stored ScanProfile setting. A missing,
        /// non-numeric or unmatched setting yields the first profile, and an empty list makes First
        /// throw.
        /// </summary>
        protected virtual ScanProfile SelectProfile(IList<ScanProfile> profiles)
        {
            ScanProfile profile = null;
            string profileId = SettingRepository.GetSetting("ScanProfile");
            if (profileId != null)
            {
                int id;
                if (int.TryParse(profileId, out id))
                {
                    profile = profiles.FirstOrDefault(p => p.Id == id);
                }
            }
            if (profile == null)
            {
                profile = profiles.First();
            }
            return profile;
        }

        /// <summary>
        /// Requests the camera permission only when it is not already granted. Returns true only if
        /// the final status is Granted.
        /// </summary>
        private async Task<bool> CheckAccessToCamera()
        {
            var permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync<CameraPermission>();

            if (permissionStatus != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
            {
                permissionStatus = await CrossPermissions.Current.RequestPermissionAsync<CameraPermission>();
            }

            return permissionStatus == Plugin.Permissions.Abstractions.PermissionStatus.Granted;
        }

        /// <summary>
        /// Pushes a ZXing scanner page with cancel, torch and optional profile buttons on top. It
        /// then waits in a background loop until one CancellationTokenSource is cancelled by a scan
        /// result, the cancel button or a profile switch. Afterwards it pops the page and either
        /// restarts or completes.
        /// </summary>
        protected virtual async void ScanUsingZXingForms(Action<ProximityData[]> onSuccess, Action onComplete, IList<ScanProfile> profiles, ScanProfile profile, string mode)
        {
            var cts = new CancellationTokenSource();
            var navigation = ViewPage.Current.Navigation;

            Result result = null;
            var options = profile.ZXingOptions.ToOptions();
            var topGrid = new Grid();
            // The overlay grid passed to the page ignores touches; the buttons go into the page's
            // own content grid instead.
            topGrid.InputTransparent = true;
            ZXingScannerPage scannerPage = new ZXingScannerPage(options, topGrid);
            Grid grid = (Grid)scannerPage.Content;
            NavigationPage.SetHasNavigationBar(scannerPage, false);
            // The scanned result is kept for CompleteScan after the page closes; cancelling the
            // token ends the wait loop below.
            scannerPage.OnScanResult += scanResult =>
            {
                // Stop analyzing
                result = scanResult;
                cts.Cancel();
            };
            var buttonColor = Color.Black.MultiplyAlpha(0.3);
            var cancelButton = new Button()
            {
                Text = '\uF00D'.ToString(),
                FontSize = 36,
                WidthRequest = 75,
                HeightRequest = 75,
                FontFamily = "icomoon",
                TextColor = Color.White,
                BackgroundColor = buttonColor,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.End,
                CornerRadius = 0,
                Command = new Command(() =>
                {
                    // Cancel
                    cts.Cancel();
                }),
                Margin = 10
            };
            var flashButton = new ToggleButton()
            {
                Text = '\uE9A5'.ToString(),
                FontSize = 36,
                WidthRequest = 75,
                HeightRequest = 75,
                FontFamily = "icomoon",
                TextColor = Color.White,
                BackgroundColor = buttonColor,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Start,
                Margin = 10,
                CornerRadius = 0,
                BindingContext = new object()
            };
            flashButton.Command = new Command(() =>
            {
                // Toggle Flash
                scannerPage.ToggleTorch();
                flashButton.IsToggled = !flashButton.IsToggled;
            });
            // The profile picker is shown only when there is more than one profile and the mode is
            // not NoScript.
            if (profiles.Count > 1 && mode != "NoScript")
            {
                var profilesButton = new Button()
                {
                    Text = '\uE635'.ToString(),
                    FontSize = 36,
                    WidthRequest = 75,
                    HeightRequest = 75,
                    FontFamily = "icomoon",
                    TextColor = Color.White,
                    BackgroundColor = buttonColor,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.End,
                    Margin = new Thickness(10, 40, 10, 10),
                    CornerRadius = 0,
                    Command = new Command(async () =>
                    {
                        var answer = await scannerPage.DisplayActionSheet("Select Profile", "Cancel", null,
                                                                          profiles.Select(p => p.Name + (p.Id == profile.Id ? " (Current)" : "")).ToArray());
                        // Matches the chosen text against profile names. The current profile's
                        // entry carries ' (Current)', so choosing it matches no name, and neither
                        // does Cancel; in both cases nothing changes.
                        var newProfile = profiles.FirstOrDefault(p => p.Name == answer);
                        if (newProfile != null)
                        {
                            SettingRepository.SetSetting("ScanProfile", newProfile.Id.ToString());
                            // Stores the new id and flags a restart, so that after the page closes
                            // CaptureBarcode runs again and SelectProfile picks the new profile.
                            Restart = true;
                            // Cancel
                            cts.Cancel();
                        }
                    })
                };
                grid.Children.Add(profilesButton);
            }
            grid.Children.Add(cancelButton);
            grid.Children.Add(flashButton);
            await navigation.PushAsync(scannerPage);

            var token = cts.Token; // Get the token from the source
            // On a thread-pool thread, calls AutoFocus every AutoFocusInterval milliseconds (3000
            // by default) until cancelled. The delay's TaskCanceledException is swallowed so that
            // the loop condition ends the loop.
            await Task.Run(async () => // Move the task to the BG
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(profile.AutoFocusInterval, token);
                        scannerPage.AutoFocus();
                    }
                    catch (TaskCanceledException)
                    {
                        // ignored
                    }
                }
            });
            await navigation.PopAsync();

            if (Restart)
            {
                // The restart passes no scannerMode, so that argument becomes null on the next
                // run.
                CaptureBarcode(onSuccess, onComplete, mode);
            }
            else
            {
                CompleteScan(onSuccess, onComplete, result);
            }
        }

        /// <summary>
        /// Wraps a result in one ProximityData holding the decoded text, the raw bytes, the barcode
        /// format's int value as bytes and the format's name. A null result skips onSuccess, while
        /// onComplete still runs.
        /// </summary>
        protected static void CompleteScan(Action<ProximityData[]> onSuccess, Action onComplete, Result result)
        {
            try
            {
                GC.Collect();
            }
            catch
            {
            }

            if (onSuccess != null && result != null)
                onSuccess(new[] { new ProximityData { Text = result.Text, Payload = result.RawBytes, Type = BitConverter.GetBytes((int)result.BarcodeFormat), TypeNameFormat = result.BarcodeFormat.ToString() } });

            if (onComplete != null)
                onComplete();
        }

        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }

        public virtual void PublishMessage(string message, Action success)
        {
        }

        /// <summary>
        /// Restarts the service by calling Stop then Start, both empty unless overridden.
        /// </summary>
        public void Reset()
        {
            Stop();
            Start();
        }
    }
}
