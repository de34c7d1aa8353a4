// Plain stand-in for the game's (Valheim's) pieces and interactable objects: each method that the
// plug-in patches exists once and does its plain work (an interaction returns true, damage lowers
// health, a terrain edit clears the cached support of the structures linked to it).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Piece : MonoBehaviour {
    [Serializable]
    public class Requirement {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public int m_comfort;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
    [NonSerialized] public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void SetCreator(long uid) {
        if (m_nview.IsOwner())
            m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : 0L;

    /// <summary>
    /// A torn-down piece gives back what it was built from.
    /// </summary>
    public void DropResources() {
        foreach (Requirement requirement in m_resources)
            for (int i = 0; i < requirement.m_amount; i++)
                UnityEngine.Object.Instantiate(requirement.m_resItem.gameObject, transform.position + Vector3.up, Quaternion.identity);
    }
}

public class PieceTable : MonoBehaviour {
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CircleProjector : MonoBehaviour {
    public float m_radius = 5f;
}

public class ZSFX : MonoBehaviour {
    public void Play() => GetComponent<AudioSource>()?.Play();
}

public class EffectList {
    [Serializable]
    public class EffectData {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// This stub ignores parent, scale and variant and makes every entry at the given pose, while
    /// the game's EffectList uses them to filter, attach and scale its entries.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) {
        return m_effectPrefabs.Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
    }
}

public class Heightmap : MonoBehaviour {
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_width = 64f;
    public Action m_clearConnectedWearNTearCache;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) {
        return s_heightmaps.FirstOrDefault(h => Math.Abs(point.x - h.transform.position.x) <= h.m_width / 2f
            && Math.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);
    }

    /// <summary>
    /// The terrain here was changed: the structures linked to it check their support again.
    /// </summary>
    public void Poke(bool delayed) => m_clearConnectedWearNTearCache?.Invoke();
}

public class TerrainOp : MonoBehaviour {
    private void Awake() => Heightmap.FindHeightmap(transform.position)?.Poke(false);
}

public class TerrainModifier : MonoBehaviour { }

public class WearNTear : MonoBehaviour {
    public float m_health = 100f;
    /// <summary>
    /// Rain wears a structure once it has been wet this long.
    /// </summary>
    public float m_rainWearDelay = 60f;
    public float m_rainTimer;
    [NonSerialized] public Heightmap m_connectedHeightMap;
    [NonSerialized] public bool m_supportCached;

    private void Awake() => m_rainTimer = Time.time;

    private void Start() {
        m_connectedHeightMap = Heightmap.FindHeightmap(transform.position);
        if (m_connectedHeightMap != null)
            m_connectedHeightMap.m_clearConnectedWearNTearCache += ClearCachedSupport;
    }

    private void Update() {
        UpdateWear();
        UpdateSupport();
    }

    /// <summary>
    /// Here rain wears any piece once the delay passes, while in the game a roof shields a piece
    /// from rain wear, and that wear stops at half health.
    /// </summary>
    public void UpdateWear() {
        if (EnvMan.instance == null || !EnvMan.instance.IsWet())
            m_rainTimer = Time.time;
        else if (Time.time - m_rainTimer > m_rainWearDelay)
            m_health -= Time.deltaTime;
    }

    public void UpdateSupport() {
        m_supportCached = true;
    }

    public void ClearCachedSupport() => m_supportCached = false;

    public void RPC_Damage(long sender, HitData hit) {
        m_health -= hit.GetTotalDamage();
    }
}

public class Destructible : MonoBehaviour {
    public float m_health = 10f;
    public void RPC_Damage(long sender, HitData hit) => m_health -= hit.GetTotalDamage();
}

public class RandomFlyingBird : MonoBehaviour { }

public class MineRock : MonoBehaviour {
    public float m_health = 100f;
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex) => m_health -= hit.GetTotalDamage();
}

public class MineRock5 : MonoBehaviour {
    public float m_health = 100f;
    public void RPC_Damage(long sender, HitData hit) => m_health -= hit.GetTotalDamage();
}

public class TreeBase : MonoBehaviour {
    public float m_health = 100f;
    public void RPC_Damage(long sender, HitData hit) => m_health -= hit.GetTotalDamage();
    /// <summary>
    /// Plays the grow animation of a young tree; nothing to show here.
    /// </summary>
    public void Grow() { }
}

public class Door : MonoBehaviour {
    public bool m_open;
    /// <summary>
    /// This stub toggles the door on every call, held or not, and returns true, while the game's
    /// Door ignores a held press and keeps a player without access to a ward's area out.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) {
        m_open = !m_open;
        return true;
    }
}

public class Container : MonoBehaviour {
    /// <summary>
    /// Here the container returns true for anyone, while the game's Container refuses to open for a
    /// player without access to a guarding ward.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => true;
}

public class TombStone : MonoBehaviour { }

public class Sign : MonoBehaviour {
    public bool Interact(Humanoid character, bool hold, bool alt) => true;
}

public class Switch : MonoBehaviour { }

public class ItemStand : MonoBehaviour {
    public ItemDrop.ItemData m_item;

    public bool Interact(Humanoid user, bool hold, bool alt) => true;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
        m_item = item;
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        return true;
    }
}

public class ArmorStand : MonoBehaviour {
    public ItemDrop.ItemData m_item;

    public bool UseItem(Switch caller, Humanoid user, ItemDrop.ItemData item) {
        m_item = item;
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        return true;
    }
}

public class Fermenter : MonoBehaviour {
    public bool Interact(Humanoid user, bool hold, bool alt) => true;
}

public class Beehive : MonoBehaviour {
    public bool Interact(Humanoid character, bool repeat, bool alt) => true;
}

public class TeleportWorld : MonoBehaviour {
    public bool Interact(Humanoid human, bool hold, bool alt) => true;
}

public class Ship : MonoBehaviour { }

public class ShipControlls : MonoBehaviour {
    public Ship m_ship;
    public bool Interact(Humanoid character, bool repeat, bool alt) => true;
}

public class Vagon : MonoBehaviour {
    public bool Interact(Humanoid character, bool hold, bool alt) => true;
}

public class Location : MonoBehaviour {
    public static List<Location> m_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => m_allLocations.Add(this);
    private void OnDestroy() => m_allLocations.Remove(this);
}
