using System;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
	/// <summary>
	/// Adds no behaviour to Editor; the attribute points callers to Editor.
	/// </summary>
	[Obsolete("Use Editor instead")]
	/// <summary>
	/// Extended editor.
	/// </summary>
	public class ExtendedEditor : Xamarin.Forms.Editor
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public ExtendedEditor()
			: base()
		{

		}
	}
}
