/*
 * Declares an empty interface; implementing it adds no required members.
 */
namespace Velvobex.Portable.Services
{
    public interface IReportDashboard
    {
    }
}
