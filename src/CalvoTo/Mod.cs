/*
 * Plugin entry point: on Awake it registers configuration, locks the synchronised config, starts a
 * watcher on the config folder and applies all Harmony patches. The watcher reloads the config
 * file when any file under the config path changes, but only on a server. SyncedConfig binds an
 * entry and registers it with configSync so it is marked for synchronisation.
 */
using BepInEx;
using HarmonyLib;
using ServerSync;
using CalvoTo.GUI;
using UnityEngine;
using BepInEx.Configuration;
using System.IO;

namespace CalvoTo
{
    [BepInPlugin(ModGuid, ModName, ModVer)]
    public class Mod : BaseUnityPlugin
    {
        public const string ModGuid = "Lorbeto.Skyla";
        private const string AuthorName = "Lorbeto";
        private const string ModName = "Skyla";
        private const string ModVer = "0.5.5";
        
        Harmony _harmony;
        FileSystemWatcher _watcher;

        private readonly ConfigSync configSync = new(ModName)
            { DisplayName = ModName, CurrentVersion = ModVer, MinimumRequiredVersion = ModVer };
        void Awake()
        {
            SkylaConfig.SetupConfig(this);
            configSync.IsLocked = true;

            SetupWatcher();
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();
        }

        private void SetupWatcher()
        {
            FileSystemWatcher watcher = _watcher = new(Paths.ConfigPath);
            watcher.Changed += ReadConfigValues;
            watcher.Created += ReadConfigValues;
            watcher.Renamed += ReadConfigValues;
            watcher.IncludeSubdirectories = true;
            // Raises the watcher events through BepInEx's synchronising object rather than on the
            // watcher's own thread.
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            watcher.EnableRaisingEvents = true;
        }
        
        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            // Clients and the main menu skip the reload, so on a client only the server decides
            // the config values.
            if(ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            if(!File.Exists(Config.ConfigFilePath)) return; 
            Config.Reload();
        }

        public ConfigEntry<T> SyncedConfig<T>(string group, string name, T defaultVal, string desc)
        {
            // The returned entry is the local BepInEx entry; the synced wrapper is kept only
            // inside configSync.
            ConfigEntry<T> configEntry = Config.Bind(group, name, defaultVal, new ConfigDescription(desc));

            SyncedConfigEntry<T> syncedConfig = configSync.AddConfigEntry(configEntry);
            syncedConfig.SynchronizedConfig = true;

            return configEntry;
        }
    }
}
