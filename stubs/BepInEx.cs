// Stand-in for the BepInEx loader's plug-in API (BaseUnityPlugin, its attributes, logging and
// configuration), written from HearthSort's calls.
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
        public string DependencyGUID { get; }
    }

    /// <summary>Reads its own [BepInPlugin] to name its log and configuration.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level: source] message" lines to standard output.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        private void Log(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; Tags = tags; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    /// <summary>Every value set is clamped by the description's acceptable values.</summary>
    public sealed class ConfigEntry<T>
    {
        private T value;
        internal ConfigEntry(T defaultValue, ConfigDescription description) { Description = description; Value = defaultValue; }
        public ConfigDescription Description { get; }
        public T Value { get => value; set => this.value = Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value; }
    }

    public sealed class ConfigFile
    {
        /// <summary>
        /// Ignores section and key and reads no file, so each call returns a fresh entry at its
        /// default; BepInEx loads the saved value from the plug-in's configuration file and returns
        /// the existing entry when the same key is bound again.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => new(defaultValue, configDescription);
    }
}
