/*
 * A plain list of untyped objects, adding nothing to List.
 */
using System.Collections.Generic;

namespace Velvobex.Portable.Collections
{
	public class ParameterCollection : List<object>
	{
		public ParameterCollection()
		{
		}
	}
}
