// The host's part, as the loader and the game do it: BepInEx loads the plug-in, then a world
// starts on a server with a local player. The tests start their world the same way.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host {
    public static void LoadPlugin(string configPath) {
        Paths.ConfigPath = configPath;
        Directory.CreateDirectory(configPath);
        Chainloader.LoadPlugins(typeof(CalvoTo.Mod).Assembly);
    }

    /// <summary>
    /// ZNet awakes, ZNetScene and ObjectDB awake, ZDOMan loads the saved world, and the local
    /// player spawns.
    /// </summary>
    public static Player StartWorld(byte[] savedWorld, long playerID, string playerName) {
        var netScene = new GameObject("_NetScene");
        netScene.AddComponent<ZNet>();
        netScene.AddComponent<ZNetScene>();
        netScene.AddComponent<ObjectDB>();
        var gameMain = new GameObject("_GameMain");
        gameMain.AddComponent<GameCamera>();
        gameMain.AddComponent<EnvMan>();
        gameMain.AddComponent<MessageHud>();
        using (var reader = new BinaryReader(new MemoryStream(savedWorld)))
            ZDOMan.instance.Load(reader, 0);
        Player player = SpawnPlayer(playerID, playerName, Vector3.zero);
        player.SetLocalPlayer();
        player.OnSpawned();
        return player;
    }

    public static Player SpawnPlayer(long playerID, string playerName, Vector3 position) {
        var go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        player.SetPlayerID(playerID, playerName);
        return player;
    }
}
