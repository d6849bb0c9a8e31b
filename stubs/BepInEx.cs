// Stand-in for the BepInEx mod loader: plug-in attributes, paths, the loader's plug-in list,
// log sources and config files.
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// The minimum version and flags are dropped here; in BepInEx the attribute keeps them and
        /// the loader checks them.
        /// </summary>
        public BepInDependency(string guid, string minimumVersion) { DependencyGUID = guid; }
        public BepInDependency(string guid, DependencyFlags flags) { DependencyGUID = guid; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "";
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Creates a plug-in on the loader's object, which runs its Awake, and lists it.</summary>
        public static BaseUnityPlugin Load(Type type, GameObject host)
        {
            var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
            PluginInfos[info.Metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)host.AddComponent(type);
            return info.Instance;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Engine.Print("[Info   :" + source + "] " + data);
        public void LogWarning(object data) => Engine.Print("[Warning:" + source + "] " + data);
        public void LogError(object data) => Engine.Print("[Error  :" + source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        internal override object Boxed => value;
        public T Value
        {
            get => value;
            // Every set saves at once, and there is no SettingChanged event, which BepInEx raises
            // when a value changes.
            set { this.value = value; file.Save(); }
        }
    }

    /// <summary>
    /// A config file at its path: Bind takes the value already in the file, Save writes every bound
    /// entry ([Section], ## description, Key = value, invariant culture) and writes nothing while
    /// SaveOnConfigSet is false.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is int eq && eq > 0)
                    stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, while BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (stored.TryGetValue(section + "." + key, out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (Exception) { }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
            entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Lines in the file that no entry binds are lost on save, while BepInEx keeps them as
        /// orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            if (!SaveOnConfigSet) return;
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n");
                foreach (var e in group)
                {
                    string value = e.Boxed is bool b ? (b ? "true" : "false") : Convert.ToString(e.Boxed, CultureInfo.InvariantCulture);
                    text.Append("\n## ").Append(e.Description).Append('\n').Append(e.Key).Append(" = ").Append(value).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
