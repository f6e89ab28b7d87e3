using System;

namespace Velvobex.Portable.Api.Attributes
{
	/// <summary>
	/// This attribute defines a class as an API. When set on the class level, everything in the class is set to
	/// secure. However, the attributes can be overridden on the Method and field.
	/// </summary>
	/// <seealso cref="System.Attribute" />
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
	public class ApiAttribute : Attribute
	{
		/// <summary>
		/// Gets a value indicating whether this <see cref="ApiAttribute"/> is secure.
		/// </summary>
		public bool Secure { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ApiAttribute"/> class.
		/// </summary>
		/// <param name="secure">if set to <c>true</c> [secure].</param>
		public ApiAttribute(bool secure = true)
		{
			// Secure defaults to true, so a bare [Api] marks the target secure. Pass false to opt
			// out for that class, method or interface.
			Secure = secure;
		}
	}
}
