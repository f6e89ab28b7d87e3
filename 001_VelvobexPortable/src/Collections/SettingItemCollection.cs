/*
 * Holds named script functions in order, with an Add overload wrapping a name and function into a
 * SettingItem.
 */
using Jint;
using Jint.Native;
using System.Collections.Generic;

namespace Velvobex.Portable.Collections
{
	public class SettingItemCollection : List<SettingItem>
	{
		public void Add(string name, JsFunction function)
		{
			Add(new SettingItem() { Function = function, Name = name });
		}
	}

	public class SettingItem
	{
		public string Name { get; set; }
		public JsFunction Function { get; set; }
	}
}
