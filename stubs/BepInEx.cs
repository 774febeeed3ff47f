// Stand-in for BepInEx, the plug-in loader: plug-in attributes, BaseUnityPlugin with its
// config file and log, a chainloader that loads plug-in types the way BepInEx loads its
// plugins folder, and a config file written and read as plain [Section] / Key = value text.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type PluginType { get; set; }
    }

    public static class Paths
    {
        /// <summary>Where each plug-in's config file goes: BepInEx/config under the working folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A subclass without BepInPlugin fails here with a NullReferenceException, whereas
            // BepInEx throws an InvalidOperationException naming the missing attribute.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The plug-in classes of an assembly: those carrying a BepInPlugin attribute.</summary>
        public static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            return assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null);
        }

        /// <summary>Fills PluginInfos from the attributes, then puts an instance of each plug-in
        /// on one manager GameObject, dependencies first. A plug-in whose GUID is already loaded,
        /// or whose hard dependency is missing, is skipped with a log line.</summary>
        public static GameObject Start(IEnumerable<Type> pluginTypes)
        {
            var log = new ManualLogSource("BepInEx");
            var pending = new List<PluginInfo>();
            foreach (Type type in pluginTypes)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (PluginInfos.ContainsKey(metadata.GUID) || pending.Any(p => p.Metadata.GUID == metadata.GUID))
                {
                    log.LogWarning("Skipping [" + metadata.Name + "] because a plugin with its GUID is already loaded.");
                    continue;
                }
                pending.Add(new PluginInfo { Metadata = metadata, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(), PluginType = type });
            }
            var manager = new GameObject("BepInEx_Manager");
            while (pending.Count > 0)
            {
                PluginInfo next = pending.FirstOrDefault(p => p.Dependencies.All(d => !pending.Any(o => o.Metadata.GUID == d.DependencyGUID)));
                next = next ?? pending[0];
                pending.Remove(next);
                BepInDependency missing = next.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                    && !PluginInfos.ContainsKey(d.DependencyGUID) && !Provided.Contains(d.DependencyGUID));
                if (missing != null)
                {
                    log.LogError("Could not load [" + next.Metadata.Name + "] because it has a missing dependency: " + missing.DependencyGUID);
                    continue;
                }
                PluginInfos[next.Metadata.GUID] = next;
                log.LogInfo("Loading [" + next.Metadata.Name + " " + next.Metadata.Version + "]");
                next.Instance = (BaseUnityPlugin)manager.AddComponent(next.PluginType);
            }
            return manager;
        }

        // Jotunn is a plug-in of its own in the game; here it is part of the stand-ins.
        private static readonly string[] Provided = { "com.jotunn.jotunn" };
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    /// <summary>Prints each line as BepInEx's console does: level and source, then the text.</summary>
    public sealed class ManualLogSource
    {
        private static readonly object s_gate = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            lock (s_gate) System.Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }

        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }
}

namespace BepInEx.Configuration
{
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

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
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
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() { return "# Acceptable value range: From " + MinValue + " to " + MaxValue; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);
        }

        public override string ToString()
        {
            // A shortcut with no main key prints as None here, whereas BepInEx prints Not set.
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            // Text that does not parse, including an empty string, throws here, and Bind then
            // keeps the default. BepInEx instead logs an error and returns an empty shortcut, and
            // it splits on more separators than +.
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract object DefaultBoxed { get; }
        internal abstract object Boxed { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            m_value = Clamp(defaultValue);
        }

        public T DefaultValue { get; }
        internal override object DefaultBoxed { get { return DefaultValue; } }
        internal override object Boxed { get { return m_value; } set { m_value = Clamp((T)value); } }

        /// <summary>Setting a value clamps it to the acceptable range and saves the file.</summary>
        public T Value
        {
            get { return m_value; }
            set
            {
                // Unlike BepInEx, this saves on every set, even when the value is unchanged, and
                // raises no SettingChanged event.
                m_value = Clamp(value);
                ConfigFile.Save();
            }
        }

        private T Clamp(T value)
        {
            AcceptableValueBase range = Description?.AcceptableValues;
            return range == null ? value : (T)range.Clamp(value);
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // Values read from the file, by "Section\nKey", including keys no one has bound yet.
        private readonly Dictionary<string, string> m_saved = new Dictionary<string, string>();
        private readonly BepInPlugin m_owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            // saveOnInit is ignored, so a missing file is first written by Bind or Save. BepInEx
            // writes it here when saveOnInit is true.
            if (File.Exists(configPath)) Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>A value already in the file wins over the default. The file is saved with the
        /// new key in it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (ConfigEntryBase existing in m_entries)
            {
                if (existing.Section == section && existing.Key == key) return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (m_saved.TryGetValue(section + "\n" + key, out string raw))
            {
                try { entry.Boxed = Parse(raw, typeof(T)); }
                catch (Exception) { /* An unreadable value keeps the default, as BepInEx does. */ }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (m_owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                text.AppendLine("## Plugin GUID: " + m_owner.GUID);
            }
            // Only bound entries are written, so keys read from the file but not yet bound drop
            // out of it on save. m_saved still holds them for a later Bind. BepInEx writes such
            // orphaned entries back.
            foreach (string section in m_entries.Select(e => e.Section).Distinct())
            {
                text.AppendLine().AppendLine("[" + section + "]");
                foreach (ConfigEntryBase entry in m_entries.Where(e => e.Section == section))
                {
                    text.AppendLine();
                    if (!string.IsNullOrEmpty(entry.Description?.Description)) text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                    text.AppendLine("# Setting type: " + entry.DefaultBoxed.GetType().Name);
                    text.AppendLine("# Default value: " + Format(entry.DefaultBoxed));
                    if (entry.Description?.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(entry.Key + " = " + Format(entry.Boxed));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) m_saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        private static object Parse(string raw, Type type)
        {
            if (type == typeof(string)) return raw;
            if (type == typeof(bool)) return bool.Parse(raw);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(raw);
            return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
        }
    }
}
