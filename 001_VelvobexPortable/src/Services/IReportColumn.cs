/*
 * Exposes only a read-only column name.
 */
namespace Velvobex.Portable.Services
{
    public interface IReportColumn
    {
        string Name { get; }
    }
}
