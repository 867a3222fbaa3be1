/*
 * Fixed set of supported app languages. Each pairs an enumLanguage value with a display name, a
 * region code and a short abbreviation. The private constructor limits instances to the static
 * fields. These are gathered in SupportLanguages, which GetLanguage scans to find a match or fall
 * back to a default.
 */
using System;

namespace BelnoTra.Hybrid.Enums
{
    public sealed class AppLanguage
    {
        public static AppLanguage NORWEGIAN = new AppLanguage(
            lang: enumLanguage.LANGUAGE_NORWEGIAN,
            name: "Norsk",
            code: "nb-no",
            abbreviation: "no");
        public static AppLanguage ENGLISH = new AppLanguage(
           lang: enumLanguage.LANGUAGE_ENGLISH,
            name: "English",
            code: "en-us",
            abbreviation: "en");
        public static AppLanguage SWEDISH = new AppLanguage(
           lang: enumLanguage.LANGUAGE_SWEDISH,
           name: "Svenska",
           code: "sv-se",
           abbreviation: "sv");
        /// <summary>
        /// Static initializers run in textual order, so this array must follow the three fields it
        /// holds or it would capture nulls. The order (Norwegian, English, Swedish) decides which
        /// match GetLanguage returns first.
        /// </summary>
        public static AppLanguage[] SupportLanguages = new AppLanguage[]
        {
            NORWEGIAN, ENGLISH, SWEDISH
        };

        private AppLanguage(enumLanguage lang, string name, string code, string abbreviation)
        {
            Language = lang;
            Name = name;
            Code = code;
            AbbreviationCode = abbreviation;
        }

        public enumLanguage Language { get; private set; }
        public string AbbreviationCode { get; private set; }
        public string Code { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Returns the first language in SupportLanguages that satisfies the predicate; for
        /// example, l =&gt; l.AbbreviationCode == "sv" gives SWEDISH. With no match, it returns
        /// defaultLanguage as passed.
        /// </summary>
        public static AppLanguage GetLanguage(Func<AppLanguage, bool> predicate, AppLanguage defaultLanguage)
        {
            foreach (var language in SupportLanguages)
            {
                if (predicate(language))
                    return language;
            }
            return defaultLanguage;
        }
    }
}
