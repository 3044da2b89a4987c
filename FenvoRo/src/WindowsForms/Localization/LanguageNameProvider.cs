using System;
using System.Collections.Generic;
using System.Globalization;

namespace FenvoRo.WindowsForms.Localization
{
    /// <summary>
    /// Turns a language, named by a member of the application's language enum (English,
    /// French, ...), into the culture its texts are looked up in.
    /// </summary>
    public class LanguageNameProvider
    {
        private static readonly Dictionary<string, string> s_cultures = new Dictionary<string, string>
        {
            { "English", "en-GB" }, { "French", "fr-FR" }, { "Dutch", "nl-NL" }, { "German", "de-DE" },
            { "Spanish", "es-ES" }, { "Portuguese", "pt-PT" }, { "Polish", "pl-PL" }, { "Italian", "it-IT" },
            { "Chinese", "zh-CN" }, { "Russian", "ru-RU" }
        };

        public CultureInfo CreateCulture(Enum language)
        {
            string name;
            if (!s_cultures.TryGetValue(language.ToString(), out name))
            {
                return CultureInfo.InvariantCulture;
            }
            return new CultureInfo(name);
        }
    }
}
