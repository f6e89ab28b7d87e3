using Xamarin.Forms;

namespace Velvobex.Portable.Model.Helpers
{
	/// <summary>
	/// Device-specific switches; by default pages are disposed and lists use their own caching strategy.
	/// </summary>
	public static class DeviceConfigurationHelper
	{
		public static bool SkipDisposal { get; set; }

		public static ListViewCachingStrategy? ListDialogCachingStrategy { get; set; }
	}
}
