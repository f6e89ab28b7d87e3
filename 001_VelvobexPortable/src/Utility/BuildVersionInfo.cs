/*
 * Exposes this assembly's version string, read once when the type is first initialized.
 */
namespace Velvobex.Portable.Utility
{
    public static class BuildVersionInfo
    {
        #region Props

        public static string Version { get; private set; } = typeof(BuildVersionInfo).Assembly.GetName().Version.ToString();

        #endregion
    }
}
