// Stand-in for the loader config file: Bind reads "key = value" under [Section] in the .cfg, or writes the default there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), object> entries = new();

        public ConfigFile(string configPath)
        {
            path = configPath;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var bound))
            {
                return (ConfigEntry<T>)bound;
            }
            // This stub rereads the file on every Bind, whereas BepInEx reads it once when the
            // config file is created.
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            var entry = new ConfigEntry<T> { Value = defaultValue };
            string current = null;
            int sectionEnd = -1;
            bool found = false;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (current == section && !line.StartsWith('#') && line.IndexOf('=') is var eq and > 0
                         && line.Substring(0, eq).Trim() == key)
                {
                    found = true;
                    try
                    {
                        entry.Value = (T)Convert.ChangeType(line.Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        // An unreadable value keeps the default, as the loader does.
                    }
                }
                if (current == section && line.Length > 0)
                {
                    sectionEnd = i + 1;
                }
            }
            if (!found)
            {
                var text = defaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
                // Only the description and the key line are written here; BepInEx also writes
                // setting-type and default-value comment lines.
                var added = new List<string> { "", "## " + description, key + " = " + text };
                if (sectionEnd < 0)
                {
                    if (lines.Count > 0)
                    {
                        added.Insert(0, "");
                    }
                    added.Insert(added.Count - 3, "[" + section + "]");
                    sectionEnd = lines.Count;
                }
                lines.InsertRange(sectionEnd, added);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines);
            }
            entries[(section, key)] = entry;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry()
        {
        }

        /// <summary>
        /// Setting Value here only changes the field, unlike BepInEx, which raises a change event
        /// and saves the file.
        /// </summary>
        public T Value { get; set; }
    }
}
