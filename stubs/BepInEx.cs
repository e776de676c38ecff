// Stand-in for BepInEx, the mod loader (not the real one): the plugin attribute and base class,
// a logger that writes to the console, a settings file read from BepInEx/config/<GUID>.cfg under
// the game folder, the loader's paths and its list of loaded plugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>Set by whoever loads the plugins (the example host).</summary>
        public static string GameRootPath { get; set; } = ".";
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>Loads a plugin as the loader does: listed under its GUID, then its component added so that Awake runs.</summary>
        public static T Load<T>(UnityEngine.GameObject manager) where T : BaseUnityPlugin, new()
        {
            var info = new PluginInfo { Metadata = typeof(T).GetCustomAttribute<BepInPlugin>() };
            PluginInfos[info.Metadata.GUID] = info;
            var plugin = manager.AddComponent<T>();
            info.Instance = plugin;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>Lines "[Section]" and "Key = Value"; '#' starts a comment. Written with the defaults when missing.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly List<string> written = new List<string>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Split('#')[0].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Trim('[', ']');
                else if (line.Contains("=")) values[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call builds a fresh entry, while BepInEx returns the entry already bound under
            // the same section and key.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            // Text that Convert.ChangeType can't read as T throws here, while BepInEx logs a
            // warning and keeps the default value.
            if (values.TryGetValue(section + "." + key, out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            else if (values.Count == 0)
            {
                // Entries are written out only while the file gave no values, so a key absent from
                // an existing file is never added to it; BepInEx saves every bound entry to the
                // file.
                written.Add($"[{section}]\n# {description}\n{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}\n");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, string.Join("\n", written));
            }
            return entry;
        }
    }
}
