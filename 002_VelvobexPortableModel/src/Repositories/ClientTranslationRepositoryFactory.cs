/*
 * Hands out a new TranslationRepository on every call; the optional customer id is not used to
 * choose it.
 */
using System;
using Velvobex.Portable.Repositories;

namespace Velvobex.Portable.Model.Repositories
{
    public class ClientTranslationRepositoryFactory : ITranslationRepositoryFactory
    {
        public ITranslationRepository GetTranslationRepository(Guid? customerId = null)
        {
            return new TranslationRepository();
        }
    }
}
