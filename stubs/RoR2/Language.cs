// Stand-in for RoR2's Language (game not available here): token -> text tables per language, fed by R2API LanguageAPI.
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        // Tables keyed by language name; the "" table holds strings added for every language.
        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();

        public readonly string name;
        Language(string name) { this.name = name; }

        public static string currentLanguageName { get; set; } = "en";
        public static Language currentLanguage => FindLanguageByName(currentLanguageName);

        public static Language FindLanguageByName(string languageName)
        {
            if (string.IsNullOrEmpty(languageName)) return null;
            if (!languages.TryGetValue(languageName, out var l)) languages[languageName] = l = new Language(languageName);
            return l;
        }

        // Language-specific text first, then text added for all languages, then the token itself.
        public string GetLocalizedStringByToken(string token)
        {
            if (token == null) return "";
            if (tables.TryGetValue(name, out var t) && t.TryGetValue(token, out var s)) return s;
            if (tables.TryGetValue("", out t) && t.TryGetValue(token, out s)) return s;
            return token;
        }

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);

        internal static void SetString(string language, string token, string text)
        {
            language = language ?? "";
            if (!tables.TryGetValue(language, out var t)) tables[language] = t = new Dictionary<string, string>();
            t[token] = text;
        }
    }
}
