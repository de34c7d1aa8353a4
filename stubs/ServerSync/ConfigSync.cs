// Small replacement for the missing part of the ServerSync library (ConfigSync,
// CustomSyncedValueBase), compiled into the plug-in with src/ServerSync. Over the game's routed
// RPC, each side sends its version and minimum to a peer that connects, and the server adds the
// values of its synced entries, again to every peer when one of them changes. A client takes the
// server's values while locked; a peer below the other side's minimum is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ServerSync;

[PublicAPI]
internal class ConfigSync
{
    private static readonly List<ConfigSync> configSyncs = new();

    public readonly string Name;
    public string? DisplayName;
    public string? CurrentVersion;
    public string? MinimumRequiredVersion;
    public bool IsLocked;

    private readonly List<OwnConfigEntryBase> allConfigs = new();
    private readonly Dictionary<OwnConfigEntryBase, object> serverValues = new();
    private bool applyingServerValues;

    public ConfigSync(string name)
    {
        Name = name;
        configSyncs.Add(this);
    }

    public static bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();

    private string RpcName => Name + " ConfigSync";

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        SyncedConfigEntry<T> syncedEntry = new(configEntry);
        allConfigs.Add(syncedEntry);
        configEntry.SettingChanged += (_, _) => OnEntryChanged(syncedEntry);
        return syncedEntry;
    }

    private void OnEntryChanged(OwnConfigEntryBase entry)
    {
        if (applyingServerValues || !entry.SynchronizedConfig || ZNet.instance == null)
        {
            return;
        }
        if (IsSourceOfTruth)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                Send(peer.m_uid);
            }
        }
        else if (serverValues.TryGetValue(entry, out object serverValue) && IsLocked)
        {
            // A local change while the server's value is in force is kept as the local value.
            entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
            Apply(entry, serverValue);
        }
    }

    private void Send(long peer)
    {
        ZPackage package = new();
        package.Write(CurrentVersion ?? "");
        package.Write(MinimumRequiredVersion ?? "");
        List<OwnConfigEntryBase> synced = IsSourceOfTruth ? allConfigs.Where(e => e.SynchronizedConfig).ToList() : new();
        package.Write(synced.Count);
        foreach (OwnConfigEntryBase entry in synced)
        {
            package.Write(entry.BaseConfig.Definition.Section);
            package.Write(entry.BaseConfig.Definition.Key);
            package.Write(entry.BaseConfig.GetSerializedValue());
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcName, package);
    }

    private static bool IsBelow(string version, string? minimum)
    {
        return !string.IsNullOrEmpty(minimum) && (!Version.TryParse(version, out Version? own) || own < new Version(minimum));
    }

    private void RPC_ConfigSync(long sender, ZPackage package)
    {
        string version = package.ReadString();
        package.ReadString();
        if (IsBelow(version, MinimumRequiredVersion))
        {
            Debug.LogWarning($"{DisplayName ?? Name}: refused peer {sender} of version {version}; the minimum is {MinimumRequiredVersion}");
            ZNetPeer? peer = ZNet.instance.GetPeer(sender);
            if (IsSourceOfTruth && peer != null)
            {
                ZNet.instance.Disconnect(peer);
            }
            return;
        }
        if (IsSourceOfTruth || !IsLocked)
        {
            return;
        }
        for (int count = package.ReadInt(); count > 0; count--)
        {
            string section = package.ReadString();
            string key = package.ReadString();
            string value = package.ReadString();
            OwnConfigEntryBase? entry = allConfigs.FirstOrDefault(e => e.BaseConfig.Definition.Section == section && e.BaseConfig.Definition.Key == key);
            if (entry == null || !entry.SynchronizedConfig)
            {
                continue;
            }
            entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
            Apply(entry, Convert.ChangeType(value, entry.BaseConfig.SettingType, System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Sets the server's value without writing it into this side's own config file.
    /// </summary>
    private void Apply(OwnConfigEntryBase entry, object serverValue)
    {
        ConfigFile file = entry.BaseConfig.ConfigFile;
        bool save = file.SaveOnConfigSet;
        applyingServerValues = true;
        file.SaveOnConfigSet = false;
        try
        {
            serverValues[entry] = serverValue;
            entry.BaseConfig.BoxedValue = serverValue;
        }
        finally
        {
            file.SaveOnConfigSet = save;
            applyingServerValues = false;
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class RegisterRPCPatch
    {
        [UsedImplicitly]
        private static void Postfix()
        {
            foreach (ConfigSync configSync in configSyncs)
            {
                ZRoutedRpc.instance.Register<ZPackage>(configSync.RpcName, configSync.RPC_ConfigSync);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class SendOnConnectionPatch
    {
        [UsedImplicitly]
        private static void Postfix(ZNetPeer peer)
        {
            foreach (ConfigSync configSync in configSyncs)
            {
                configSync.Send(peer.m_uid);
            }
        }
    }
}

[PublicAPI]
internal abstract class CustomSyncedValueBase
{
    public object? LocalBaseValue;
    public object BoxedValue = null!;

    /// <summary>
    /// Only the server owns the live value.
    /// </summary>
    protected bool localIsOwner => ConfigSync.IsSourceOfTruth;

    /// <summary>
    /// The body is empty, so all four arguments are ignored and the value is never registered with
    /// the ConfigSync. ServerSync's constructor stores the identifier, type and priority and adds
    /// the value to the ConfigSync so that it is synced.
    /// </summary>
    protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
    {
    }
}
