/*
 * Describes where navigation should go: a page with parameters, or one of the go-back, cancel or
 * reset-stack requests built by the static properties.
 */
namespace Velvobex.Portable.Views
{
	public class PageRedirect
	{
		public string Page { get; set; }

		public string[] Parameters { get; set; }

		public bool GoBack { get; set; }

		public bool Cancel { get; set; }

		public bool Reset { get; set; }

		/// <summary>
		/// Each access builds a new instance.
		/// </summary>
		public static PageRedirect NavigateBack => new PageRedirect { GoBack = true };
		public static PageRedirect CancelNavigation => new PageRedirect { Cancel = true };
		public static PageRedirect ResetStack => new PageRedirect { Reset = true };

		public PageRedirect(string page, params string[] parameters)
		{
			Page = page;
			Parameters = parameters;
			GoBack = false;
			Reset = false;
		}

		private PageRedirect()
		{
		}
	}
}
