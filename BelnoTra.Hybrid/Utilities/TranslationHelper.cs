/*
 * Global key-to-caption table, with lookups that fall back to a default caption.
 */
using System.Collections.Generic;

namespace BelnoTra.Hybrid.Utilities
{
    public static class TranslationHelper
    {
        public static Dictionary<string, string> Translations { get; set; } = new Dictionary<string, string>();

        public static string GetCaption(string key, string defaultCaption)
        {
            // A null table or a missing key gives defaultCaption; a null key makes TryGetValue
            // throw.
            return Translations != null && Translations.TryGetValue(key, out var caption) ? caption : defaultCaption;
        }
    }
}
