using System;
using System.Collections.Generic;
using System.IO;

namespace PELDEBEX.Client.Language
{
    /// <summary>The texts of the program, read from the KEY=Text lines of Strings.txt beside it.</summary>
    public static class LanguageService
    {
        private static Dictionary<string, string> s_strings;

        /// <summary>The text of the key; a key that is missing comes back as itself.</summary>
        public static string GetString(string key)
        {
            if (s_strings == null)
            {
                var strings = new Dictionary<string, string>();
                foreach (var line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Strings.txt")))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                        strings[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
                s_strings = strings;
            }
            string text;
            return s_strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
