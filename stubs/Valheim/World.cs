// Plain stand-in for the game's (Valheim's) world systems: fire, cooking, smelting, plants and
// pickables, the environment, comfort and spawners. Timed work runs on the game clock
// (ZNet.GetTime) through the game loop, as in the game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class GameTime {
    /// <summary>
    /// Seconds of game time since the time kept under this key, which becomes now.
    /// </summary>
    internal static float Elapsed(ZDO zdo, string key) {
        DateTime now = ZNet.instance.GetTime();
        double dt = (now - new DateTime(zdo.GetLong(key, now.Ticks))).TotalSeconds;
        zdo.Set(key, now.Ticks);
        return (float)dt;
    }
}

public class Fireplace : MonoBehaviour {
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
    [NonSerialized] public ZNetView m_nview;

    private void Awake() {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateFireplace", 0f, 2f);
    }

    /// <summary>
    /// Burns fuel for the game time since the last update.
    /// </summary>
    public void UpdateFireplace() {
        if (!m_nview.IsOwner())
            return;
        ZDO zdo = m_nview.GetZDO();
        float dt = GameTime.Elapsed(zdo, "lastTime");
        zdo.Set("fuel", Math.Max(0f, zdo.GetFloat("fuel", 0f) - dt / m_secPerFuel));
    }
}

public class CookingStation : MonoBehaviour {
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public class ItemConversion {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public int m_slotCount = 1;
    public float m_secPerFuel = 5000f;
    [NonSerialized] public ZNetView m_nview;

    private void Awake() {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateCooking", 0f, 1f);
    }

    /// <summary>
    /// Cooks each slot for the game time since the last update: done after the cook time, burnt
    /// after twice that.
    /// </summary>
    public void UpdateCooking() {
        if (!m_nview.IsOwner())
            return;
        float dt = GameTime.Elapsed(m_nview.GetZDO(), "StartTime");
        UpdateFuel(dt);
        // This stub cooks whether or not a fire burns, while in the game a cooking station cooks
        // only over a lit fire.
        for (int slot = 0; slot < m_slotCount; slot++) {
            GetSlot(slot, out string itemName, out float cookedTime, out Status status);
            ItemConversion conversion = GetItemConversion(itemName);
            if (conversion == null)
                continue;
            cookedTime += dt;
            if (status == Status.Done && cookedTime > conversion.m_cookTime * 2f)
                SetSlot(slot, m_overCookedItem.gameObject.name, cookedTime, Status.Burnt);
            else if (status == Status.NotDone && cookedTime > conversion.m_cookTime)
                SetSlot(slot, conversion.m_to.gameObject.name, cookedTime, Status.Done);
            else
                SetSlot(slot, itemName, cookedTime, status);
        }
    }

    public void UpdateFuel(float dt) {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("fuel", Math.Max(0f, zdo.GetFloat("fuel", 0f) - dt / m_secPerFuel));
    }

    public ItemConversion GetItemConversion(string itemName) {
        return m_conversion.FirstOrDefault(c => c.m_from.gameObject.name == itemName || c.m_to.gameObject.name == itemName);
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status) {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat("slot" + slot, 0f);
        status = (Status)zdo.GetInt("slotstatus" + slot, 0);
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status) {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
    }
}

public class Smelter : MonoBehaviour {
    [Serializable]
    public class ItemConversion {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_produceEffects = new EffectList();
    public Transform m_outputPoint;
    [NonSerialized] public ZNetView m_nview;

    private void Awake() {
        m_nview = GetComponent<ZNetView>();
        if (m_outputPoint == null)
            m_outputPoint = transform;
    }

    public ItemConversion GetItemConversion(string itemName) => m_conversion.FirstOrDefault(c => c.m_from.gameObject.name == itemName);

    /// <summary>
    /// Puts out the product of one ore.
    /// </summary>
    public void Spawn(string ore, int stack) {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null)
            return;
        m_produceEffects.Create(transform.position, transform.rotation);
        UnityEngine.Object.Instantiate(conversion.m_to.gameObject, m_outputPoint.position, m_outputPoint.rotation)
            .GetComponent<ItemDrop>().m_itemData.m_stack = stack;
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat("fuel", 0f);
    public void SetFuel(float fuel) => m_nview.GetZDO().Set("fuel", fuel);
    public float GetBakeTimer() => m_nview.GetZDO().GetFloat("bakeTimer", 0f);
    public void SetBakeTimer(float t) => m_nview.GetZDO().Set("bakeTimer", t);
}

public class Plant : MonoBehaviour {
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome }

    public float m_growTime = 10f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public bool m_destroyIfCantGrow;
    public EffectList m_growEffect = new EffectList();
    public Status m_status;
    [NonSerialized] public ZNetView m_nview;

    private void Awake() {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong("plantTime", 0L) == 0L)
            m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
    }

    private void Update() {
        if (m_nview.IsOwner() && TimeSincePlanted() > GetGrowTime())
            Grow();
    }

    private double TimeSincePlanted() => (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong("plantTime", 0L))).TotalSeconds;

    /// <summary>
    /// This stub always gives the fixed m_growTime, while the game draws each plant's time between
    /// m_growTime and m_growTimeMax from a seed of its own.
    /// </summary>
    public float GetGrowTime() => m_growTime;

    /// <summary>
    /// The plant turns into one of its grown prefabs.
    /// </summary>
    public void Grow() {
        // In this stub m_status changes only when it is set from outside, while the game works it
        // out from sun, cultivated ground and biome.
        if (m_status != Status.Healthy) {
            if (m_destroyIfCantGrow)
                Destroy();
            return;
        }
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        float scale = UnityEngine.Random.Range(m_minScale, m_maxScale);
        UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation).GetComponent<ZNetView>().SetLocalScale(Vector3.one * scale);
        m_nview.Destroy();
        m_growEffect.Create(transform.position, transform.rotation, null, scale);
    }

    public void Destroy() => m_nview.Destroy();
}

public class Pickable : MonoBehaviour {
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    [NonSerialized] public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// Drops m_amount items, once.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt) {
        // A picked item stays picked in this stub, while the game's Pickable can grow back after a
        // respawn time.
        if (m_nview.GetZDO().GetBool("picked", false))
            return false;
        for (int i = 0; i < m_amount; i++)
            UnityEngine.Object.Instantiate(m_itemPrefab, transform.position + Vector3.up, Quaternion.identity);
        m_nview.GetZDO().Set("picked", true);
        return true;
    }
}

public class PickableItem : MonoBehaviour {
    public ItemDrop m_itemPrefab;
    [NonSerialized] public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool Interact(Humanoid character, bool repeat, bool alt) {
        character.GetInventory().AddItem(m_itemPrefab.m_itemData.Clone());
        m_nview.Destroy();
        return true;
    }
}

public class EnvMan : MonoBehaviour {
    public static EnvMan instance;
    public float m_dayLengthSec = 1800f;
    public string m_debugEnv = "";
    public bool m_wet;

    private void Awake() => instance = this;

    public string GetEnvironmentOverride() => string.IsNullOrEmpty(m_debugEnv) ? null : m_debugEnv;

    public bool IsDay() {
        double fraction = ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec;
        return fraction > 0.25 && fraction < 0.75;
    }

    public bool IsWet() => m_wet;
}

public class SE_Rested : ScriptableObject {
    /// <summary>
    /// One, plus one in shelter, plus the comfort of the pieces within 10 m.
    /// </summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position) {
        // This stub sums the comfort of every piece within 10 m, while the game counts only the
        // best piece of each comfort group.
        return 1 + (inShelter ? 1 : 0) + UnityEngine.Object.FindObjectsOfType<Piece>()
            .Where(p => Vector3.Distance(p.transform.position, position) < 10f).Sum(p => p.m_comfort);
    }
}

public class CreatureSpawner : MonoBehaviour {
    public GameObject m_creaturePrefab;

    public ZNetView Spawn() {
        return UnityEngine.Object.Instantiate(m_creaturePrefab, transform.position, Quaternion.identity).GetComponent<ZNetView>();
    }
}

public class SpawnArea : MonoBehaviour {
    public GameObject m_prefab;

    public bool SpawnOne() {
        UnityEngine.Object.Instantiate(m_prefab, transform.position, Quaternion.identity);
        return true;
    }
}

public class SpawnSystem : MonoBehaviour {
    public GameObject m_prefab;

    public void UpdateSpawning() {
        UnityEngine.Object.Instantiate(m_prefab, transform.position, Quaternion.identity);
    }
}
