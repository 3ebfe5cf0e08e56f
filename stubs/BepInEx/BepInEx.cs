// Stand-in for BepInEx 5 (the mod loader): the plug-in attribute and base class, config files, log sources and a
// chainloader that finds [BepInPlugin] classes in a folder's assemblies and adds each to a new GameObject.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Loads each assembly in the folder that references BepInEx and adds each [BepInPlugin] class it holds
        // to a new GameObject kept across scenes.
        public static List<BaseUnityPlugin> Start(string pluginFolder)
        {
            var plugins = new List<BaseUnityPlugin>();
            string bepInEx = typeof(BepInPlugin).Assembly.GetName().Name;
            foreach (string path in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly assembly;
                try
                {
                    string name = AssemblyName.GetAssemblyName(path).Name;
                    assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
                    if (name != bepInEx && assembly.GetReferencedAssemblies().All(r => r.Name != bepInEx)) continue;
                }
                catch (BadImageFormatException) { continue; }
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin))))
                {
                    // Here each plug-in gets its own GameObject named by its GUID, taken in
                    // file-name order; BepInEx itself puts all plug-ins on one shared manager
                    // object and orders them by their declared dependencies.
                    var host = new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    plugins.Add((BaseUnityPlugin)typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(type).Invoke(host, null));
                }
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string section, key, description;
        internal abstract object Boxed { get; }
        internal abstract object BoxedDefault { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here raises no SettingChanged event and saves nothing, unlike the
        /// ConfigEntry in BepInEx.
        /// </summary>
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
        internal override object Boxed => Value;
        internal override object BoxedDefault => DefaultValue;
    }

    // A .cfg file: [Section] headers and "Key = value" lines; what it held is read when a setting is bound.
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key twice makes a second entry here, whereas BepInEx
        /// returns the entry already bound; this Bind also never writes the file, unlike BepInEx,
        /// which saves on bind by default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { section = section, key = key, description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (stored.TryGetValue((section, key), out string text))
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var group in entries.GroupBy(e => e.section))
            {
                writer.WriteLine("[" + group.Key + "]");
                writer.WriteLine();
                foreach (ConfigEntryBase entry in group)
                {
                    writer.WriteLine("## " + entry.description);
                    writer.WriteLine("# Default value: " + Format(entry.BoxedDefault));
                    writer.WriteLine(entry.key + " = " + Format(entry.Boxed));
                    writer.WriteLine();
                }
            }
        }

        static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
