// Stand-in for BepInEx, written for this project: the plug-in attributes, BaseUnityPlugin, a Chainloader that
// loads a plug-in type as BepInEx does (its own GameObject, Awake, PluginInfos from the attributes), a
// ConfigFile that binds entries from and saves them to <config path>/<GUID>.cfg and raises SettingChanged, and
// a ManualLogSource that prints its lines.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version string that doesn't parse throws here; BepInEx catches that and leaves
            // Version null.
            this.Version = new System.Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
        public string IncompatibilityGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = ConfigFile.For(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads a plug-in as BepInEx does: its own GameObject, the component's Awake, its entry in PluginInfos.</summary>
        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            // Each plug-in gets its own GameObject here, while BepInEx 5 adds every plug-in as a
            // component of one shared manager object.
            var host = new GameObject(type.Name);
            UnityEngine.Object.DontDestroyOnLoad(host);
            var plugin = (BaseUnityPlugin)host.AddComponent(type);
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        /// <summary>Where every source's lines go; the host points it at its log.</summary>
        internal static Action<string> Sink = Console.WriteLine;

        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Sink($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are not checked here; BepInEx throws an ArgumentException when minValue is
        /// not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        public object DefaultValue { get; internal set; }
        public event EventHandler SettingChanged;

        internal void Changed()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            File.Save();
        }

        internal string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal object Parse(string text) =>
            SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
            : SettingType == typeof(string) ? text
            : TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public override Type SettingType => typeof(T);

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(clamped, _value)) return;
                _value = clamped;
                Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void Load(T value) => _value = value;
    }

    public class ConfigFile
    {
        private static readonly Dictionary<string, ConfigFile> Files = new Dictionary<string, ConfigFile>();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        /// <summary>A plug-in loaded again in the same process gets the file it had, with the entries it bound.</summary>
        internal static ConfigFile For(string path) => Files.TryGetValue(path, out ConfigFile f) ? f : Files[path] = new ConfigFile(path);

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!System.IO.File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                    _read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }
        public IEnumerable<ConfigEntryBase> Entries => _entries.Values;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any T is accepted here, while BepInEx throws an ArgumentException for a type its
            // TOML converter can't handle.
            if (_entries.TryGetValue((section, key), out ConfigEntryBase have)) return (ConfigEntry<T>)have;
            var entry = new ConfigEntry<T>
            {
                File = this, Section = section, Key = key, DefaultValue = defaultValue,
                Description = configDescription ?? new ConfigDescription("")
            };
            T value = defaultValue;
            if (_read.TryGetValue((section, key), out string text))
                try
                {
                    value = (T)entry.Parse(text);
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            entry.Load(entry.Description.AcceptableValues != null ? (T)entry.Description.AcceptableValues.Clamp(value) : value);
            _entries[(section, key)] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.Values.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    text.AppendLine("## " + e.Description.Description);
                    text.AppendLine($"# Setting type: {e.SettingType.Name}");
                    text.AppendLine($"# Default value: {e.Text(e.DefaultValue)}");
                    if (e.Description.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    if (e.SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    text.AppendLine($"{e.Key} = {e.Text(e.BoxedValue)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
