using System;
using System.Collections.Generic;
using System.IO;

namespace Vwp19Control
{
    /// <summary>
    /// What the program remembers between runs: text values by key, kept in a file in the user's
    /// application-data folder, one "key=value" line each. Every Set writes the file at once.
    /// </summary>
    public sealed class Settings
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Vwp19Control", "settings.txt");

        public Settings()
        {
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }

        public string Get(string key, string fallback)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : fallback;
        }

        public int GetInt(string key, int fallback)
        {
            int value;
            return int.TryParse(Get(key, null), out value) ? value : fallback;
        }

        public void Set(string key, string value)
        {
            // A line break would split the entry, so it is stored as a space.
            values[key] = (value ?? "").Replace('\r', ' ').Replace('\n', ' ');
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in values) lines.Add(pair.Key + "=" + pair.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines.ToArray());
        }
    }
}
