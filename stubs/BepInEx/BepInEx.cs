// Plain stand-in for the mod loader BepInEx: the plug-in attribute and base class, Paths, a
// ThreadingHelper that runs queued calls on the game loop's thread, a config file that is really
// written, read and reloaded, and the Chainloader that creates plug-ins.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths {
        /// <summary>
        /// The loader sets this to BepInEx/config; the host may point it anywhere.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin() {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }

    /// <summary>
    /// Runs calls queued from other threads in Update, on the game loop's thread.
    /// </summary>
    public class ThreadingHelper : MonoBehaviour, ISynchronizeInvoke {
        public static ThreadingHelper Instance { get; private set; }
        public static ISynchronizeInvoke SynchronizingObject => Instance;

        private readonly ConcurrentQueue<Action> m_queue = new ConcurrentQueue<Action>();
        private Thread m_mainThread;

        private void Awake() {
            Instance = this;
            m_mainThread = Thread.CurrentThread;
        }

        private void Update() {
            while (m_queue.TryDequeue(out Action action))
                action();
        }

        public bool InvokeRequired => Thread.CurrentThread != m_mainThread;

        public IAsyncResult BeginInvoke(Delegate method, object[] args) {
            var result = new QueuedCall();
            m_queue.Enqueue(() => {
                result.AsyncState = method.DynamicInvoke(args);
                result.Complete();
            });
            return result;
        }

        public object EndInvoke(IAsyncResult result) {
            result.AsyncWaitHandle.WaitOne();
            return result.AsyncState;
        }

        public object Invoke(Delegate method, object[] args) {
            return InvokeRequired ? EndInvoke(BeginInvoke(method, args)) : method.DynamicInvoke(args);
        }

        private class QueuedCall : IAsyncResult {
            private readonly ManualResetEvent m_done = new ManualResetEvent(false);
            public object AsyncState { get; set; }
            public WaitHandle AsyncWaitHandle => m_done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted => m_done.WaitOne(0);
            public void Complete() => m_done.Set();
        }
    }
}

namespace BepInEx.Bootstrap {
    /// <summary>
    /// Creates the loader's manager object and each plug-in of an assembly on it, as BepInEx
    /// does, so that Unity's Awake runs.
    /// </summary>
    public static class Chainloader {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads the plug-ins of the one assembly it is given, in the order GetTypes returns them.
        /// BepInEx's own Chainloader finds plug-ins by scanning its plugins folder and orders them
        /// by their declared dependencies, which this stub never reads.
        /// </summary>
        public static void LoadPlugins(Assembly assembly) {
            if (ManagerObject == null) {
                ManagerObject = new GameObject("BepInEx_Manager");
                ManagerObject.AddComponent<ThreadingHelper>();
            }
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract)) {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null)
                    continue;
                Debug.Log($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
                ManagerObject.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration {
    public class ConfigDefinition : IEquatable<ConfigDefinition> {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    /// <summary>
    /// Holds only the text. BepInEx's ConfigDescription also takes acceptable values and tags, and
    /// its entries clamp assigned values to those acceptable values, which never happens in this
    /// stub.
    /// </summary>
    public class ConfigDescription {
        public string Description { get; }
        public ConfigDescription(string description) {
            Description = description;
        }
    }

    public abstract class ConfigEntryBase {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description) {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value) {
            try {
                // Parses with Convert.ChangeType, which cannot turn a string into an enum.
                // BepInEx's TOML converter also reads enums by name.
                BoxedValue = Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
            } catch (Exception e) when (e is FormatException || e is OverflowException) {
                Debug.LogWarning($"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored: {value}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        private T m_value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) {
            m_value = defaultValue;
        }

        public T Value {
            get => m_value;
            set {
                if (Equals(m_value, value))
                    return;
                m_value = value;
                ConfigFile.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private bool m_reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
            var definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            m_entries[definition] = entry;
            if (m_orphans.Remove(definition, out string stored)) {
                m_reloading = true;
                entry.SetSerializedValue(stored);
                m_reloading = false;
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        internal void OnSettingChanged() {
            if (SaveOnConfigSet && !m_reloading)
                Save();
        }

        /// <summary>
        /// Reads the file again; each bound entry takes the file's value, raising its change.
        /// </summary>
        public void Reload() {
            string section = "";
            m_reloading = true;
            try {
                foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
                    string line = raw.Trim();
                    if (line.StartsWith("#") || line.Length == 0)
                        continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split < 0)
                        continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (m_entries.TryGetValue(definition, out ConfigEntryBase entry))
                        entry.SetSerializedValue(value);
                    else
                        m_orphans[definition] = value;
                }
            } finally {
                m_reloading = false;
            }
        }

        /// <summary>
        /// Writes only sections and entries. BepInEx's Save also puts a header naming the owning
        /// plug-in and its GUID at the top, and lists each entry's acceptable values.
        /// </summary>
        public void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new StringBuilder();
            var all = m_entries.Keys.Concat(m_orphans.Keys);
            foreach (var section in all.GroupBy(d => d.Section).OrderBy(g => g.Key)) {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigDefinition definition in section) {
                    if (m_entries.TryGetValue(definition, out ConfigEntryBase entry)) {
                        if (entry.Description != null)
                            text.AppendLine("## " + entry.Description.Description);
                        text.AppendLine($"# Setting type: {entry.SettingType.Name}");
                        text.AppendLine($"# Default value: {Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture)}");
                        text.AppendLine($"{definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                    } else {
                        text.AppendLine($"{definition.Key} = {m_orphans[definition]}").AppendLine();
                    }
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
