/*
 * Pairs an integer index with a string-keyed dictionary of untyped values, which is null until
 * assigned.
 */
using System;
using System.Collections.Generic;

namespace Velvobex.Portable.Models.Asset
{
    public class AssetFieldMetaData
    {
        public int Index { get; set; }
        public Dictionary<string, object> ViewData { get; set; }
    }
}
