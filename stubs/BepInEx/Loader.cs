// Stand-in for the BepInEx mod loader: plugin attributes, plugin base class, config file, log source,
// and a loader that creates a plugin as the loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored in this stub, unlike BepInEx, which records the GUID and
        /// flags and uses them to order plugins or skip those missing a hard dependency.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public sealed class PluginInfo { public BaseUnityPlugin Instance; }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        // The folder the host chooses for the plugins' .cfg files.
        public static string ConfigPath = ".";

        // Loads a plugin type as the loader does: a GameObject, the plugin component (Awake runs), its info registered.
        public static BaseUnityPlugin Load(Type type)
        {
            var id = type.GetCustomAttribute<BepInPlugin>().GUID;
            var holder = new GameObject(id);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var info = new PluginInfo();
            PluginInfos[id] = info;
            info.Instance = (BaseUnityPlugin)holder.AddComponent(type);
            return info.Instance;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here neither raises an event nor writes the file, unlike BepInEx, whose
        /// entries raise SettingChanged and by default save the config on each change; this stub
        /// writes only on Save.
        /// </summary>
        public T Value { get; set; }
        internal string Section, Key, Description;
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<Func<string>> lines = new List<Func<string>>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && equals > 0) saved[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (saved.TryGetValue(section + "." + key, out var text)) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            lines.Add(() => "[" + entry.Section + "]\n## " + entry.Description + "\n" + entry.Key + " = " + Convert.ToString(entry.Value, CultureInfo.InvariantCulture) + "\n");
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, string.Join("\n", lines.ConvertAll(line => line())));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + source + "] " + data); }
    }
}

namespace HarmonyLib
{
    // The one member of the loader's Harmony that Lib.Harmony lacks.
    public static class HarmonySelf
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
