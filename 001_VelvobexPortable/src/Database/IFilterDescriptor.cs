/*
 * An empty marker interface that filter descriptor types can implement.
 */
namespace Velvobex.Portable.Database
{
    public interface IFilterDescriptor
    {
    }
}
