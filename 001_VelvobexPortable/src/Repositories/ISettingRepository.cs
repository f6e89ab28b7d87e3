/*
 * Declares a resettable string key-value settings store.
 */
using System.Collections.Generic;
using Velvobex.Portable.Database;
using Velvobex.Portable.Interfaces;

namespace Velvobex.Portable.Repositories
{
    public interface ISettingRepository : IResettable
    {
        Dictionary<string, string> GetAllSettings();
        string GetSetting(string key);
        string GetSetting(string key, string defaultValue);
        void SetSetting(string key, string value);
        /// <summary>
        /// This overload takes the connection from the caller, while the other SetSetting takes
        /// none.
        /// </summary>
        void SetSetting(IEntityConnection connection, string key, string value);
    }
}
