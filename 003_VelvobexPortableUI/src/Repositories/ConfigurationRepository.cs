using System;
using Velvobex.Portable.Models;
using Velvobex.Portable.Repositories;

namespace Velvobex.Portable.UI.Repositories
{
    public class ConfigurationRepository : IConfigurationRepository
    {
        private AppSettings settings;
        private ISettingRepository settingRepository;

        public ConfigurationRepository(ISettingRepository settingRepository)
        {
            this.settingRepository = settingRepository;
        }

        /// <summary>
        /// Returns the value for the configuration with the given name.
        /// </summary>
        /// <param name="name">The name of the configuration to retrieve.</param>
        /// <returns>The configuration value.</returns>
        public string GetValue(string name)
        {
            try
            {
                return this.settingRepository.GetSetting(name);
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Held in memory only and not persisted; GetAppSettings returns null until this is called.
        /// </summary>
        public void SetAppSettings(AppSettings settings)
        {
            this.settings = settings;
        }

        public AppSettings GetAppSettings()
        {
            return this.settings;
        }
    }
}
