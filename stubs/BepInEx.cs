// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin with its Logger and
// Config, the config file with its entries and ranges, and the log source. Only what src/ calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

        /// <summary>
        /// The version is dropped in this stub, unlike BepInEx, which parses it into a Version
        /// property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored here, whereas BepInEx uses it to limit which game process
        /// loads the plug-in.
        /// </summary>
        public BepInProcess(string processName) { }
    }

    public abstract class BaseUnityPlugin
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // The loader names the log source and the config file after the class's BepInPlugin.
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // "[Section]" and "Key = Value" lines of the file, as text until an entry is bound.
        private readonly Dictionary<(string, string), string> _loaded = new Dictionary<(string, string), string>();

        /// <summary>
        /// This stub only reads the file and never writes it, unlike BepInEx, which saves bound
        /// entries with their defaults.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#"))
                    _loaded[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(defaultValue, description.AcceptableValues);
            if (_loaded.TryGetValue((section, key), out string text))
            {
                // A value that does not parse keeps the default.
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException) { }
            }
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase _acceptable;
        private T _value;

        internal ConfigEntry(T defaultValue, AcceptableValueBase acceptable)
        {
            _acceptable = acceptable;
            Value = defaultValue;
        }

        // Every value, loaded or set, is clamped into the description's range.
        public T Value
        {
            get => _value;
            set => _value = _acceptable == null ? value : (T)_acceptable.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        /// <summary>
        /// There is no min-below-max check here, unlike BepInEx, which throws on such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level}: {SourceName}] {data}");
        }
    }
}
