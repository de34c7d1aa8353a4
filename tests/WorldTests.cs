/*
 * Checks what a powered ward does to the world around it. PoweredWard builds a fresh site and
 * owner, fills the ward with the given chimes and activates it, then writes the power straight
 * into its ZDO. Inside and Outside spawn objects 2 and 100 units from s_site; s_owner stays the
 * local player whose position the weather checks use. The tests cover damage scaling, spawning,
 * rain wear, fireplace and cooking fuel, the effects of the comfort, farming and industry chimes,
 * and weather overrides.
 */
using System;
using System.Linq;
using CalvoTo;
using UnityEngine;
using Xunit;

public class WorldTests {
    /// <summary>
    /// Both are set by PoweredWard, so each test has to call it before the helpers.
    /// </summary>
    private static Vector3 s_site;
    private static Player s_owner;

    /// <summary>
    /// Chimes are inserted with UseItem before the owner's Interact activates the ward. The power
    /// is written last.
    /// </summary>
    private static Skyla PoweredWard(float power, params Skyla.ChimeType[] chimes) {
        TestWorld.Start();
        s_site = TestWorld.NewSite();
        s_owner = TestWorld.NewLocalPlayer(s_site);
        Skyla ward = TestWorld.PlaceWard(s_owner, s_site);
        foreach (Skyla.ChimeType chime in chimes)
            ward.UseItem(s_owner, TestWorld.GiveChime(s_owner, chime));
        ward.Interact(s_owner, false, false);
        SetPower(ward, power);
        return ward;
    }

    /// <summary>
    /// Writing SkylaPower to the ZDO lets a test change the power in the middle without rebuilding
    /// the ward.
    /// </summary>
    private static void SetPower(Skyla ward, float power) => ward.GetComponent<ZNetView>().GetZDO().Set("SkylaPower", power);

    private static T Inside<T>() where T : Component => TestWorld.Spawn<T>(s_site + new Vector3(2f, 0f, 0f));
    private static T Outside<T>() where T : Component => TestWorld.Spawn<T>(s_site + new Vector3(100f, 0f, 0f));
    private static GameObject Chime(Skyla.ChimeType type) => PerkConfig.s_chimePrefabMap[type];

    /// <summary>
    /// The health each target keeps after a mob's hit of 100.
    /// </summary>
    private static float[] MobHits() {
        // Every target takes a 100-damage hit and reports its remaining health. Only the tree's
        // hit names an attacker, a Humanoid. At power 0.75 each keeps 75; at power 1 each keeps
        // 100.
        HitData Hit() => new HitData { m_damage = 100f };
        var structure = Inside<WearNTear>();
        structure.RPC_Damage(0L, Hit());
        var rock = Inside<MineRock>();
        rock.RPC_Hit(0L, Hit(), 0);
        var bigRock = Inside<MineRock5>();
        bigRock.RPC_Damage(0L, Hit());
        var tree = Inside<TreeBase>();
        var mobHit = Hit();
        mobHit.SetAttacker(Inside<Humanoid>());
        tree.RPC_Damage(0L, mobHit);
        var destructible = Inside<Destructible>();
        destructible.m_health = 100f;
        destructible.RPC_Damage(0L, Hit());
        return new[] { structure.m_health, rock.m_health, bigRock.m_health, tree.m_health, destructible.m_health };
    }

    /// <summary>
    /// Tries all three spawn paths with the CHIME_CLEAR prefab as the creature. SpawnSystem gives
    /// no direct result, so its success is an instance count that grew after UpdateSpawning.
    /// </summary>
    private static bool[] Spawns() {
        GameObject creature = Chime(Skyla.ChimeType.CHIME_CLEAR);
        var spawner = Inside<CreatureSpawner>();
        spawner.m_creaturePrefab = creature;
        var area = Inside<SpawnArea>();
        area.m_prefab = creature;
        var system = Inside<SpawnSystem>();
        system.m_prefab = creature;
        int before = TestWorld.CountInstances(creature.name);
        system.UpdateSpawning();
        return new[] { spawner.Spawn() != null, area.SpawnOne(), TestWorld.CountInstances(creature.name) > before };
    }

    [Fact]
    public void TheShieldScalesMobAndWorldDamageAndStopsSpawnsAtFullPower() {
        Skyla ward = PoweredWard(0.75f);
        Assert.All(MobHits(), health => Assert.Equal(75f, health, 3));
        Assert.All(Spawns(), Assert.True);
        var bird = Inside<Destructible>();
        // The bird is a Destructible with RandomFlyingBird added. Even at full power, a 10-damage
        // hit still takes its health to 0.
        bird.gameObject.AddComponent<RandomFlyingBird>();
        SetPower(ward, 1f);
        bird.RPC_Damage(0L, new HitData { m_damage = 10f });
        Assert.Equal(0f, bird.m_health);
        Assert.All(MobHits(), health => Assert.Equal(100f, health));
        Assert.All(Spawns(), Assert.False);
    }

    [Fact]
    public void TheShieldsThresholds() {
        // At 0.9995, structures take no damage, while the other targets lose 0.05 and keep 99.95.
        // Spawning is blocked at 0.9995 and allowed again at 0.985.
        Skyla ward = PoweredWard(0.9995f);
        float[] health = MobHits();
        Assert.Equal(100f, health[0]);
        Assert.All(health.Skip(1), h => Assert.Equal(99.95f, h, 2));
        Assert.All(Spawns(), Assert.False);
        SetPower(ward, 0.985f);
        Assert.All(Spawns(), Assert.True);
    }

    [Fact]
    public void WeatherProtectionStopsRainWearAndTerrainEditsClearCachedSupport() {
        PoweredWard(0f);
        var inside = Inside<WearNTear>();
        var outside = Outside<WearNTear>();
        // The heightmap is created only after this first step. The 70-second wet run below must
        // still link the inside structure to it.
        PlayerLoop.Step(0.1f);
        var heightmap = new GameObject("Heightmap");
        heightmap.transform.position = s_site;
        heightmap.AddComponent<Heightmap>();
        EnvMan.instance.m_wet = true;
        // Wetness is reset in finally so that later tests run dry. Even at power 0, the inside
        // structure keeps 100 health while the outside one wears down.
        try {
            PlayerLoop.Run(70f, 1f);
        } finally {
            EnvMan.instance.m_wet = false;
        }
        Assert.Equal(100f, inside.m_health);
        Assert.True(outside.m_health < 100f);

        Assert.Same(heightmap.GetComponent<Heightmap>(), inside.m_connectedHeightMap);
        // The heightmap's cache-clearing delegate must target the inside structure exactly once.
        // Poking the heightmap then clears that structure's cached support.
        Assert.Single(heightmap.GetComponent<Heightmap>().m_clearConnectedWearNTearCache.GetInvocationList(), d => ReferenceEquals(d.Target, inside));
        Assert.True(inside.m_supportCached);
        heightmap.GetComponent<Heightmap>().Poke(false);
        Assert.False(inside.m_supportCached);
    }

    [Fact]
    public void AFireplaceInAWardBurnsFuelScaledByItsPower() {
        Skyla ward = PoweredWard(0.5f);
        // Each fire gets 5 fuel, 10 s per fuel and a last update one second ago. Outside it burns
        // 1/10 and ends at 4.9. Inside at power 0.5 it burns half that and ends at 4.95. At power
        // 1, fuel reads 10 after the update.
        float Burn(Fireplace fire) {
            fire.m_secPerFuel = 10f;
            ZDO zdo = fire.GetComponent<ZNetView>().GetZDO();
            zdo.Set("fuel", 5f);
            zdo.Set("lastTime", ZNet.instance.GetTime().Ticks - TimeSpan.TicksPerSecond);
            fire.UpdateFireplace();
            return zdo.GetFloat("fuel");
        }
        Assert.Equal(4.95f, Burn(Inside<Fireplace>()), 4);
        Assert.Equal(4.9f, Burn(Outside<Fireplace>()), 4);
        SetPower(ward, 1f);
        Assert.Equal(10f, Burn(Inside<Fireplace>()));
    }

    /// <summary>
    /// The one new instance of T that an action makes.
    /// </summary>
    private static T Made<T>(Action action) where T : Component {
        // Snapshots every T before the action and returns the only new one. Single throws if the
        // action makes none or more than one.
        var before = Resources.FindObjectsOfTypeAll(typeof(T)).ToHashSet();
        action();
        return (T)Resources.FindObjectsOfTypeAll(typeof(T)).Single(o => !before.Contains(o));
    }

    [Fact]
    public void ComfortFertilityAndIndustryChimesWorkInsideTheirWard() {
        PoweredWard(0.5f, Skyla.ChimeType.CHIME_COMFORT, Skyla.ChimeType.CHIME_FARMING, Skyla.ChimeType.CHIME_INDUSTRY);
        // The comfort chime adds 3 to comfort at the site compared with a point 100 away.
        Assert.Equal(SE_Rested.CalculateComfortLevel(true, s_site + new Vector3(100f, 0f, 0f)) + 3, SE_Rested.CalculateComfortLevel(true, s_site));

        GameObject harvest = Chime(Skyla.ChimeType.CHIME_CLEAR);
        var crop = Outside<Pickable>();
        crop.m_itemPrefab = harvest;
        Plant Sown(Func<Plant> place) {
            Plant plant = place();
            plant.m_growTime = 100f;
            plant.m_grownPrefabs = new[] { crop.gameObject };
            return plant;
        }
        // Even a crop grown outside the ward comes out flagged "ProtectedPickable". A growth time
        // of 100 becomes 85 inside.
        Pickable outsideCrop = Made<Pickable>(Sown(Outside<Plant>).Grow);
        Assert.True(outsideCrop.m_nview.GetZDO().GetBool("ProtectedPickable"));
        Assert.Equal(100f, Sown(Outside<Plant>).GetGrowTime());
        Assert.Equal(85f, Sown(Inside<Plant>).GetGrowTime(), 3);
        // Seeding the random state makes the 40 growths repeatable. Between 10 and 30 of them must
        // carry a harvest override of 2, and picking one of those yields two harvest items.
        UnityEngine.Random.InitState(7);
        var grown = Enumerable.Range(0, 40).Select(_ => Made<Pickable>(Sown(Inside<Plant>).Grow)).ToList();
        Assert.All(grown, p => Assert.True(p.m_nview.GetZDO().GetBool("ProtectedPickable")));
        var richer = grown.Where(p => p.m_nview.GetZDO().GetInt("HarvestAmountOverride", 1) == 2).ToList();
        Assert.InRange(richer.Count, 10, 30);
        int harvested = TestWorld.CountInstances(harvest.name);
        Assert.True(richer[0].Interact(s_owner, false, false));
        Assert.Equal(harvested + 2, TestWorld.CountInstances(harvest.name));

        var smelter = Inside<Smelter>();
        // Inside, the drop from 10 to 9 fuel is halved, so fuel reads 9.5. A bake timer of 10
        // reads back 12, and a reset to 0 stays 0.
        smelter.SetFuel(10f);
        smelter.SetFuel(9f);
        Assert.Equal(9.5f, smelter.GetFuel());
        smelter.SetBakeTimer(10f);
        Assert.Equal(12f, smelter.GetBakeTimer(), 4);
        smelter.SetBakeTimer(0f);
        Assert.Equal(0f, smelter.GetBakeTimer());
        var outsideSmelter = Outside<Smelter>();
        outsideSmelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Chime(Skyla.ChimeType.CHIME_SNOW).GetComponent<ItemDrop>(), m_to = harvest.GetComponent<ItemDrop>() });
        // A conversion outside the ward still yields a stack of 3 marked "ProtectedItem". Outside,
        // fuel falls the full amount, from 10 to 9.
        ItemDrop product = Made<ItemDrop>(() => outsideSmelter.Spawn(Chime(Skyla.ChimeType.CHIME_SNOW).name, 3));
        Assert.Equal(3, product.m_itemData.m_stack);
        Assert.True(product.GetComponent<ZNetView>().GetZDO().GetBool("ProtectedItem"));
        outsideSmelter.SetFuel(10f);
        outsideSmelter.SetFuel(9f);
        Assert.Equal(9f, outsideSmelter.GetFuel());
    }

    [Fact]
    public void TheHearthChimeSavesFuelCooksFasterAndNeverBurns() {
        PoweredWard(0.5f, Skyla.ChimeType.CHIME_COOKING);
        CookingStation Station(Func<CookingStation> place) {
            CookingStation station = place();
            station.m_secPerFuel = 10f;
            station.m_conversion.Add(new CookingStation.ItemConversion {
                m_from = Chime(Skyla.ChimeType.CHIME_SNOW).GetComponent<ItemDrop>(), m_to = Chime(Skyla.ChimeType.CHIME_CLEAR).GetComponent<ItemDrop>(), m_cookTime = 10f });
            station.m_overCookedItem = Chime(Skyla.ChimeType.CHIME_ASHRAIN).GetComponent<ItemDrop>();
            // "slot0" holds both the item name as a string and the cooked time as a float,
            // starting at 4.
            ZDO zdo = station.m_nview.GetZDO();
            zdo.Set("fuel", 5f);
            zdo.Set("slot0", Chime(Skyla.ChimeType.CHIME_SNOW).name);
            zdo.Set("slot0", 4f);
            return station;
        }
        CookingStation hearth = Station(Inside<CookingStation>), plain = Station(Outside<CookingStation>);
        // Over 10 s at 10 s per fuel, the plain station burns 1 fuel (5 to 4), while the hearth
        // burns half (5 to 4.5).
        hearth.UpdateFuel(10f);
        plain.UpdateFuel(10f);
        Assert.Equal(4.5f, hearth.m_nview.GetZDO().GetFloat("fuel"));
        Assert.Equal(4f, plain.m_nview.GetZDO().GetFloat("fuel"));

        // Moving the hearth slot from 4 to 8 is stored as 9. The Done write followed by the Burnt
        // write leaves the clear item done at 11, so the burnt write never lands. The plain
        // station keeps the 25 it was given.
        hearth.SetSlot(0, Chime(Skyla.ChimeType.CHIME_SNOW).name, 8f, CookingStation.Status.NotDone);
        Assert.Equal(9f, hearth.m_nview.GetZDO().GetFloat("slot0"));
        hearth.SetSlot(0, Chime(Skyla.ChimeType.CHIME_CLEAR).name, 12f, CookingStation.Status.Done);
        hearth.SetSlot(0, Chime(Skyla.ChimeType.CHIME_ASHRAIN).name, 25f, CookingStation.Status.Burnt);
        hearth.GetSlot(0, out string item, out float cooked, out CookingStation.Status status);
        Assert.Equal((Chime(Skyla.ChimeType.CHIME_CLEAR).name, 11f, CookingStation.Status.Done), (item, cooked, status));
        plain.m_nview.GetZDO().Set("slot0", 25f);
        plain.GetSlot(0, out _, out cooked, out _);
        Assert.Equal(25f, cooked);

        var far = TestWorld.Spawn<CookingStation>(s_site + new Vector3(500f, 0f, 0f));
        far.m_conversion.AddRange(plain.m_conversion);
        far.m_nview.GetZDO().Set("slot0", Chime(Skyla.ChimeType.CHIME_SNOW).name);
        // Both stations started 5 s ago. The plain station adds those 5 s to its 25 and reaches
        // 30, while the far station's slot stays at 0.
        far.m_nview.GetZDO().Set("StartTime", ZNet.instance.GetTime().Ticks - 5 * TimeSpan.TicksPerSecond);
        plain.m_nview.GetZDO().Set("StartTime", ZNet.instance.GetTime().Ticks - 5 * TimeSpan.TicksPerSecond);
        far.UpdateCooking();
        plain.UpdateCooking();
        Assert.Equal(0f, far.m_nview.GetZDO().GetFloat("slot0"));
        Assert.Equal(30f, plain.m_nview.GetZDO().GetFloat("slot0"), 3);
    }

    [Fact]
    public void WeatherChimesOverrideTheEnvironmentWhereTheLocalPlayerStands() {
        Skyla ward = PoweredWard(0f, Skyla.ChimeType.CHIME_SNOW);
        var modes = new (PerkConfig.WeatherMode, string, string)[] {
            (PerkConfig.WeatherMode.WEATHER_SNOW, "Snow", "Twilight_Snow"),
            (PerkConfig.WeatherMode.WEATHER_STORM, "ThunderStorm", "ThunderStorm"),
            (PerkConfig.WeatherMode.WEATHER_SNOWSTORM, "SnowStorm", "Twilight_SnowStorm"),
            (PerkConfig.WeatherMode.WEATHER_MISTLANDS_STORM, "Mistlands_thunder", "Mistlands_thunder"),
            (PerkConfig.WeatherMode.WEATHER_ASHRAIN, "Ashrain", "Ashrain"),
            (PerkConfig.WeatherMode.WEATHER_CLEAR, "Clear", "Clear"),
            (PerkConfig.WeatherMode.WEATHER_NONE, null, null),
        };
        double now = ZNet.instance.GetTimeSeconds();
        try {
            // Each mode is checked at two net times against its day and night environment names.
            // WEATHER_NONE gives null for both. The original time is restored in finally.
            foreach (var (mode, day, night) in modes) {
                ward.SetStormChimeWeatherMode(mode);
                ZNet.instance.SetNetTime(1800.0 * 10 + 900.0);
                Assert.Equal(day, EnvMan.instance.GetEnvironmentOverride());
                ZNet.instance.SetNetTime(1800.0 * 10 + 100.0);
                Assert.Equal(night, EnvMan.instance.GetEnvironmentOverride());
            }
        } finally {
            ZNet.instance.SetNetTime(now);
        }
        ward.SetStormChimeWeatherMode(PerkConfig.WeatherMode.WEATHER_STORM);
        // A debug environment takes precedence over the chime's weather.
        EnvMan.instance.m_debugEnv = "Rain";
        Assert.Equal("Rain", EnvMan.instance.GetEnvironmentOverride());
        EnvMan.instance.m_debugEnv = "";
        // Once the local player stands 100 away, the override is gone. After the owner's second
        // Interact toggles the ward, it is also gone back at the site.
        s_owner.transform.position = s_site + new Vector3(100f, 0f, 0f);
        Assert.Null(EnvMan.instance.GetEnvironmentOverride());
        s_owner.transform.position = s_site;
        ward.Interact(s_owner, false, false);
        Assert.Null(EnvMan.instance.GetEnvironmentOverride());
    }
}
