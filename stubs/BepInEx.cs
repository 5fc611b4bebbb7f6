// Stand-in for BepInEx 5, the mod loader that hosts the plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub, while BepInEx keeps it as the attribute's
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine("[{0,-7}:{1}] {2}", level, sourceName, data);
    }
}

namespace BepInEx.Configuration
{
    // a plugin's settings, kept in its file as [Section] lines and Key = Value lines
    public class ConfigFile
    {
        private readonly string path;
        // by section and key: the text read from the file, or the entry bound to it
        private readonly Dictionary<Tuple<string, string>, object> values = new Dictionary<Tuple<string, string>, object>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("["))
                {
                    section = text.Trim('[', ']');
                }
                else if (equals > 0)
                {
                    values[Tuple.Create(section, text.Substring(0, equals).Trim())] = text.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// In this stub the description is ignored and a repeated Bind of the same section and key
        /// makes a new entry, whereas BepInEx keeps the description for the file and returns the
        /// entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            Tuple<string, string> name = Tuple.Create(section, key);
            object text;
            values.TryGetValue(name, out text);
            ConfigEntry<T> entry = new ConfigEntry<T>(this);
            values[name] = entry;
            entry.Value = text is string ? (T)Convert.ChangeType(text, typeof(T)) : defaultValue;
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            object found;
            values.TryGetValue(Tuple.Create(section, key), out found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        /// <summary>
        /// Writes only section and key lines, without the description and default-value comments
        /// that BepInEx writes.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, values.GroupBy(v => v.Key.Item1).SelectMany(section =>
                new[] { "[" + section.Key + "]" }.Concat(section.Select(v => v.Key.Item2 + " = " + v.Value))));
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private T current;

        internal ConfigEntry(ConfigFile file)
        {
            this.file = file;
        }

        public T Value
        {
            get { return current; }
            set
            {
                current = value;
                file.Save();
            }
        }

        public override string ToString() => current.ToString();
    }
}
