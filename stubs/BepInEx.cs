// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), which no package
// registry serves. Plain where it only hosts the plug-in; the config file, the keyboard shortcuts and the
// log do their real work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        /// The version argument is dropped and has no property here, unlike BepInEx, whose
        /// attribute keeps it as Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is dropped here, so nothing limits which process may load the plug-in,
        /// unlike BepInEx, which loads it only in a matching process.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The config goes to BepInEx/config/GUID.cfg under the working folder, the game folder.</summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", info.GUID + ".cfg")));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Each line goes straight to standard output here; BepInEx instead hands log events to its
        /// listeners, such as its console and its log file.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plain text file: [Section] headers, then per entry its ## description, its acceptable values and
    /// Key = value, in the order of binding, numbers in the invariant culture.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new();
        private Dictionary<string, string> values;
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath)
        {
            path = configPath;
            values = Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var bound = entries.Find(entry => entry.Section == section && entry.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var created = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(created);
            LoadSaved(created);
            // The file is saved on every new binding even while SaveOnConfigSet is off, unlike
            // BepInEx, which saves on bind only while it is on.
            Save();
            return created;
        }

        /// <summary>Reads the file again and sets every bound entry from it.</summary>
        public void Reload()
        {
            values = Read();
            foreach (var entry in entries) LoadSaved(entry);
        }

        /// <summary>Sets the entry from the value the file holds for it, if any.</summary>
        private void LoadSaved(ConfigEntryBase entry)
        {
            if (values.TryGetValue(entry.Section + "\n" + entry.Key, out var text)) entry.Load(text);
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (var entry in section)
                {
                    text.Append("\n## ").Append(entry.Description.Description).Append('\n');
                    if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.Text).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        private Dictionary<string, string> Read()
        {
            var read = new Dictionary<string, string>();
            if (!File.Exists(path)) return read;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && split > 0) read[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
            return read;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description) { Section = section; Key = key; Description = description; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract string Text { get; }
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description)
        {
            this.file = file;
            value = Bounded(defaultValue);
        }

        /// <summary>Bounded by the acceptable values; a change raises SettingChanged and saves while SaveOnConfigSet.</summary>
        public T Value
        {
            get => value;
            set
            {
                value = Bounded(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        internal override string Text => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>A value that does not parse leaves the entry as it is.</summary>
        internal override void Load(string text)
        {
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
            catch (OverflowException) { }
        }

        private T Bounded(T candidate) => Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum that is not below the maximum is accepted here, unlike BepInEx, which throws
        /// an ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        internal override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string ToDescriptionString() => FormattableString.Invariant($"# Range: {MinValue} to {MaxValue}");
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// An empty list is accepted here, unlike BepInEx, which throws an ArgumentException for
        /// it.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        /// <summary>A value that is not in the list becomes the first.</summary>
        internal override object Clamp(object value) => Array.IndexOf(AcceptableValues, (T)value) >= 0 ? value : AcceptableValues[0];
        internal override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public readonly struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new(KeyCode.None);

        private readonly KeyCode mainKey;
        private readonly KeyCode[] modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { this.mainKey = mainKey; this.modifiers = modifiers; }

        /// <summary>The main key went down in this frame while every modifier is held; Empty is never down.</summary>
        public bool IsDown() => mainKey != KeyCode.None && Input.GetKeyDown(mainKey) && modifiers.All(Input.GetKey);
    }
}
