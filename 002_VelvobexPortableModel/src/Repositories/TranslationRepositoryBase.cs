/*
 * Serves translated strings from an in-memory dictionary that is loaded lazily by the subclass's
 * LoadTranslations on first use. GetTranslation falls back from a context-specific key, to the
 * plain key, to a "Global_" key, and then to a default. Reset empties the dictionary so that the
 * next lookup loads it again.
 */
using System.Collections.Generic;
using System.Linq;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Models;
using Velvobex.Portable.Repositories;

namespace Velvobex.Portable.Model.Repositories
{
    public abstract class TranslationRepositoryBase : ITranslationRepository, IResettable
    {
        protected Dictionary<string, string> Translations { get; } = new Dictionary<string, string>();

        protected bool TranslationsLoaded { get; set; }

        /// <summary>
        /// For context "Survey" and key "Save", it tries "Survey_Save", then "Save", then
        /// "Global_Save". If none exists, it returns defaultValue, or "Save" when defaultValue is
        /// null.
        /// </summary>
        public string GetTranslation(string context, string key, string defaultValue)
        {
            if (!TranslationsLoaded)
            {
                LoadTranslations();
            }

            var keyWithContext = $"{context}_{key}";

            // A null context still produces "_key", but the null check skips that lookup.
            if (context != null && Translations.ContainsKey(keyWithContext))
            {
                return Translations[keyWithContext];
            }

            if (Translations.ContainsKey(key))
            {
                return Translations[key];
            }

            keyWithContext = $"Global_{key}";
            if (Translations.ContainsKey(keyWithContext))
            {
                return Translations[keyWithContext];
            }

            return defaultValue ?? key;
        }

        public void Reset()
        {
            TranslationsLoaded = false;
            Translations.Clear();
        }

        /// <summary>
        /// The first row seen for a key wins and later duplicates are ignored. Sorting by
        /// CustomerId in descending order therefore decides which row is kept. Rows with a null Key
        /// are skipped.
        /// </summary>
        protected void PopulateTranslations(List<Translation> translationItems)
        {
            // Customer specific translations will override general translations
            var orderedTranslations = translationItems.OrderByDescending(t => t.CustomerId);

            foreach (var translation in orderedTranslations)
            {
                if (translation.Key != null && !Translations.ContainsKey(translation.Key))
                {
                    Translations.Add(translation.Key, translation.Value);
                }
            }
            TranslationsLoaded = true;
        }

        protected abstract void LoadTranslations();
    }
}
