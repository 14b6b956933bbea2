// Stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap, BepInEx.Logging):
// plugin attributes, the plugin base class with its logger and config file, and a chainloader that a
// host uses to load plugin assemblies.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    /// <summary>
    /// ConfigPath is a writable field here that starts at a config folder under the working
    /// directory, unlike BepInEx, where the loader sets it to the config folder in its own
    /// directory.
    /// </summary>
    public static class Paths
    {
        /// <summary>The folder that plugin config files are written to; the host sets it.</summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every [BepInPlugin] class of an assembly file, as the loader does at start.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath) => LoadPlugins(Assembly.LoadFrom(assemblyPath));

        /// <summary>
        /// BepInDependency attributes are not read, so plugins load in the order GetTypes gives and
        /// none is skipped for a missing hard dependency, unlike the BepInEx chainloader, which
        /// sorts plugins by their dependencies and skips those lacking a hard one.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly) => assembly.GetTypes()
            .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
            .Select(LoadPlugin).ToList();

        /// <summary>Registers the plugin, then makes a GameObject and adds the plugin to it, so its Awake runs.</summary>
        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            var host = new GameObject(meta.GUID);
            info.Instance = (BaseUnityPlugin)host.AddComponent(type);
            return info.Instance;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Nothing checks that the minimum is below the maximum, unlike BepInEx, which throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string Describe() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        /// <summary>
        /// Setting Value here neither raises a change event nor saves the file, unlike BepInEx,
        /// where by default each set writes the config file.
        /// </summary>
        public T Value
        {
            get => value;
            // A value outside the acceptable range is kept within it.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A plugin's settings file. Values come from the file where it has them; the file is written
    /// back with every bound entry, so a user edits it and starts again.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly BepInPlugin owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    stored[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry and writes the key twice to
        /// the file, unlike BepInEx, which hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.Value = defaultValue;
            if (stored.TryGetValue(section + "." + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var file = new StreamWriter(ConfigFilePath);
            file.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
            file.WriteLine($"## Plugin GUID: {owner.GUID}");
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                file.WriteLine();
                file.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase e in section)
                {
                    file.WriteLine();
                    file.WriteLine("## " + e.Description.Description);
                    file.WriteLine("# Default value: " + Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) file.WriteLine(e.Description.AcceptableValues.Describe());
                    file.WriteLine($"{e.Key} = {Write(e.BoxedValue)}");
                }
            }
        }
    }
}
