/*
 * Shows the sites listed in Sites.cfg and switches the app between them by renaming database files
 * in the database folder. LoadSites parses Sites.cfg into Sites, and ReloadCommand rebuilds that
 * file from a provisioning call and then reloads it. StartClickCommand parks the active "Velvobex"
 * database under the last site's file name and brings the chosen site's parked files in. It then
 * records the choice in LastSite.cfg and provisions if needed before navigating to Main.
 * ActionsCommand deletes both the active and the parked copy for the site named in LastSite.cfg.
 * DatabaseFactory connection creation is switched on once a site is chosen, and only briefly
 * around the provisioning call in a reload.
 */
namespace Velvobex.Portable.Model.ViewModel
{
    using Velvobex.Portable.Commands;
    using Velvobex.Portable.Database;
    using Velvobex.Portable.Query;
    using Velvobex.Portable.UI;
    using Velvobex.Portable.ViewModel;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;

    using Autofac;

    using MenuItem = Velvobex.Portable.ViewModel.Controls.MenuItem;

    /// <summary>
    /// Lists the sites stored in Sites.cfg and swaps each site's local database in and out under
    /// the shared name "Velvobex" (.db, .db-shm, .db-wal) when one is chosen.
    /// </summary>
    public class SitesViewModel : BaseViewModel
    {
        public EntityObservableCollection Sites { get; set; }

        /// <summary>
        /// Set to true whenever a SitesViewModel is initialized; nothing in this class sets it back
        /// to false.
        /// </summary>
        public static bool SitesShown = false;

        public SitesViewModel(IDispatcherService dispatcherService, Velvobex.Portable.Services.IHardwareService hardwareService, ILifetimeScope lifetime) : base(dispatcherService, lifetime)
        {
            _deviceType = hardwareService.GetDeviceType();
        }

        protected override void OnInitialize()
        {
            SitesShown = true;
            this.PageTitle = "Applications";
            this.CanGoBack = false;
            // LoadSites blocks on the file read, so a Sites.cfg with fewer than four '~' sections
            // throws from here during initialization.
            this.LoadSites();
        }

        protected override void OnConfigureMenu()
        {
            base.OnConfigureMenu();

            menuItems.Add(
                new MenuItem(DispatcherService)
                {
                    Text = "Refresh",
                    Icon = ((char)0xe600).ToString(),
                    Command = this.ReloadCommand,
                    IsButton = true,
                    IsFontIcon = true
                });

            // This button runs ActionsCommand, which resets the site named in LastSite.cfg, not a
            // selected row.
            menuItems.Add(
                new MenuItem(DispatcherService)
                {
                    Text = "Delete Current",
                    Icon = "\uEAB0",
                    Command = this.ActionsCommand,
                    IsButton = true,
                    IsFontIcon = true
                });
        }

        /// <summary>
        /// A new RelayCommand is built on each get, and its work runs fire-and-forget on the thread
        /// pool. The command returns at once, and IsWorking alone tracks the background work.
        /// </summary>
        public ICommand ActionsCommand
        {
            get
            {
                return new RelayCommand<object>(
                e =>
                {
                    IsWorking = true;
                    Task.Run(async () =>
                    {
                        try
                        {
                            string dbFolder = DatabaseFactory.DatabaseFolder();

                            if (await FileService.FileExists("LastSite.cfg", dbFolder).ConfigureAwait(false))
                            {
                                string lastSite = await FileService.ReadText("LastSite.cfg", dbFolder).ConfigureAwait(false);
                                // A LastSite.cfg that exists but reads back as null is reported
                                // the same way as a missing one.
                                if (lastSite == null)
                                {
                                    await PageService.ShowMessageAsync("No Current Application", "Reset Application", MessageBoxButton.OK).ConfigureAwait(false);
                                }
                                else
                                {
                                    bool result = await PageService.ShowMessageAsync("Reset '" + lastSite + "'?", "Reset Application", MessageBoxButton.YesNo).ConfigureAwait(false);
                                    if (result)
                                    {
                                        // Parked copies are named after the site with ':' replaced
                                        // by '_', the same naming StartClickCommand uses; for
                                        // example 'abc:1' is parked as 'abc_1.db'.
                                        string lastSiteFileName = lastSite.Replace(':', '_');

                                        // Both the active 'Velvobex' files and the parked copy are
                                        // removed, so the site's data is gone whichever set
                                        // currently holds it.
                                        await FileService.DeleteFile("Velvobex.db", dbFolder).ConfigureAwait(false);
                                        await FileService.DeleteFile("Velvobex.db-shm", dbFolder).ConfigureAwait(false);
                                        await FileService.DeleteFile("Velvobex.db-wal", dbFolder).ConfigureAwait(false);
                                        await FileService.DeleteFile(lastSiteFileName + ".db", dbFolder).ConfigureAwait(false);
                                        await FileService.DeleteFile(lastSiteFileName + ".db-shm", dbFolder).ConfigureAwait(false);
                                        await FileService.DeleteFile(lastSiteFileName + ".db-wal", dbFolder).ConfigureAwait(false);
                                        // Without LastSite.cfg, the next StartClickCommand has no
                                        // previous site to park the active files under.
                                        await FileService.DeleteFile("LastSite.cfg", dbFolder).ConfigureAwait(false);
                                        await PageService.ShowMessageAsync(lastSite + " local database deleted", "Reset Application", MessageBoxButton.OK).ConfigureAwait(false);
                                    }
                                }
                            }
                            else
                            {
                                await PageService.ShowMessageAsync("No Current Application", "Reset Application", MessageBoxButton.OK).ConfigureAwait(false);
                            }

                            // IsWorking is cleared on success here and on failure in the catch block.
                            IsWorking = false;
                        }
                        catch (Exception ex)
                        {
                            IsWorking = false;
                            await PageService.ShowMessageAsync("Error resetting application.\n\n" + ex.Message, "Reset Application", MessageBoxButton.OK).ConfigureAwait(false);
                        }
                    });
                });
            }
        }

        public ICommand ReloadCommand
        {
            get
            {
                return new RelayCommand<object>(
                e =>
                {
                    IsWorking = true;
                    Task.Run(async () =>
                    {
                        try
                        {
                            string dbFolder = DatabaseFactory.DatabaseFolder();
                            // The key in SitesKey.cfg is sent with no customer host and no insecure flag
                            // to fetch the current site list.
                            string provisionKey = await FileService.ReadText("SitesKey.cfg", dbFolder).ConfigureAwait(false);
                            // Provision reads the device row, so connections are allowed for it
                            // and closed again with ResetPool before they are blocked once more.
                            Dictionary<string, string> provisioning;
                            DatabaseFactory.PreventConnectionCreation(false);
                            try
                            {
                                provisioning = await ProvisioningService.Provision(provisionKey, null, false).ConfigureAwait(false);
                            }
                            finally
                            {
                                DatabaseFactory.ResetPool();
                                DatabaseFactory.PreventConnectionCreation(true);
                            }
                            // Sites.cfg is written in the section order LoadSites reads back:
                            // sites~aliases~icons~descriptions, plus ~devices only when
                            // provisioning returned a Device entry. A missing Sites, Alias, Icons
                            // or Description key throws and is reported by the catch below.
                            string siteData = provisioning["Sites"] + "~" + provisioning["Alias"] + "~" + provisioning["Icons"] + "~" + provisioning["Description"];
                            if (provisioning.TryGetValue("Device", out string siteDeviceData))
                            {
                                siteData += "~" + siteDeviceData;
                            }
                            await FileService.WriteText("Sites.cfg", siteData, dbFolder).ConfigureAwait(false);

                            // LoadSites runs on this pool thread, and the Sites change is raised
                            // from here.
                            LoadSites();

                            IsWorking = false;
                        }
                        catch (Exception ex)
                        {
                            IsWorking = false;
                            PageService.ShowMessage("Error contacting server.\n\n" + ex.Message);
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Each '~' section is a '|' list aligned by position with the site list. For example
        /// 'a|b~A|B~1234|x~d1|d2~|7' gives row 0 site 'a', alias 'A', an icon parsed from hex
        /// '1234', description 'd1' and no device. Row 1 gets icon 'x', device ' [device 7]' and
        /// description 'd2 [device 7]'. The alias, icon and description lists need at least as many
        /// entries as there are sites; the device list may be shorter or absent.
        /// </summary>
        private void LoadSites()
        {
            // Waits on a thread-pool task for the file read, so the method can be called
            // synchronously from OnInitialize as well as from inside ReloadCommand.
            var setting = Task.Run(async () => await FileService.ReadText("Sites.cfg", DatabaseFactory.DatabaseFolder()).ConfigureAwait(false)).Result;

            var settingSplit = setting.Split('~');

            var aliases = settingSplit[1].Split('|');
            var icons = settingSplit[2].Split('|');
            var descriptions = settingSplit[3].Split('|');
            var siteDeviceNames = settingSplit.Length > 4 ? settingSplit[4].Split('|') : null;

            var entities = new EntityCollection();
            int siteIndex = 0;
            foreach (var site in settingSplit.First().Split('|'))
            {
                // The device suffix is also stored as its own 'Device' field, because
                // StartClickCommand appends it to the site to form the site's storage name.
                string deviceString = siteDeviceNames != null && siteDeviceNames.Length > siteIndex && !string.IsNullOrWhiteSpace(siteDeviceNames[siteIndex]) ? " [device " + siteDeviceNames[siteIndex] + "]" : null;
                // A four-character icon entry is parsed as a hexadecimal code and becomes a single
                // character; any other entry is used trimmed, as written.
                Entity row = new Entity { ["Site"] = site.Trim(), ["Icon"] = icons[siteIndex].Length == 4 ? new string((char)int.Parse(icons[siteIndex], System.Globalization.NumberStyles.AllowHexSpecifier), 1) : icons[siteIndex].Trim(), ["Description"] = descriptions[siteIndex].Trim() + deviceString, ["Alias"] = aliases[siteIndex].Trim(), ["Device"] = deviceString };
                entities.Add(row);
                siteIndex++;
            }

            // The old collection is replaced rather than changed, so the property change must be
            // raised for bindings to pick up the new instance.
            Sites = new EntityObservableCollection(entities);
            RaisePropertyChanged("Sites");

        }

        /// <summary>
        /// Does nothing when the source is missing, which leaves any existing target in place.
        /// Otherwise the target is deleted first, so the source ends up under the target name.
        /// </summary>
        private async Task MoveFile(string dbFolder, string from, string to)
        {
            if (await FileService.FileExists(from, dbFolder).ConfigureAwait(false))
            {
                if (await FileService.FileExists(to, dbFolder).ConfigureAwait(false))
                {
                    await FileService.DeleteFile(to, dbFolder).ConfigureAwait(false);
                }
                await FileService.RenameFile(from, to, dbFolder).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A database moves as its .db, .db-shm and .db-wal files, each handled on its own by
        /// MoveFile, so a missing side file is simply skipped.
        /// </summary>
        private async Task MoveDatabase(string dbFolder, string from, string to)
        {
            await MoveFile(dbFolder, from + ".db", to + ".db").ConfigureAwait(false);
            await MoveFile(dbFolder, from + ".db-shm", to + ".db-shm").ConfigureAwait(false);
            await MoveFile(dbFolder, from + ".db-wal", to + ".db-wal").ConfigureAwait(false);
        }

        /// <summary>
        /// Switches the active database to the clicked row. The storage name is the site plus its
        /// device suffix: 'abc:1' with ' [device 7]' gives 'abc:1 [device 7]' in LastSite.cfg, and
        /// while parked its files are named 'abc_1 [device 7].db', '.db-shm' and '.db-wal'.
        /// </summary>
        public virtual ICommand StartClickCommand
        {
            get
            {
                return new RelayCommand<Entity>(
                async e =>
                {
                    IsWorking = true;
                    await Task.Run(async () =>
                    {
                        try
                        {
                            string site = e["Site"].ToString();
                            string siteWithDeviceId = site + (string)e["Device"];
                            string siteFileName = siteWithDeviceId.Replace(':', '_');
                            string dbFolder = DatabaseFactory.DatabaseFolder();

                            if (await FileService.FileExists("LastSite.cfg", dbFolder).ConfigureAwait(false))
                            {
                                string lastSite = await FileService.ReadText("LastSite.cfg", dbFolder).ConfigureAwait(false);
                                string lastSiteFileName = lastSite.Replace(':', '_');

                                // Choosing the site that is already active moves no files;
                                // connections are re-enabled and the app goes straight to Main.
                                if (siteWithDeviceId == lastSite)
                                {
                                    DatabaseFactory.PreventConnectionCreation(false);
                                    // Navigation is sent to the dispatcher because this code runs
                                    // on a thread-pool task.
                                    DispatcherService.BeginInvoke(() =>
                                    {
                                        NavigationService.Navigate("Main");
                                    });
                                    return;
                                }

                                // The active files are parked under the previous site's name
                                // before the chosen site's files take their place. In the reverse
                                // order, MoveFile would delete the current 'Velvobex' files as an
                                // existing target.
                                await MoveDatabase(dbFolder, "Velvobex", lastSiteFileName).ConfigureAwait(false);
                            }

                            // If the site has no parked copy, nothing is moved and "Velvobex" is
                            // left absent, which leads to the provisioning check below.
                            await MoveDatabase(dbFolder, siteFileName, "Velvobex").ConfigureAwait(false);

                            // LastSite.cfg is written before provisioning, so a later switch parks
                            // this site's files under the right name.
                            await FileService.WriteText("LastSite.cfg", siteWithDeviceId, dbFolder).ConfigureAwait(false);

                            // Rehashing the device id and ResetInstances both run before
                            // connections are allowed again for the swapped-in files.
                            DeviceService.RehashDeviceId(siteWithDeviceId);
                            ResetInstances();
                            DatabaseFactory.PreventConnectionCreation(false);

                            // Provisioning runs only when IsProvisioned reports false for the
                            // database now under 'Velvobex'.
                            if (!ProvisioningService.IsProvisioned())
                            {
                                Dictionary<string, string> provisionInfo;
                                try
                                {
                                    bool insecure = false;
                                    string customerHost = null;
                                    // A site key containing ':' is split on '%' into
                                    // key%customerHost[%flag]. A flag of "0" means insecure;
                                    // "key%host%0" gives site "key", host "host", insecure true.
                                    if (site.Contains(":"))
                                    {
                                        string[] siteSplit = site.Split('%');
                                        customerHost = siteSplit.Length > 1 ? siteSplit[1] : null;
                                        site = siteSplit[0];
                                        if (siteSplit.Length > 2)
                                        {
                                            insecure = siteSplit[2] == "0";
                                        }
                                    }
                                    provisionInfo = await ProvisioningService.Provision(site, customerHost, insecure).ConfigureAwait(false);
                                }
                                catch (Exception ex)
                                {
                                    PageService.ShowMessage("Cannot provision with key " + site + ". \n\n" + ex.Message, "Oops!");

                                    // On failure the new database is deleted and LastSite.cfg is
                                    // set to 'ProvisionFailure'. The next selection then parks
                                    // whatever is under 'Velvobex' as 'ProvisionFailure' files,
                                    // not under this site's name.
                                    await DatabaseFactory.GetConnection().DeleteDatabase().ConfigureAwait(false);
                                    await FileService.WriteText("LastSite.cfg", "ProvisionFailure", dbFolder).ConfigureAwait(false);
                                    IsWorking = false;
                                    return;
                                }

                                // A null or empty result is treated as a rejected identifier, and
                                // ProvisionDevice is called only with a non-empty result.
                                if (provisionInfo != null && provisionInfo.Any())
                                {
                                    ProvisioningService.ProvisionDevice(provisionInfo);
                                    DispatcherService.BeginInvoke(() =>
                                    {
                                        NavigationService.Navigate("Main");
                                    });
                                }
                                else
                                {
                                    PageService.ShowMessage("Could not provision, please check identifier.");
                                    IsWorking = false;
                                    return;
                                }
                            }
                            else
                            {
                                DispatcherService.BeginInvoke(() =>
                                {
                                    NavigationService.Navigate("Main");
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other failure shows the whole exception text, including its
                            // stack trace, and clears IsWorking.
                            PageService.ShowMessage("Something went horribly wrong.\n" + ex, "Oops!");
                            IsWorking = false;
                            return;
                        }
                    }).ConfigureAwait(false);
                });
            }
        }
    }
}
