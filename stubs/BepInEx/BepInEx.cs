// Stand-in for the BepInEx mod loader: plugin attributes, BaseUnityPlugin, the config file, the
// log source, Paths and the Chainloader that makes the plugins in dependency order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = new System.Version(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public System.Version MinimumVersion { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Roots the BepInEx folder at the path the start chooses.</summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = root;
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo
            {
                Metadata = metadata,
                Instance = this,
                Location = GetType().Assembly.Location,
                Dependencies = GetType().GetCustomAttributes<BepInDependency>().ToList()
            };
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// The loader routine: sorts the plugin classes by their dependencies, skips one whose hard
    /// dependency is missing or older than it names, and adds each to one manager object, listing it
    /// in PluginInfos as it loads.
    /// </summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void Load(params Type[] plugins)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // Two plugin classes with the same GUID make ToDictionary throw here, where BepInEx
            // skips the later one with a warning.
            var byGuid = plugins.ToDictionary(p => p.GetCustomAttribute<BepInPlugin>().GUID);
            var order = new List<Type>();
            var visiting = new HashSet<Type>();
            void Visit(Type plugin)
            {
                if (order.Contains(plugin) || !visiting.Add(plugin))
                {
                    return;
                }
                foreach (BepInDependency dependency in plugin.GetCustomAttributes<BepInDependency>())
                {
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out Type other))
                    {
                        Visit(other);
                    }
                }
                order.Add(plugin);
            }
            foreach (Type plugin in plugins)
            {
                Visit(plugin);
            }
            foreach (Type plugin in order)
            {
                BepInPlugin metadata = plugin.GetCustomAttribute<BepInPlugin>();
                string missing = plugin.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Where(d => !PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo found) ||
                        d.MinimumVersion != null && found.Metadata.Version < d.MinimumVersion)
                    .Select(d => d.DependencyGUID + (d.MinimumVersion != null ? " " + d.MinimumVersion : ""))
                    .FirstOrDefault();
                if (missing != null)
                {
                    Log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it has a missing dependency: " + missing);
                    continue;
                }
                Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                var instance = (BaseUnityPlugin)ManagerObject.AddComponent(plugin);
                PluginInfos[metadata.GUID] = instance.Info;
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        /// <summary>
        /// The new source is not added to Logger.Sources, as it is in BepInEx, because this stub
        /// keeps no list of sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    /// <summary>Writes each line to standard output as "[Level:Source] text".</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>
        /// Writes straight to standard output with no level filter, unlike BepInEx, where the
        /// source raises LogEvent and the registered console and disk listeners decide what is
        /// written.
        /// </summary>
        public void Log(LogLevel level, object data) =>
            Console.Out.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    }


    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// Convert.ToString writes a bool as "True", where BepInEx's TOML converter writes "true".
        /// </summary>
        public string GetSerializedValue() => Convert.ToString(BoxedValue, System.Globalization.CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value)
        {
            try
            {
                // Text that cannot be parsed is dropped silently here, while BepInEx logs a
                // warning naming the setting and the value before ignoring it.
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                    : Convert.ChangeType(value, SettingType, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(_value, clamped))
                {
                    return;
                }
                _value = clamped;
                ConfigFile.OnChanged(this);
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A real .cfg file: "[Section]" headers, "Key = Value" lines and "#" comments.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out string stored))
            {
                _loading = true;
                entry.SetSerializedValue(stored);
                _loading = false;
                _orphans.Remove(definition);
            }
            // Saves after every new bind even when SaveOnConfigSet is false, whereas BepInEx saves
            // here only when it is true.
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        internal void OnChanged(ConfigEntryBase entry)
        {
            if (_loading)
            {
                return;
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        public void Reload()
        {
            string section = "";
            _loading = true;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    _orphans[definition] = value;
                }
            }
            _loading = false;
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in group)
                {
                    lines.Add("## " + entry.Description.Description.Replace("\n", "\n## "));
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + Convert.ToString(entry.DefaultValue, System.Globalization.CultureInfo.InvariantCulture));
                    lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    lines.Add("");
                }
            }
            foreach (var orphan in _orphans)
            {
                lines.Add("[" + orphan.Key.Section + "]");
                lines.Add(orphan.Key.Key + " = " + orphan.Value);
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The mod loader's Harmony build also patches the annotated methods of one class.</summary>
    public static class LoaderHarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        /// <summary>
        /// The ilmanipulator argument is dropped, unlike HarmonyX, which applies it as a further
        /// patch.
        /// </summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator) =>
            harmony.Patch(original, prefix, postfix, transpiler, finalizer);

        public static CodeMatcher AddLabels(this CodeMatcher matcher, params System.Reflection.Emit.Label[] labels) =>
            matcher.AddLabels((IEnumerable<System.Reflection.Emit.Label>)labels);
    }
}
