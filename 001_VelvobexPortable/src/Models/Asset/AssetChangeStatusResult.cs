/*
 * Result holder with a count, a Guid list and an error string; the list stays null until set.
 */
using System;
using System.Collections.Generic;

namespace Velvobex.Portable.Models.Asset
{
    public class AssetChangeStatusResult
    {
		public int Count{get;set;}
		public List<Guid> errorIds{get;set;}
		public string error{get;set;}

	}
}
