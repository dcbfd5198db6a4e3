/*
 * Parses INI-style text into a map from section name to key/value pairs, reading the stream line
 * by line.
 */
namespace ElraLor.LiveSync.Revit
{
    public class IniFileParser
    {
        public Dictionary<string, Dictionary<string, string>> ReadIniFile(Stream stream)
        {
            using StreamReader reader = new StreamReader(stream);
            Dictionary<string, Dictionary<string, string>> settings = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> currentSection = null;

            while (reader.ReadLine() is {} l)
            {
                if (string.IsNullOrWhiteSpace(l))
                    continue;

                // A repeated header reopens the same section dictionary, so its keys merge; lines
                // before the first header are ignored.
                if (l.StartsWith("[") && l.EndsWith("]"))
                {
                    string sectionName = l.Substring(1, l.Length - 2);

                    if (!settings.TryGetValue(sectionName, out Dictionary<string, string> existingSection))
                    {
                        existingSection = new Dictionary<string, string>();
                        settings[sectionName] = existingSection;
                    }

                    currentSection = existingSection;
                }
                else if (currentSection != null)
                {
                    // Splits only at the first '=', so "a=b=c" gives key "a" and value "b=c";
                    // lines without '=' are dropped, a later duplicate key overwrites, and nothing
                    // is trimmed.
                    string[] keyValue = l.Split(new char[] { '=' }, 2);
                    if (keyValue.Length == 2)
                        currentSection[keyValue[0]] = keyValue[1];
                }
            }

            return settings;
        }
    }
}
