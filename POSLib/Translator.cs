using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace POSLib
{
    /// <summary>
    /// Translates the program's text keys through one flat JSON file per language, lang\&lt;code&gt;.json
    /// under the install folder. An unknown key gives the key back.
    /// </summary>
    public static class Translator
    {
        private static Dictionary<string, string> texts = new Dictionary<string, string>();

        /// <summary>
        /// Takes a language ("es") or a culture name ("es-ES"); a language with no file falls back
        /// to English.
        /// </summary>
        public static void SetLanguage(string langOrCulture)
        {
            string lang = String.IsNullOrEmpty(langOrCulture) ? "en" : langOrCulture.Split('-')[0].ToLower();
            string file = PosUtils.GetInstallDir() + "lang\\" + lang + ".json";
            if (!File.Exists(file))
            {
                file = PosUtils.GetInstallDir() + "lang\\en.json";
            }
            texts = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }

        public static string Translate(string key)
        {
            string text;
            if (key != null && texts.TryGetValue(key, out text))
            {
                return text;
            }
            return key;
        }
    }
}
