/*
 * Declares two app platforms, with Android fixed at 0, which is also the default value.
 */
namespace Velvobex.Portable.Models.AppStore
{
    public enum AppType
    {
        Android=0,
        iOS=1
    }
}
