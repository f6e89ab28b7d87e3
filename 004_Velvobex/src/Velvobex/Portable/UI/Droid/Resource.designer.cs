#pragma warning disable 1591

namespace Velvobex.Portable.UI.Droid
{
	// Aapt auto-generated resource designer file.
	// Changes to this file will be ignored.

	/// <summary>
	/// The Resource class is auto-generated during the build process and will reflect the
    /// drawables, layouts, etc available to your application.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.2.120")]
	public partial class Resource
	{
		/// <summary>
		/// Static constructor to force initialization of IDs
		/// </summary>
		static Resource()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}
#pragma warning restore 1591
