// Stand-in for BepInEx 5's configuration: ConfigFile.Bind reads and writes a plain .cfg file per plugin GUID; AcceptableValueRange clamps; KeyboardShortcut is read from the keyboard stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); public abstract string ToDescriptionString(); }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue"); MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }
    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; } public string Key { get; protected set; } public ConfigDescription Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file; private T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) { this.file = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description; value = Clamp(defaultValue); }
        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
        /// <summary>Setting a value clamps it and saves the file.</summary>
        public T Value { get => value; set { this.value = Clamp(value); file.Save(); } }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath; string section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim(); int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && eq > 0) stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            if (saveOnInit) Save();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>A value in the file that does not parse is replaced by the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description ?? new ConfigDescription(""));
            // Binding a section and key that are already bound adds a second entry, which Save
            // then writes twice; BepInEx instead returns the existing entry.
            entries.Add(entry); string raw;
            try { if (stored.TryGetValue(section + "\n" + key, out raw)) { entry.Value = (T)Read(raw, typeof(T)); return entry; } } catch (Exception ex) when (ex is FormatException || ex is ArgumentException) { }
            Save(); return entry;
        }
        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        private static object Read(string s, Type type) => type == typeof(KeyboardShortcut) ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), s, true)) : type.IsEnum ? Enum.Parse(type, s, true) : Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
        public void Save()
        {
            var sb = new StringBuilder();
            // Only bound entries are written, so keys read from the file but never bound are lost
            // on the next save; BepInEx keeps such orphaned entries and writes them back.
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n");
                foreach (var e in group)
                {
                    sb.Append("\n## ").Append(e.Description.Description).Append("\n# Setting type: ").Append(e.DefaultValue.GetType().Name).Append("\n# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Write(e.BoxedValue)).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }
    }
}
