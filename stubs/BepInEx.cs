// A plain stand-in for BepInEx, the loader that creates the plug-in inside the game: its
// attributes, the plug-in base class with its logger and config file, and the one member of
// the Harmony that it ships (HarmonyX) that Lib.Harmony lacks.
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
        /// <summary>
        /// The version argument is dropped in this stub, unlike BepInEx, which keeps it as the
        /// attribute's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored in this stub, so no dependency is checked, unlike BepInEx, which
        /// keeps it as DependencyGUID.
        /// </summary>
        public BepInDependency(string dependencyGuid)
        {
        }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>Made with the plug-in's component, as BepInEx makes it: the config file is named after the GUID.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName,10}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
    }

    public class ConfigDescription
    {
        /// <summary>
        /// Acceptable values and tags are ignored in this stub, unlike BepInEx, which keeps them on
        /// the description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }

        public string Key { get; protected set; }

        public ConfigDescription Description { get; protected set; }

        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T value, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Value = value;
            Description = description;
        }

        /// <summary>
        /// Setting the value neither saves the file nor raises SettingChanged in this stub, unlike
        /// BepInEx.
        /// </summary>
        public T Value { get; set; }

        public override object BoxedValue => Value;
    }

    /// <summary>
    /// The settings file: a value is read from it when it holds the key, and it is written again
    /// with every bound setting under its section, so a person can change one there.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) read[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (read.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // A value that can't be read keeps the default, as BepInEx does.
                }
            }
            // A key bound twice is added again in this stub, while BepInEx gives back the entry it
            // already holds.
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("## " + entry.Description.Description);
                    string value = entry.BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
                    lines.Add(entry.Key + " = " + value);
                    lines.Add("");
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes only this instance's patches.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
