// Replacement for a modding library (R2API.LanguageAPI): registers token texts so the game's
// Language.GetString returns them.
namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value)
        {
            RoR2.Language.Strings[key] = value;
        }

        public static void Add(string key, string value, string language)
        {
            if (!RoR2.Language.LanguageStrings.TryGetValue(language, out var strings)) RoR2.Language.LanguageStrings[language] = strings = new System.Collections.Generic.Dictionary<string, string>();
            strings[key] = value;
        }
    }
}
