// Stand-in for the host toolkit's translations (Torrimex.Toolkit.LanguageTranslation.LT): the text
// of a key from the string table below, which holds the one key the library asks for.
using System.Collections.Generic;

namespace Torrimex.Toolkit.LanguageTranslation
{
    public static class LT
    {
        private static readonly Dictionary<string, string> StringTable = new Dictionary<string, string>
        {
            { "USBCameraDefaultSettingsError", "The default capture settings cannot be changed." }
        };

        /// <summary>
        /// Gives the key itself when the table has no text for it.
        /// </summary>
        public static string Get(string key)
        {
            string text;
            return StringTable.TryGetValue(key, out text) ? text : key;
        }
    }
}
