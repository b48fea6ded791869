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
    }
}
