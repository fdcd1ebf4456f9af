// Stand-in for the BepInEx 5 loader's plugin base, configuration and logging, not BepInEx itself:
// a plugin gets a config file at BepInEx/config/<GUID>.cfg under the working directory, read at
// Bind and written at Bind and on every change, and a log source that prints to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version is dropped here, unlike BepInEx, which keeps it on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            // The path is relative to the working directory, where BepInEx uses its own config
            // folder under the game.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = Logging.Logger.CreateLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> fileValues = new();
        private readonly List<ConfigEntryBase> entries = new();

        /// <summary>
        /// Reads the values already in the file; each is applied when its entry is bound.
        /// </summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (!File.Exists(ConfigFilePath)) return;
            string section = string.Empty;
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(line => line.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    fileValues[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each Bind adds a new entry, even for a key already bound, whereas BepInEx hands back
            // the existing entry for the same section and key.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            // Listed before the file's value is applied, since applying it saves the file too.
            entries.Add(entry);
            if (fileValues.TryGetValue(section + "." + key, out string text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine("## " + entry.Description.Description);
                    text.AppendLine("# Default value: " + Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine("# " + entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{entry.Key} = {Serialize(entry.BoxedValue)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Serialize(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return value is bool ? text.ToLowerInvariant() : text;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, object defaultValue,
            ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public object DefaultValue { get; }

        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// A value that does not parse as the entry's type is ignored, so the entry keeps its
        /// current value.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = Convert.ChangeType(value, DefaultValue.GetType(), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue,
            ConfigDescription description) : base(configFile, section, key, defaultValue, description)
        {
            typedValue = defaultValue;
        }

        public event EventHandler SettingChanged;

        /// <summary>
        /// Clamped to the description's acceptable values; the file is written and SettingChanged
        /// raised only when the value changes.
        /// </summary>
        public T Value
        {
            get => typedValue;
            set
            {
                T clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(typedValue, clamped)) return;
                typedValue = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that min is at most max, unlike BepInEx, which throws when min is greater than
        /// max.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString()
        {
            return $"Acceptable value range: From {ConfigFile.Serialize(MinValue)} to {ConfigFile.Serialize(MaxValue)}";
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogDebug(object data) => Log("Debug", data);

        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console, where BepInEx passes the message to its registered log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
