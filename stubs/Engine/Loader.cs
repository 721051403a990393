// Stand-in for the plug-in loader (its attributes, BasePlugin, logging and config file).
// It cannot be had here; PluginLoader does the loader's part: it creates a plug-in with its
// Log and Config and calls Load.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BepInEx
{
    /// <summary>
    /// Plug-in attributes, logging to the console, an in-memory config and a loader that builds and
    /// starts one plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags) { DependencyGUID = guid; Flags = flags; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string processName) => ProcessName = processName;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        private T _value;
        public string Description { get; }
        public event EventHandler SettingChanged;
        internal ConfigEntry(T value, string description) { _value = value; Description = description; }
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    // Kept in memory: one entry per section and key, found again by a second Bind.
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var found)) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(defaultValue, description);
            _entries[(section, key)] = entry;
            return entry;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public BepInEx.Logging.ManualLogSource Log { get; internal set; }
        public BepInEx.Configuration.ConfigFile Config { get; internal set; }
        public abstract void Load();
    }

    public static class PluginLoader
    {
        // As the loader does: the plug-in gets a log named after it and its config, then Load.
        public static T Load<T>() where T : BasePlugin, new()
        {
            // This stub never checks BepInDependency or BepInProcess, unlike BepInEx, which does
            // not load a plug-in whose hard dependency is missing or whose process does not match.
            var info = typeof(T).GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(typeof(T) + " has no BepInPlugin attribute");
            var plugin = new T
            {
                Log = new BepInEx.Logging.ManualLogSource(info.Name),
                Config = new BepInEx.Configuration.ConfigFile(),
            };
            plugin.Load();
            return plugin;
        }
    }
}
