// Stand-in for the game's language tables: English only, looked up by token.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RoR2
{
    public class Language
    {
        private static readonly Language english = new Language("en");

        public readonly string name;

        public Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        private Language(string name)
        {
            this.name = name;
        }

        static Language()
        {
            // Only this one English string exists in this stub; the game loads its tables from
            // language files.
            english.stringsByToken["TRIAL_THUNDER_MESSAGE"] = "<style=cEvent>You hear thunder rumbling...</style>";
        }

        public static Language FindLanguageByName(string name)
        {
            return name == english.name ? english : null;
        }

        // An unknown token comes back as itself.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetLocalizedStringByToken(string token)
        {
            return token != null && english.stringsByToken.TryGetValue(token, out string text) ? text : token;
        }
    }
}
