/*
 * Declares configuration access: a single named string value, and AppSettings read and written as
 * a whole object.
 */
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Repositories
{
    public interface IConfigurationRepository
    {
        string GetValue(string name);

        void SetAppSettings(AppSettings settings);

        AppSettings GetAppSettings();
    }
}
