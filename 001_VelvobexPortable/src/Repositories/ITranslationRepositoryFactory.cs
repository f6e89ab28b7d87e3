/*
 * Returns a translation repository; the customer id is null when omitted.
 */
using System;

namespace Velvobex.Portable.Repositories
{
    public interface ITranslationRepositoryFactory
    {
        ITranslationRepository GetTranslationRepository(Guid? customerId = null);
    }
}
