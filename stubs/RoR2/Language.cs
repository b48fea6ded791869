// Stand-in for the game (RoR2.Language): looks up a token's text; an unknown token gives the token itself.
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        internal static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

        public static string GetString(string token) => token != null && Strings.TryGetValue(token, out string text) ? text : token;
    }
}
