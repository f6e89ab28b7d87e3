/*
 * Declares storage for translation groups and their translations: create, read, update and delete
 * of single groups, a filtered list of groups, page names, and batch create, update and delete of
 * translations.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Repositories
{
    public interface IServerTranslationRepository
    {
        /// <summary>
        /// The customer id is nullable, so translations of a group can be read with no customer
        /// given.
        /// </summary>
        IList<Translation> GetTranslations(Guid? customerId, Guid groupId);
        TranslationGroup GetTranslationGroup(Guid groupId);
        void CreateTranslationGroup(TranslationGroup group);
        void UpdateTranslationGroup(TranslationGroup group);
        void DeleteTranslationGroup(Guid groupId);
        IList<TranslationGroup> GetTranslationGroups(bool includeGlobal, bool includeCustomer, string partnerCode, Guid customerId, string sharingCode);
        IList<string> GetPages();
        void DeleteTranslations(IList<Translation> translations);
        void UpdateTranslations(IList<Translation> translations);
        void CreateTranslations(IList<Translation> translations);
    }
}
