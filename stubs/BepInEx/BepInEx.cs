// Stand-in for the BepInEx loader: the plug-in attribute and base class, Paths, the
// configuration file (sections and "Key = Value" lines) and the Chainloader that finds the
// plug-ins in a folder and starts each on a GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>The game's BepInEx/config folder.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();
        public ConfigFile Config { get; }
        /// <summary>
        /// The folder comes from Paths.ConfigPath at the moment the plug-in component is made, so
        /// that path must be set before the plug-in exists.
        /// </summary>
        protected BaseUnityPlugin() => Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        internal abstract string[] Lines();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile m_file;
        T m_value;
        public T DefaultValue;
        internal ConfigEntry(ConfigFile file, T value) { m_file = file; m_value = value; }
        public T Value { get => m_value; set { m_value = value; m_file.Save(); } }

        internal override string[] Lines() => new[] { "", "## " + Description, "# Setting type: " + typeof(T).Name,
            "# Default value: " + Convert.ToString(DefaultValue, CultureInfo.InvariantCulture), Key + " = " + Convert.ToString(m_value, CultureInfo.InvariantCulture) };
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        /// <summary>
        /// saveOnInit is ignored here, so a missing file is first written by Bind. BepInEx's
        /// ConfigFile writes a missing file at construction when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    m_read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>The value in the file wins over the default when it can be read as a T.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (m_read.TryGetValue(section + "." + key, out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            m_entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in m_entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group) lines.AddRange(e.Lines());
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>Points Paths at the game folder, then starts every plug-in class of the DLLs in pluginDir.</summary>
        public static void Start(string gameRoot, string pluginDir)
        {
            Paths.ConfigPath = Path.Combine(gameRoot, "BepInEx", "config");
            var manager = new GameObject("BepInEx_Manager");
            foreach (var dll in Directory.GetFiles(pluginDir, "*.dll"))
            {
                Type[] types;
                try { types = Assembly.Load(AssemblyName.GetAssemblyName(dll)).GetTypes(); }
                catch (Exception) { continue; }
                foreach (var t in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin))))
                {
                    Debug.Log("[Chainloader] loading " + t.GetCustomAttribute<BepInPlugin>().Name);
                    Plugins.Add((BaseUnityPlugin)manager.AddComponent(t));
                }
            }
        }
    }
}
