/*
 * Drives the provisioning page, which takes a reference from a navigation parameter, the text box,
 * a barcode scan or a proximity scan and sends it to the provisioning service. Every path ends in
 * Provision, which runs inside PerformWork and then acts on the server's reply in one of three
 * ways: it writes a site list and clears the local database, opens a sign-in URL, or configures
 * the device itself. A reference supplied as a parameter is stored in OnInitialize and run
 * automatically by OnLoad. Errors are shown as yes/no prompts that can reveal the full exception
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Autofac;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using Velvobex.Portable.UI;
using Velvobex.Portable.Views;

namespace Velvobex.Portable.Model.ViewModel
{
    public class ProvisionViewModel : BaseViewModel
    {
        /// <summary>
        /// Set only when the reference arrives as a navigation parameter; OnLoad reads it to start
        /// provisioning without user input.
        /// </summary>
        private bool _provisionReferenceSupplied;
        private string _provisionReference;

        public override bool CanGoBack
        {
            get { return false; }
        }

        /// <summary>
        /// ProvisionReferenceSupplied depends on IsWorking, so every change to the busy state also
        /// raises a change for that property.
        /// </summary>
        public override bool IsWorking
        {
            get { return base.IsWorking; }
            set
            {
                base.IsWorking = value;
                RaisePropertyChanged(() => ProvisionReferenceSupplied);
            }
        }

        public bool ProvisionReferenceSupplied
        {
            // Reports true while work is in progress even when no reference was supplied.
            get { return _provisionReferenceSupplied || IsWorking; }
            set
            {
                _provisionReferenceSupplied = value;
                RaisePropertyChanged(() => ProvisionReferenceSupplied);
            }
        }

        public string ProvisionReference
        {
            get { return _provisionReference; }
            set
            {
                if (_provisionReference != value)
                {
                    _provisionReference = value;
                    RaisePropertyChanged(() => ProvisionReference);
                }
            }
        }

        public virtual ICommand ProvisionClickCommand
        {
            get
            {
                // A new command is built on each get. A blank or whitespace reference is ignored
                // without any message.
                return new RelayCommand(async () =>
                {
                    if (string.IsNullOrWhiteSpace(ProvisionReference))
                    {
                        return;
                    }
                    await Provision(ProvisionReference);
                });
                
            }
        }

        public virtual ICommand ScanClickedCommand
        {
            get
            {
                return new RelayCommand(async () =>
                {

                    try
                    {
                        // Barcode results arrive later through ScanCallback. The catch covers only
                        // exceptions thrown while starting the capture, not failures inside the
                        // callback.
                        ProximityService.CaptureBarcode(ScanCallback, null, "NoScript", null);
                    }
                    catch (Exception e)
                    {
                        PageService.ShowMessage("Error using capture device. " + e.Message, "Scan Error", MessageBoxButton.OK, result => {});                        
                    }
                });
            }
        }

        public ProvisionViewModel(ILifetimeScope lifetime) : base(lifetime.Resolve<IDispatcherService>(), lifetime)
        {
            PageTitle = "Provision";
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Reads the first navigation parameter as the reference; a blank value leaves the page
            // waiting for manual entry or a scan.
            if (string.IsNullOrWhiteSpace(Parameters[0]))
            {
                return;
            }

            ProvisionReference = Parameters[0];
            // Sets the backing field directly and then raises the change, because the public
            // setter would raise it anyway; the field is what OnLoad checks.
            _provisionReferenceSupplied = true;
            RaisePropertyChanged(() => ProvisionReferenceSupplied);
        }

        public override void OnLoad(NavigationDirection direction)
        {
            base.OnLoad(direction);
            // Runs the same command the button uses, so the blank-reference guard and the busy
            // handling still apply.
            if (_provisionReferenceSupplied)
            {
                ProvisionClickCommand.Execute(null);
            }
        }

        /// <summary>
        /// Matches on the exception type's full name, so no compile-time reference to the Java
        /// types is needed. Any exception whose name contains either text is treated as a bad
        /// reference rather than a server error.
        /// </summary>
        private static bool IsBadProvisionRef(Exception ex)
        {
            var typeName = ex.GetType().FullName;
            return typeName != null &&
                (typeName.Contains("Java.IO.EOFException") ||
                 typeName.Contains("Java.IO.IOException"));
        }

        private async Task Provision(string provisionReference)
        {
            await PerformWork(async () =>
            {
                Dictionary<string, string> response;
                try
                {
                    string customerHost = null;
                    bool insecure = false;

                    // A reference may carry extra fields separated by ';': "R1;hostname;0" gives
                    // the reference "R1", the host "hostname" and insecure = true. Any third value
                    // other than "0" leaves insecure false, and "R1;" gives an empty host string.
                    if (provisionReference.Contains(";"))
                    {
                        var p = provisionReference.Split(new [] {';'});
                        customerHost = p[1];
                        provisionReference = p[0];
                        if (p.Length > 2)
                        {
                            insecure = p[2] == "0";
                        }
                    }
                    response = await ProvisioningService.Provision(provisionReference, customerHost, insecure);
                }
                catch (Exception e)
                {
                    const string caption = "Provisioning Error";
                    // Keeps the message plus the full exception text, which is shown only if the
                    // user answers Yes to the first prompt.
                    var message = e.Message + "\n\n" + e;

                    if (IsBadProvisionRef(e))
                    {
                        PageService.ShowMessage("Could not provision, invalid provision reference.\n\nShow error details?", caption, MessageBoxButton.YesNo, result =>
                        {
                            if (result)
                            {
                                PageService.ShowMessage(message, caption, MessageBoxButton.OK);
                            }
                        });
                    }
                    else
                    {
                        PageService.ShowMessage("Could not provision, remote server returned error.\n\nShow error details?", caption, MessageBoxButton.YesNo, result =>
                        {
                            if (result)
                            {
                                PageService.ShowMessage(message, caption, MessageBoxButton.OK);
                            }
                        });
                    }

                    // Stops here after any failure, so the reply handling below never sees an
                    // unset response.
                    return;
                }

                if (response != null && response.Any())
                {
                    // A "Sites" key selects the site-list branch. Alias, Icons and Description are
                    // read with the indexer, and the four values are joined with '~' into
                    // Sites.cfg.
                    if (response.ContainsKey("Sites"))
                    {
                        // has been Sites, so this device was provisioned in the site/login config set. It will appear as additional site icons.
                        string databaseFolder = DatabaseFactory.GetConnection().DatabaseFolder;
                        await FileService.WriteText("Sites.cfg", response["Sites"] + "~" + response["Alias"] + "~" + response["Icons"] + "~" + response["Description"], databaseFolder);
                        // Stores the reference after the ';' fields were removed, so only the
                        // first part is saved.
                        await FileService.WriteText("SitesKey.cfg", provisionReference, databaseFolder);

                        // The pool is reset before the database file is deleted, and the Sites
                        // page is then opened on the dispatcher.
                        DatabaseFactory.ResetPool();
                        if (await FileService.FileExists("Velvobex.db", databaseFolder))
                        {
                            await FileService.DeleteFile("Velvobex.db", databaseFolder);
                        }
                        DispatcherService.BeginInvoke(() => NavigationService.Navigate("Sites"));
                        return;
                    }

                    string url;

                    if (response.TryGetValue("SignInUrl", out url))
                    {
                        Uri uri;
                        // The sign-in URL must be absolute; a relative or malformed value stops
                        // provisioning with a message.
                        if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                        {
                            await PageService.ShowMessageAsync("Invalid provision key. Bad URL.");
                            return;
                        }

                        // Navigation is marshalled through the dispatcher because this code runs
                        // after awaits, inside PerformWork.
                        DispatcherService.BeginInvoke(() => NavigationService.Navigate("Login", url));

                        return;
                    }

                    // Server ground up provisioning, this device or instance should be re-initialised, start again with app start-up config params.
                    ProvisioningService.ProvisionDevice(response);

                    DispatcherService.BeginInvoke(() => NavigationService.Navigate("Main"));
                            
                    return;
                }

                // Reached when the reply is null or has no entries.
                PageService.ShowMessage("Could not provision, please check reference.");
            });
        }

        public override void OnProximityScan(ProximityData[] proximityData)
        {
            base.OnProximityScan(proximityData);

            if (!proximityData.Any())
            {
                return;
            }

            // Only the first scanned item is used. The returned task is discarded, so this method
            // returns before provisioning finishes.
            var data = proximityData.First();
            if (string.IsNullOrWhiteSpace(data.Text))
            {
                return;
            }
            _ = Provision(data.Text);
        }

        protected override void OnConfigureMenu()
        {
            base.OnConfigureMenu();

            MenuItems.AddFontButton("Scan", "\uF029", ScanClickedCommand);
        }

        /// <summary>
        /// Callback for CaptureBarcode. It applies the same empty and blank checks as
        /// OnProximityScan but awaits the provisioning task.
        /// </summary>
        private async void ScanCallback(ProximityData[] data)
        {
            if (!data.Any())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(data[0].Text))
            {
                return;
            }

            await Provision(data[0].Text);
        }
    }
}
