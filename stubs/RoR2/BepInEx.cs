// Stand-in of BepInEx, the mod loader that hosts the plug-in: the plug-in attribute and base class,
// its log source, and its plain-text config files ([Section], "## description", "Key = value").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        /// <summary>
        /// The guid and version are dropped here, while BepInEx keeps both on the attribute.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { Name = name; }

        public string Name { get; }
    }

    public static class Paths {
        /// <summary>
        /// This is settable here, while in BepInEx the setter is private and the folder lies under
        /// the game's BepInEx install.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        protected BaseUnityPlugin() {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // The file is named after the plug-in's Name here, whereas BepInEx names it after the
            // plug-in's GUID.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.Name + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogDebug(object data) { Log("Debug", data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        void Log(string level, object data) { Console.WriteLine($"[{level,-7}:{sourceName}] {data}"); }
    }
}

namespace BepInEx.Configuration {
    public class ConfigFile {
        readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path) {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path)) {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    fileValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding the same section and key again adds a second entry here, while BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) {
            var value = fileValues.TryGetValue(section + "\n" + key, out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            var entry = new ConfigEntry<T>(this, section, key, value, configDescription);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only each description and value is written here, while BepInEx also writes a header and
        /// each setting's type, default value and acceptable range.
        /// </summary>
        public void Save() {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section)) {
                text.AppendLine($"[{section.Key}]");
                foreach (var e in section) {
                    text.AppendLine().AppendLine("## " + e.Description.Description);
                    text.AppendLine($"{e.Key} = {Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)}");
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description) {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T value, ConfigDescription description)
            : base(configFile, section, key, description) {
            this.value = Clamped(value);
        }

        public event EventHandler SettingChanged;

        public T Value {
            get { return value; }
            set {
                value = Clamped(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        T Clamped(T value) {
            return Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public override object BoxedValue {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigDescription {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        readonly T min, max;

        /// <summary>
        /// There is no check here, while BepInEx throws when the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) {
            var v = (T)value;
            if (v.CompareTo(min) < 0) return min;
            return v.CompareTo(max) > 0 ? max : v;
        }
    }
}
