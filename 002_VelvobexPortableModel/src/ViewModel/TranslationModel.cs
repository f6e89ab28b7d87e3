/*
 * Resolves display text from a translation repository for an optional context, using keys written
 * as 'Key|Default'.
 */
namespace Velvobex.Portable.Model.ViewModel
{
    using Velvobex.Portable.Repositories;

    public class TranslationModel
    {
        private readonly ITranslationRepository _translationRepository;

        public string Context { get; set; }

        public TranslationModel(ITranslationRepository translationRepository, string context = null)
        {
            _translationRepository = translationRepository;

            this.Context = context;
        }

        public string this[string key]
        {
            get
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    return "*BLANK*";
                }

                // 'Title|Support' looks up 'Title' with 'Support' passed along; 'Title' alone
                // passes itself; text after a second '|' is dropped.
                string[] keys = key.Split('|');

                return _translationRepository.GetTranslation(this.Context, keys[0], keys.Length == 1 ? keys[0] : keys[1]);
            }
        }
    }
}
