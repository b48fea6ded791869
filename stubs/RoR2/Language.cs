// Stand-in for the game (RoR2.Language): looks up a token's text; an unknown token gives the token itself.
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        internal static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

        public static string GetString(string token) => token != null && Strings.TryGetValue(token, out string text) ? text : token;

        /// <summary>Texts added for one language (R2API's LanguageAPI.Add with a language), by language name.</summary>
        internal static readonly Dictionary<string, Dictionary<string, string>> LanguageStrings = new Dictionary<string, Dictionary<string, string>>();

        public static string GetString(string token, string language) => token != null && language != null && LanguageStrings.TryGetValue(language, out Dictionary<string, string> strings) && strings.TryGetValue(token, out string text) ? text : token;
    }
}
