// Stand-in for R2API's LanguageAPI (mod library not available here): adds token strings to the game's Language tables.
using System;

namespace R2API
{
    public static class LanguageAPI
    {
        // Without a language the string serves every language.
        public static void Add(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("LanguageAPI.Add: empty token");
            RoR2.Language.SetString(null, key, value);
        }
    }
}
