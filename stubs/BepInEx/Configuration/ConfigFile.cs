// Stand-in for BepInEx (configuration): a .cfg file read on load and written back in BepInEx's plain format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _loading;

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Nothing checks that T can be written and read. BepInEx's Bind throws ArgumentException
        /// for a type it has no converter for.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            ConfigEntryBase found = _entries.FirstOrDefault(e => e.Definition.Equals(def));
            if (found != null)
            {
                return (ConfigEntry<T>)found;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphans.TryGetValue(def, out string text))
            {
                _orphans.Remove(def);
                _loading = true;
                entry.SetSerializedValue(text);
                _loading = false;
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public void Reload()
        {
            _loading = true;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0)
                    {
                        continue;
                    }
                    ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Definition.Equals(def));
                    if (entry != null)
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        _orphans[def] = value;
                    }
                }
            }
            finally
            {
                _loading = false;
            }
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                sb.AppendLine();
            }
            IEnumerable<string> sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description))
                    {
                        foreach (string line in entry.Description.Description.Replace("\r", "").Split('\n'))
                        {
                            sb.AppendLine("## " + line);
                        }
                    }
                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + Write(entry.DefaultValue, entry.SettingType));
                    if (entry.Description.AcceptableValues != null)
                    {
                        sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    sb.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    sb.AppendLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(o => o.Key.Section == section))
                {
                    sb.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    sb.AppendLine();
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnEntryChanged()
        {
            if (SaveOnConfigSet && !_loading)
            {
                Save();
            }
        }

        internal static string Write(object value, Type type)
        {
            if (value == null)
            {
                return "";
            }
            if (type == typeof(string))
            {
                // Only backslash, newline, carriage return and tab are escaped in this stub.
                // BepInEx also escapes quotes, apostrophes and other control characters such as
                // the null character.
                return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(KeyboardShortcut))
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            // Types that BepInEx converts itself, such as Unity's Color or Vector3, fall through
            // to Convert here. They are written with ToString and fail to parse when read back.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string))
            {
                // Every backslash escape is undone here. BepInEx leaves a value that looks like a
                // Windows drive path unescaped.
                return Unescape(text);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Unescape(string text)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
