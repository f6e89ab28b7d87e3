/*
 * Declares a resettable lookup of one translated string by context and key.
 */
using Velvobex.Portable.Interfaces;

namespace Velvobex.Portable.Repositories
{
    public interface ITranslationRepository : IResettable
    {
        string GetTranslation(string context, string key, string defaultValue);
    }
}
