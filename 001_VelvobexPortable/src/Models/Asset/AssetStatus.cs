/*
 * Declares asset states numbered 0 to 10 in sequence. The explicit numbers fix each value
 * regardless of declaration order, and Active is the default.
 */
namespace Velvobex.Portable.Models.Asset
{
    public enum AssetStatus
    {
        Active = 0,
        Active_Incomplete = 1,
        Collected = 2,
        Accepted = 3,
        Assured = 4,
        Technically_Assured = 5,
        Under_Review = 6,
        Incomplete = 7,
        Incomplete_Accepted = 8,
        Decommissioned = 9,
        Deleted = 10
    }
}
