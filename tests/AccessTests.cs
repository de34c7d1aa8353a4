/*
 * Checks who may act inside an active ward. ActiveWard builds a fresh world with an owner, a
 * friend and a stranger, and places the owner's ward. Every helper spawns its target at a fixed
 * offset from the shared s_site, so ActiveWard has to run before any of them. The first test runs
 * each entry of s_actions once per kind of player. Each entry's delegate reports whether the
 * action went through, and its toggle names the public-access setting that opens the action to
 * strangers. The other tests cover reach beyond the radius, vehicles with their containers,
 * tombstones and non-player characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvoTo;
using UnityEngine;
using Xunit;

public class AccessTests {
    /// <summary>
    /// Set by ActiveWard for each test. Near, Builds and Product all place objects relative to it.
    /// </summary>
    private static Vector3 s_site;

    /// <summary>
    /// Every call spawns a new T on the X axis, x units from the site. The owner, friend, god and
    /// stranger attempts therefore each get their own target.
    /// </summary>
    private static T Near<T>(float x = 2f) where T : Component => TestWorld.Spawn<T>(s_site + new Vector3(x, 0f, 0f));

    /// <summary>
    /// The CHIME_CLEAR prefab serves as the generic item for stands, crops, pickables and factory
    /// output.
    /// </summary>
    private static GameObject Chime => PerkConfig.s_chimePrefabMap[Skyla.ChimeType.CHIME_CLEAR];

    /// <summary>
    /// Marks the new target's ZDO with the given bool flag. The crop and pickable entries pass
    /// "ProtectedPickable" so the ward's pickable rule covers them.
    /// </summary>
    private static T Flagged<T>(string flag) where T : Component {
        T target = Near<T>();
        target.GetComponent<ZNetView>().GetZDO().Set(flag, true);
        return target;
    }

    /// <summary>
    /// Attaching T to a plain Piece makes the placement count as a terrain edit or a planting
    /// rather than an ordinary build.
    /// </summary>
    private static GameObject Template<T>() where T : Component {
        var piece = Near<Piece>();
        piece.gameObject.AddComponent<T>();
        return piece.gameObject;
    }

    /// <summary>
    /// The placement ghost is put at the ward site so the placement is checked there. The result is
    /// whatever PlacePiece returns.
    /// </summary>
    private static bool Builds(Player player, GameObject template) {
        player.m_placementGhost = new GameObject("ghost");
        player.m_placementGhost.transform.position = s_site;
        return player.PlacePiece(template.GetComponent<Piece>());
    }

    /// <summary>
    /// Deals 10 damage credited to the player. The delegate returns the target's health after the
    /// hit, and anything below 100 counts as a landed hit. This assumes targets start at 100
    /// health, which is why the Destructible entry resets its health to 100 first.
    /// </summary>
    private static bool Hits(Player player, Func<HitData, float> hit) {
        var data = new HitData { m_damage = 10f };
        data.SetAttacker(player);
        return hit(data) < 100f;
    }

    /// <summary>
    /// A chime copy flagged "ProtectedItem", standing in the tests as output taken from a factory.
    /// </summary>
    private static GameObject Product() {
        GameObject product = UnityEngine.Object.Instantiate(Chime, s_site, Quaternion.identity);
        product.GetComponent<ZNetView>().GetZDO().Set("ProtectedItem", true);
        return product;
    }

    /// <summary>
    /// Each action inside the ward, with the public-access toggle that opens it (or none).
    /// </summary>
    private static readonly List<(string, Func<Player, bool>, Skyla.ActionType)> s_actions = new() {
        ("build", p => Builds(p, Near<Piece>().gameObject), Skyla.ActionType.ACTION_NONE),
        ("remove", p => p.CheckCanRemovePiece(Near<Piece>()), Skyla.ActionType.ACTION_NONE),
        ("terrain", p => Builds(p, Template<TerrainOp>()), Skyla.ActionType.ACTION_NONE),
        ("plant", p => Builds(p, Template<Plant>()), Skyla.ActionType.ACTION_NONE),
        ("dig", p => new Attack { m_character = p }.SpawnOnHitTerrain(s_site, Near<TerrainOp>().gameObject) != null, Skyla.ActionType.ACTION_NONE),
        ("door", p => Near<Door>().Interact(p, false, false), Skyla.ActionType.ACTION_USE_DOOR),
        ("container", p => Near<Container>().Interact(p, false, false), Skyla.ActionType.ACTION_USE_CONTAINER),
        ("sign", p => Near<Sign>().Interact(p, false, false), Skyla.ActionType.ACTION_USE_SIGN),
        ("item stand", p => Near<ItemStand>().Interact(p, false, false), Skyla.ActionType.ACTION_USE_ITEMSTAND),
        ("put on item stand", p => Near<ItemStand>().UseItem(p, TestWorld.GiveChime(p, Skyla.ChimeType.CHIME_CLEAR)), Skyla.ActionType.ACTION_USE_ITEMSTAND),
        ("armor stand", p => Near<ArmorStand>().UseItem(null, p, TestWorld.GiveChime(p, Skyla.ChimeType.CHIME_CLEAR)), Skyla.ActionType.ACTION_USE_ITEMSTAND),
        ("fermenter", p => Near<Fermenter>().Interact(p, false, false), Skyla.ActionType.ACTION_USE_FERMENTER),
        ("beehive", p => Near<Beehive>().Interact(p, false, false), Skyla.ActionType.ACTION_USE_BEEHIVE),
        ("portal", p => Near<TeleportWorld>().Interact(p, false, false), Skyla.ActionType.ACTION_NONE),
        ("crop", p => { var crop = Flagged<Pickable>("ProtectedPickable"); crop.m_itemPrefab = Chime; return crop.Interact(p, false, false); }, Skyla.ActionType.ACTION_PICKABLE),
        ("pickable item", p => { var item = Flagged<PickableItem>("ProtectedPickable"); item.m_itemPrefab = Chime.GetComponent<ItemDrop>(); return item.Interact(p, false, false); }, Skyla.ActionType.ACTION_PICKABLE),
        ("product", p => p.Pickup(Product()), Skyla.ActionType.ACTION_PICKUP_FACTORY_OUTPUT),
        ("auto pickup", p => { GameObject item = Product(); item.transform.position = p.transform.position; p.AutoPickup(0.1f); return item == null; }, Skyla.ActionType.ACTION_NONE),
        ("structure", p => Hits(p, hit => { var w = Near<WearNTear>(); w.RPC_Damage(0L, hit); return w.m_health; }), Skyla.ActionType.ACTION_NONE),
        ("rock", p => Hits(p, hit => { var r = Near<MineRock>(); r.RPC_Hit(0L, hit, 0); return r.m_health; }), Skyla.ActionType.ACTION_NONE),
        ("big rock", p => Hits(p, hit => { var r = Near<MineRock5>(); r.RPC_Damage(0L, hit); return r.m_health; }), Skyla.ActionType.ACTION_NONE),
        ("tree", p => Hits(p, hit => { var t = Near<TreeBase>(); t.RPC_Damage(0L, hit); return t.m_health; }), Skyla.ActionType.ACTION_NONE),
        ("destructible", p => Hits(p, hit => { var d = Near<Destructible>(); d.m_health = 100f; d.RPC_Damage(0L, hit); return d.m_health; }), Skyla.ActionType.ACTION_NONE),
    };

    /// <summary>
    /// The friend interacts with the ward first and the owner second. Later assertions rely on that
    /// order: the friend counts as permitted and the ward restricts strangers. A second owner
    /// Interact, as in the vehicle test, lifts the restrictions.
    /// </summary>
    private static (Player owner, Player friend, Player stranger, Skyla ward) ActiveWard() {
        TestWorld.Start();
        s_site = TestWorld.NewSite();
        Player owner = TestWorld.NewLocalPlayer(s_site);
        Player friend = TestWorld.NewPlayer(s_site), stranger = TestWorld.NewPlayer(s_site);
        Skyla ward = TestWorld.PlaceWard(owner, s_site);
        ward.Interact(friend, false, false);
        ward.Interact(owner, false, false);
        return (owner, friend, stranger, ward);
    }

    [Fact]
    public void InsideAnActiveWardOnlyItsOwnerFriendsAndGodActUnlessAToggleOpensIt() {
        var (owner, friend, stranger, ward) = ActiveWard();
        Player god = TestWorld.NewPlayer(s_site);
        god.m_godMode = true;
        foreach (var (name, act, toggle) in s_actions) {
            // Clearing the messages lets LastMessage show only what the stranger's attempt
            // produced.
            MessageHud.instance.m_messages.Clear();
            Assert.False(act(stranger), name);
            // The auto pickup entry expects the empty string here, not the ward's refusal text.
            Assert.Equal(name == "auto pickup" ? "" : "You are prevented by a Skýla", TestWorld.LastMessage());
            Assert.True(act(owner), name);
            Assert.True(act(friend), name);
            Assert.True(act(god), name);
            // A toggled action is opened to check that the stranger then succeeds, and closed
            // again so the next entry starts with the ward closed.
            if (toggle != Skyla.ActionType.ACTION_NONE) {
                ward.SetPublicAccess(toggle, true);
                Assert.True(act(stranger), name);
                ward.SetPublicAccess(toggle, false);
            }
        }
        // The ward's own piece is stricter than the "remove" entry above. The friend can remove
        // other pieces but not this one; only the owner and god mode can.
        Piece wardPiece = ward.GetComponent<Piece>();
        Assert.False(stranger.CheckCanRemovePiece(wardPiece));
        Assert.False(friend.CheckCanRemovePiece(wardPiece));
        Assert.True(owner.CheckCanRemovePiece(wardPiece));
        Assert.True(god.CheckCanRemovePiece(wardPiece));
    }

    [Fact]
    public void TerrainChangesAndAutoPickupReachBeyondTheRadiusAndOtherActionsDoNot() {
        var (owner, friend, stranger, ward) = ActiveWard();
        // A stranger's dig is refused at 17.5 and allowed at 18.5. A door at 15.5 already opens
        // for them, so terrain protection reaches further than ordinary actions.
        var dig = new Attack { m_character = stranger };
        GameObject terrainOp = Near<TerrainOp>().gameObject;
        Assert.Null(dig.SpawnOnHitTerrain(s_site + new Vector3(17.5f, 0f, 0f), terrainOp));
        Assert.NotNull(dig.SpawnOnHitTerrain(s_site + new Vector3(18.5f, 0f, 0f), terrainOp));
        Assert.True(Near<Door>(15.5f).Interact(stranger, false, false));

        // The stranger stands at each distance with a product dropped on them. The item is picked
        // up, and so destroyed and equal to null, only at 18.5, i.e. only where x > 18.
        foreach (float x in new[] { 17.5f, 18.5f }) {
            stranger.transform.position = s_site + new Vector3(x, 0f, 0f);
            GameObject item = Product();
            item.transform.position = stranger.transform.position;
            stranger.AutoPickup(0.1f);
            Assert.Equal(x > 18f, item == null);
        }
    }

    [Fact]
    public void VehiclesAndTheirContainersFollowTheVehicleRule() {
        var (owner, friend, stranger, ward) = ActiveWard();
        // A cart is a Piece with Vagon added, and its creator decides whose it is. The owner's
        // cart is closed to the stranger, while the stranger's own cart opens to both the stranger
        // and the friend.
        Vagon ownersCart = Near<Piece>().gameObject.AddComponent<Vagon>();
        ownersCart.GetComponent<Piece>().SetCreator(owner.GetPlayerID());
        Vagon strangersCart = Near<Piece>().gameObject.AddComponent<Vagon>();
        strangersCart.GetComponent<Piece>().SetCreator(stranger.GetPlayerID());
        Container cartBox = Near<Container>();
        // Parented to the cart, the box follows the cart's rule. The container toggle alone leaves
        // it shut, and the wagon toggle opens both cart and box.
        cartBox.transform.SetParent(ownersCart.transform);
        Assert.False(ownersCart.Interact(stranger, false, false));
        Assert.False(cartBox.Interact(stranger, false, false));
        Assert.True(ownersCart.Interact(friend, false, false));
        Assert.True(strangersCart.Interact(stranger, false, false));
        Assert.True(strangersCart.Interact(friend, false, false));
        ward.SetPublicAccess(Skyla.ActionType.ACTION_USE_CONTAINER, true);
        Assert.False(cartBox.Interact(stranger, false, false));
        ward.SetPublicAccess(Skyla.ActionType.ACTION_USE_WAGON, true);
        Assert.True(ownersCart.Interact(stranger, false, false));
        Assert.True(cartBox.Interact(stranger, false, false));

        // The ship is reached through the helm's m_ship link, and its hold is a parented
        // container. The stranger is refused at the helm and the hold, and cannot remove the ship
        // piece.
        Ship ship = Near<Piece>().gameObject.AddComponent<Ship>();
        ship.GetComponent<Piece>().SetCreator(owner.GetPlayerID());
        ShipControlls helm = Near<ShipControlls>();
        helm.m_ship = ship;
        Container hold = Near<Container>();
        hold.transform.SetParent(ship.transform);
        Assert.False(helm.Interact(stranger, false, false));
        Assert.False(hold.Interact(stranger, false, false));
        Assert.True(helm.Interact(owner, false, false));
        Assert.False(stranger.CheckCanRemovePiece(ship.GetComponent<Piece>()));
        // After the owner's second Interact, the stranger is allowed to steer.
        ward.Interact(owner, false, false);
        Assert.True(helm.Interact(stranger, false, false));

        // With the ward toggled by the owner above, a tombstone container still opens for the
        // stranger. A non-player Humanoid is refused by a plain container.
        Container grave = Near<Container>();
        grave.gameObject.AddComponent<TombStone>();
        Assert.True(grave.Interact(stranger, false, false));
        Assert.False(Near<Container>().Interact(Near<Humanoid>(), false, false));
    }
}
