// Stands in for Syncfusion.Licensing: no licence key is kept and nothing is unlocked.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
