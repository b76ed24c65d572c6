// Stand-in for BepInEx, the plug-in loader: the plug-in base class and attributes, a console
// log source, an .ini-style config file with bound, range-checked entries, and the table of
// loaded plug-ins. Only the members that the mod calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>What the loader knows of one loaded plug-in.</summary>
    public class PluginInfo { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; } public string MinimumVersion { get; }
        public BepInDependency(string guid, string minimumVersion = null) { DependencyGUID = guid; MinimumVersion = minimumVersion; }
    }

    /// <summary>A plug-in: the loader adds it to a GameObject, which gives it its log and its config file (Paths.ConfigPath/GUID.cfg).</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // A class without a BepInPlugin attribute falls back to its type name for its log and
            // config file here, while BepInEx refuses to create such a plug-in.
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }
    }

    public static class Paths
    {
        /// <summary>Where config files go; the host may point it elsewhere.</summary>
        public static string ConfigPath = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }
}
namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        /// <summary>
        /// Writes straight to the console, while BepInEx's log source hands each message to the
        /// registered log listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}
namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; } public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        /// <summary>
        /// Setting a value clamps it but does not write the file, while BepInEx by default saves
        /// the file on each change.
        /// </summary>
        public T Value { get => value; set => this.value = (T)(Description?.AcceptableValues?.Clamp(value) ?? value); }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Settings in sections of "key = value" lines; a value already in the file wins over the default, and each bind writes the file back.</summary>
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<string, string> stored = new();
        public string ConfigFilePath { get; }
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            string section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('=')) stored[section + "." + line[..line.IndexOf('=')].Trim()] = line[(line.IndexOf('=') + 1)..].Trim();
                }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description };
            // A stored value that Convert.ChangeType cannot read, such as an enum name, throws
            // here, while BepInEx logs a warning and keeps the default.
            entry.Value = stored.TryGetValue(section + "." + key, out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            entries.Add(entry);
            Save();
            return entry;
        }
        /// <summary>
        /// Keys in the file that no bind has claimed are dropped when saving, while BepInEx writes
        /// them back.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group) { lines.Add("# " + e.Description?.Description); lines.Add(e.Key + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)); }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
namespace BepInEx.Bootstrap
{
    /// <summary>The loader's table of loaded plug-ins, keyed by plug-in id.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}
