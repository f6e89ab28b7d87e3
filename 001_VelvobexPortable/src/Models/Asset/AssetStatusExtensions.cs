/*
 * Converts AssetStatus names between underscore and space forms, so "A_B" and "A B" round-trip.
 * Enum.Parse is case-sensitive and throws on unknown names.
 */
using System;

namespace Velvobex.Portable.Models.Asset
{
  public static class AssetStatusExtensions
  {
    public static string ToStatusName(this AssetStatus assetStatus)
    {
      return assetStatus.ToString().Replace("_", " ");
    }

    public static AssetStatus FromStatusName(this string statusName)
    {
      return (AssetStatus)Enum.Parse(typeof(AssetStatus), statusName.Replace(" ", "_"));
    }
  }
}
