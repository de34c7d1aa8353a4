/*
 * Tests that the ward content is registered with the game once, and that placing a ward records
 * its owner and radius and registers it. Each test builds or reuses a TestWorld and then checks
 * global game singletons such as ObjectDB.instance, ZNetScene.instance and static lists, so all
 * tests share process-wide state. A test that lowers a config limit puts it back in a finally
 * block.
 */
using System;
using System.Linq;
using CalvoTo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class WardTests {

    [Fact]
    public void ContentJoinsTheGameOnce() {
        TestWorld.Start();
        // Each entry maps an item name (key) to a chime type (value). Single throws if that name
        // matches no item or several, so each chime item must exist exactly once, be indexed by
        // its prefab name's stable hash, have a recipe and be the prefab mapped for its type.
        foreach (var chime in PerkConfig.s_chimeMap) {
            GameObject item = ObjectDB.instance.m_items.Single(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == chime.Key);
            Assert.Same(item, ObjectDB.instance.m_itemByHash[item.name.GetStableHashCode()]);
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item == item.GetComponent<ItemDrop>());
            Assert.Same(item, PerkConfig.s_chimePrefabMap[chime.Value]);
        }
        Assert.NotNull(ZNetScene.instance.GetPrefab(Skyla.s_prefabName).GetComponent<Skyla>());
        Assert.NotNull(Assets.s_activateFXPrefab);
        Assert.NotNull(Assets.s_deactivateFXPrefab);
        Assert.NotNull(Assets.s_applyBlessingFXPrefab);
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
        Assert.Contains(hammer, p => p.GetComponent<Piece>().m_name == "Runic Skýla");
        // The stock guard_stone must be gone from the hammer's pieces and have its Piece component
        // disabled.
        Assert.DoesNotContain(ZNetScene.instance.GetPrefab("guard_stone"), hammer);
        Assert.False(ZNetScene.instance.GetPrefab("guard_stone").GetComponent<Piece>().enabled);
        Assert.False(TestWorld.Gui<Slider>("Aegis/Zone/RadiusSegment/RadiusSlider").gameObject.activeInHierarchy);

        // A second LoadAssets call must leave the same array instance in place.
        GameObject[] loaded = Assets.s_prefabs;
        Assets.LoadAssets();
        Assert.Same(loaded, Assets.s_prefabs);
    }

    [Fact]
    public void PlacingAWardNamesItsCreatorSetsItsRadiusAndRegistersIt() {
        Skyla ward = TestWorld.NewWard(out Player owner, out Vector3 site, "Astrid");
        Assert.Equal(15f, ward.GetRadius());
        Assert.Equal("Astrid", ward.GetOwnerName());
        Assert.Contains(ward, Skyla.s_localSkylaList);

        owner.OnRespawn();
        // After a respawn the remaining area is 9600 minus the area of the radius-15 ward,
        // compared to 2 decimal places.
        Assert.Equal(9600f - TestWorld.Area(15f), LocalManager.GetRemainingArea(), 2);
    }

    [Fact]
    public void PlacingAWardNearAnotherOwnersWardOrUnderALowMaximumGetsLess() {
        TestWorld.Start();
        Vector3 site = TestWorld.NewSite();
        Player owner = TestWorld.NewLocalPlayer(site);
        Skyla neighbours = TestWorld.PlaceWard(TestWorld.NewPlayer(site), site);
        neighbours.SetRadius(10f);
        // With a neighbour's radius-10 ward 20 m away, the new ward is expected to get a radius of
        // 10.
        Assert.Equal(10f, TestWorld.PlaceWard(owner, site + new Vector3(20f, 0f, 0f)).GetRadius());

        // The limit is lowered to 8 for one placement 200 m away, and 32 comes back even if the
        // assertion fails.
        SkylaConfig.s_maxSingleSkylaRadius.Value = 8f;
        try {
            Assert.Equal(8f, TestWorld.PlaceWard(owner, site + new Vector3(200f, 0f, 0f)).GetRadius());
        } finally {
            SkylaConfig.s_maxSingleSkylaRadius.Value = 32f;
        }
    }
}
