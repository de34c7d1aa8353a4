// Plain stand-in for the game's (Valheim's) own assembly: characters and players, items and the
// inventory, ObjectDB, the game's own prefabs (loaded from the text bundle "valheim" beside this
// file), and the small helpers the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Stands in for the game's classes within one process. The shared objects (MessageHud, ObjectDB,
/// GameCamera) set their static instance in Awake, so until then a lookup finds null and a player's
/// message is dropped. ObjectDB keys the bundle's item prefabs by the stable name hash, the same
/// hash its lookup applies. A player's message goes through MessageHud, which localizes $tokens
/// from a fixed word table.
/// </summary>
public static class StringExtensionMethods {
    /// <summary>
    /// A hash that is the same in every run (string.GetHashCode is not).
    /// </summary>
    public static int GetStableHashCode(this string str) {
        unchecked {
            int hash = 5381;
            foreach (char c in str)
                hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public static class Utils {
    public static float DistanceXZ(Vector3 v0, Vector3 v1) {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return (float)Math.Sqrt(x * x + z * z);
    }
}

/// <summary>
/// The game's own prefabs (the guard stone, the hammer and its piece table, ...).
/// </summary>
public static class GameAssets {
    private static GameObject[] s_prefabs;

    public static GameObject[] Prefabs => s_prefabs ??= AssetBundle.LoadFromStream(
        Assembly.GetExecutingAssembly().GetManifestResourceStream("valheim")).LoadAllAssets<GameObject>();
}

public class Localization {
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string> {
        { "KEY_Use", "E" },
        { "piece_workbench", "Workbench" },
        { "msg_removed", "Removed" },
    };

    /// <summary>
    /// Replaces each $token that has a translation.
    /// </summary>
    public string Localize(string text) {
        return Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public interface Hoverable {
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable {
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class MessageHud : MonoBehaviour {
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    /// <summary>
    /// The text is localized, kept in m_messages and logged, not drawn on screen as the game's HUD
    /// draws it.
    /// </summary>
    public void ShowMessage(MessageType type, string text) {
        text = Localization.instance.Localize(text);
        m_messages.Add(text);
        Debug.Log($"Message ({type}): {text}");
    }
}

public class GameCamera : Behaviour {
    public static GameCamera instance;
    private void Awake() => instance = this;
}

public class PlayerController : Behaviour { }

public class ItemDrop : MonoBehaviour {
    [Serializable]
    public class SharedData {
        public string m_name = "";
        public PieceTable m_buildPieces;
    }

    [Serializable]
    public class ItemData {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    private void Awake() {
        if (m_itemData.m_dropPrefab == null)
            m_itemData.m_dropPrefab = gameObject;
    }
}

public class Recipe : ScriptableObject {
    public ItemDrop m_item;
}

public class ObjectDB : MonoBehaviour {
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake() {
        instance = this;
        m_items.AddRange(GameAssets.Prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
}

public class Inventory {
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Any amount joins the first item of the same name, with no grid slots and no stack limit,
    /// unlike the game's inventory, which has a fixed grid and caps each stack at the item's
    /// maximum stack size.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) {
        ItemDrop.ItemData stack = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name);
        if (stack != null)
            stack.m_stack += item.m_stack;
        else
            m_inventory.Add(item);
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true) {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList()) {
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0)
                m_inventory.Remove(item);
        }
    }
}

public class Character : MonoBehaviour {
    public virtual bool IsPlayer() => false;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0) { }
}

public class Humanoid : Character {
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Takes an item from the ground into the inventory.
    /// </summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true) {
        // autoequip and autoPickupDelay are ignored and the item is always taken, unlike the game,
        // which refuses the pickup when the inventory has no room for it.
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null)
            return false;
        m_inventory.AddItem(drop.m_itemData.Clone());
        ZNetScene.instance.Destroy(go);
        return true;
    }

    public void ShowRemovedMessage(ItemDrop.ItemData item, int amount) {
        Message(MessageHud.MessageType.TopLeft, $"$msg_removed {item.m_shared.m_name}", amount);
    }
}

public class Player : Humanoid {
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private long m_playerID;
    private string m_playerName = "";
    public bool m_godMode;
    public float m_autoPickupRange = 2f;
    public GameObject m_placementGhost;
    public PieceTable m_buildPieces;

    private void Awake() => s_players.Add(this);
    private void OnDestroy() => s_players.Remove(this);

    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p.m_playerID == playerID);
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }
    public void SetLocalPlayer() => m_localPlayer = this;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override bool IsPlayer() => true;
    public bool InGodMode() => m_godMode;
    public bool InPlaceMode() => m_buildPieces != null;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0) {
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, amount > 1 ? $"{msg} x{amount}" : msg);
    }

    public void OnSpawned() => Debug.Log($"Player {m_playerName} spawned");

    public void OnRespawn() => Debug.Log($"Player {m_playerName} respawned");

    /// <summary>
    /// Builds the piece where the placement ghost stands; the player is its creator.
    /// </summary>
    public bool PlacePiece(Piece piece) {
        Transform ghost = m_placementGhost.transform;
        GameObject built = UnityEngine.Object.Instantiate(piece.gameObject, ghost.position, ghost.rotation);
        built.GetComponent<Piece>().SetCreator(GetPlayerID());
        return true;
    }

    public bool CheckCanRemovePiece(Piece piece) => piece.m_canBeRemoved;

    /// <summary>
    /// Picks up the items in range that allow it.
    /// </summary>
    public void AutoPickup(float dt) {
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            if (drop.m_autoPickup && Vector3.Distance(drop.transform.position, transform.position) < m_autoPickupRange)
                Pickup(drop.gameObject);
    }
}

public class HitData {
    public float m_damage;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage;
    public void ApplyModifier(float multiplier) => m_damage *= multiplier;
}

public class Attack {
    public Humanoid m_character;

    /// <summary>
    /// A tool's hit on the ground spawns its terrain effect there.
    /// </summary>
    public GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab) {
        return UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.identity);
    }
}
