// Stand-in for BepInEx (IL2CPP), the mod loader: the plugin attributes, BasePlugin, a .cfg in BepInEx's
// text form, the log, and the loader's own job of making and loading a plugin.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here, so a missing dependency never stops a plugin from
        /// loading, unlike BepInEx, which skips a plugin whose dependency is absent.
        /// </summary>
        public BepInDependency(string DependencyGUID, string VersionRange) { }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints "[Level: Source] text" lines.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        private void Write(string level, object data) => Console.WriteLine($"[{level}: {sourceName}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }
        public abstract void Load();
        public virtual bool Unload() => false;
    }

    public static class IL2CPPChainloader
    {
        /// <summary>The loaded plugins' dll paths by GUID.</summary>
        public static readonly Dictionary<string, string> Plugins = new();

        /// <summary>Finds the [BepInPlugin] class in assembly, makes it with its config
        /// (BepInEx/config/GUID.cfg under gameFolder) and its log, and loads it.</summary>
        public static BasePlugin LoadPlugin(Assembly assembly, string gameFolder)
        {
            // Only the first [BepInPlugin] type in the assembly is made here, and First throws
            // when there is none, whereas BepInEx's chainloader loads every plugin type it finds.
            var type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            var info = type.GetCustomAttribute<BepInPlugin>();
            var plugin = (BasePlugin)Activator.CreateInstance(type, true);
            plugin.Config = new ConfigFile(Path.Combine(gameFolder, "BepInEx", "config", info.GUID + ".cfg"));
            plugin.Log = new ManualLogSource(info.Name);
            Plugins[info.GUID] = assembly.Location;
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueList<T>(params T[] acceptableValues) : AcceptableValueBase
    {
        internal override object Clamp(object value) => acceptableValues.Contains((T)value) ? value : acceptableValues[0];
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        internal string Description { get; } = description;
        internal AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    /// <summary>Setting Value saves the file and raises SettingChanged.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigFile File;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                value = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
                if (Equals(_value, value)) return;
                _value = value;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void Load(object value) => _value = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
    }

    /// <summary>A .cfg of "[Section]" headers, "## description" lines and "Key = Value" lines; a
    /// stored value is read back when its entry is bound.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _stored = new();
        private readonly List<ConfigEntryBase> _entries = new();
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value])
                    _stored.TryAdd((section, key.Trim()), value.Trim());
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, File = this };
            entry.Load(defaultValue);
            if (_stored.TryGetValue((section, key), out var text))
                try { entry.Load(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T))); }
                catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { }
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            using var file = new StreamWriter(ConfigFilePath);
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                file.WriteLine($"[{group.Key}]");
                foreach (var entry in group)
                    file.WriteLine($"\n## {entry.Description.Description}\n{entry.Key} = {entry.BoxedValue}");
                file.WriteLine();
            }
        }
    }
}
