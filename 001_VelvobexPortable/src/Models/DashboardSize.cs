/*
 * Declares dashboard sizes starting at 1, so the default value 0 matches no named member.
 */
namespace Velvobex.Portable.Models
{
    public enum DashboardSize
    {
        Small = 1,
        Medium = 2,
        Large = 3
    }
}
