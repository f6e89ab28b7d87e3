using System;

namespace Velvobex.Portable.Api.Attributes
{
	/// <summary>
	/// Interface member can be named with this attribute, but is not required
	/// <para>This allows you to do meaningful update Ids</para>
	/// <para>May eventually be used to determine security as well.</para>
	/// <para>Method name will be the route: /api/controller/method, along with the http method</para>
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
	public class ApiMethodAttribute : Attribute
	{
		/// <summary>
		/// Gets the name of the method.
		/// </summary>
		public string MethodName { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ApiMethodAttribute"/> class.
		/// </summary>
		/// <param name="methodName">Name of the method.</param>
		public ApiMethodAttribute(string methodName)
		{
			// The name is stored exactly as passed, with no check for null, empty or duplicate
			// values. The private setter keeps it fixed after construction.
			MethodName = methodName;
		}
	}
}
