// One world a test process: the plug-in is loaded once (its patches and managers are static) and
// the tests run one at a time. Each test builds on its own site, far from the others.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CalvoTo;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestWorld {
    public static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "skyla-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Two wards saved with the world: one of radius 10 by SavedCreator, one with a NaN radius.
    /// </summary>
    public const long SavedCreator = 7001L;
    public static ZDOID SavedWard, SavedNaNWard;
    private static long s_nextPlayerID = 9000L;
    private static float s_nextSite;

    static TestWorld() {
        Host.LoadPlugin(ConfigPath);
        ZDOMan.instance = new ZDOMan();
        int prefab = Skyla.s_prefabName.GetStableHashCode();
        ZDO saved = ZDOMan.instance.CreateNewZDO(new Vector3(-5000f, 0f, 0f), prefab);
        saved.Set("creator", SavedCreator);
        saved.Set("SkylaRadius", 10f);
        ZDO broken = ZDOMan.instance.CreateNewZDO(new Vector3(-6000f, 0f, 0f), prefab);
        broken.Set("creator", SavedCreator + 1);
        broken.Set("SkylaRadius", float.NaN);
        (SavedWard, SavedNaNWard) = (saved.m_uid, broken.m_uid);
        var world = new MemoryStream();
        ZDOMan.instance.Save(new BinaryWriter(world));
        Host.StartWorld(world.ToArray(), 1000L, "Host");
    }

    /// <summary>
    /// Starts the world, once: the static constructor runs on first use.
    /// </summary>
    public static void Start() { }

    /// <summary>
    /// A place 1 km from every other test's.
    /// </summary>
    public static Vector3 NewSite() => new Vector3(s_nextSite += 1000f, 0f, 0f);

    /// <summary>
    /// A new player spawns there and becomes the local player, asking the server for its info.
    /// </summary>
    public static Player NewLocalPlayer(Vector3 position, string name = "Sigrid") {
        Player player = Host.SpawnPlayer(++s_nextPlayerID, name, position);
        player.SetLocalPlayer();
        player.OnSpawned();
        return player;
    }

    public static Player NewPlayer(Vector3 position, string name = "Ulf") => Host.SpawnPlayer(++s_nextPlayerID, name, position);

    /// <summary>
    /// As the game builds a piece: an instance of the ward prefab, then its creator.
    /// </summary>
    public static Skyla PlaceWard(Player creator, Vector3 position) {
        GameObject ward = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(Skyla.s_prefabName), position, Quaternion.identity);
        ward.GetComponent<Piece>().SetCreator(creator.GetPlayerID());
        return ward.GetComponent<Skyla>();
    }

    /// <summary>
    /// A new local player and a ward of theirs, on a new site.
    /// </summary>
    public static Skyla NewWard(out Player owner, out Vector3 site, string ownerName = "Sigrid") {
        site = NewSite();
        owner = NewLocalPlayer(site, ownerName);
        return PlaceWard(owner, site);
    }

    public static T Spawn<T>(Vector3 position) where T : Component {
        var go = new GameObject(typeof(T).Name);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        return go.AddComponent<T>();
    }

    public static bool WaitFor(Func<bool> condition, double seconds = 10.0) {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end) {
            PlayerLoop.Step(0.02f);
            Thread.Sleep(20);
        }
        return condition();
    }

    public static string LastMessage() => MessageHud.instance.m_messages.Count > 0 ? MessageHud.instance.m_messages[^1] : "";

    public static float Area(float radius) => (float)Math.PI * radius * radius;

    public static int CountInstances(string prefabName) {
        return Resources.FindObjectsOfTypeAll(typeof(ZNetView)).Count(v => v.name == prefabName + "(Clone)");
    }

    /// <summary>
    /// A node of the setup window, by its path under the canvas.
    /// </summary>
    public static T Gui<T>(string path) where T : Component {
        Transform root = Resources.FindObjectsOfTypeAll(typeof(Transform)).Cast<Transform>()
            .Single(t => t.gameObject.name == "SkylaGUI(Clone)");
        return root.Find("AegisRoot/AegisCanvas/" + path).GetComponent<T>();
    }

    public static ItemDrop.ItemData GiveChime(Player player, Skyla.ChimeType type) {
        ItemDrop.ItemData item = PerkConfig.s_chimePrefabMap[type].GetComponent<ItemDrop>().m_itemData.Clone();
        player.GetInventory().AddItem(item);
        return item;
    }
}
