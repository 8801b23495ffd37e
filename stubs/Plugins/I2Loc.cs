// Stand-in for I2 Localization: LocalizationManager as a pass-through that returns the term unless a translation was added.
using System.Collections.Generic;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        static readonly Dictionary<string, string> translations = new Dictionary<string, string>();

        public static string GetTranslation(string Term)
        {
            string translation;
            if (Term != null && translations.TryGetValue(Term, out translation))
            {
                return translation;
            }
            return Term;
        }

        public static void AddTranslation(string Term, string translation)
        {
            translations[Term] = translation;
        }

        public static void ClearTranslations()
        {
            translations.Clear();
        }
    }
}
