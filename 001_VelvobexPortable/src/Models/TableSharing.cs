/*
 * Declares sharing modes: None is 0 and Full is implicitly 1.
 */
namespace Velvobex.Portable.Models
{
    public enum TableSharing
    {
        None = 0,
        Full
    }
}
