/*
 * Tests how players use a placed ward: plain and Shift interaction, the setup window, adding
 * chimes, charging, teardown and permission checks. They drive the ward through Interact and
 * UseItem, advance time with PlayerLoop, and read the UI through its hierarchy paths with
 * TestWorld.Gui. They detect effects by counting spawned instances by name before and after an
 * action. Config values and the routed RPC id that a test changes are put back afterwards.
 */
using System;
using System.Linq;
using CalvoTo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class WardUseTests {

    /// <summary>
    /// The setup window counts as open when its Done button is active in the hierarchy.
    /// </summary>
    private static bool WindowOpen => TestWorld.Gui<Button>("Aegis/Done_Button_Panel/Done").gameObject.activeInHierarchy;

    /// <summary>
    /// LeftShift is held only for this one Interact call, so the ward sees Shift + E and later
    /// calls read as a plain E.
    /// </summary>
    private static void ShiftUse(Skyla ward, Player player) {
        Input.SetKey(KeyCode.LeftShift, true);
        ward.Interact(player, false, false);
        Input.SetKey(KeyCode.LeftShift, false);
    }

    [Fact]
    public void OwnerGodAndOthersUseTheWardAsTheHoverTextSays() {
        Skyla ward = TestWorld.NewWard(out Player owner, out Vector3 site, "Astrid");
        Player guest = TestWorld.NewPlayer(site, "Ulf");
        // Counts are taken first so the later checks expect exactly one more instance, whatever
        // was already spawned.
        int activations = TestWorld.CountInstances("sfx_skyla_activate"), deactivations = TestWorld.CountInstances("sfx_skyla_deactivate");

        Assert.True(ward.Interact(owner, false, false));
        Assert.True(ward.IsActive());
        Assert.Equal(activations + 1, TestWorld.CountInstances("sfx_skyla_activate"));
        string hover = ward.GetHoverText();
        Assert.StartsWith("Skýla is 0% charged\n[<color=yellow><b>E</b></color>] : Deactivate\n[<color=yellow><b>Shift + E</b></color>] : Setup\nOwner: Astrid", hover);
        // A guest's plain use of an active ward returns false and does nothing.
        Assert.False(ward.Interact(guest, false, false));

        Assert.True(ward.Interact(owner, false, false));
        Assert.False(ward.IsActive());
        Assert.Equal(deactivations + 1, TestWorld.CountInstances("sfx_skyla_deactivate"));
        Assert.Contains("] : Activate\n", ward.GetHoverText());
        Assert.Contains("<b>1-8</b></color>] Add Chime", ward.GetHoverText());

        // On the inactive ward the guest's use succeeds and adds them to the permitted list shown
        // as "Vinir".
        Assert.True(ward.Interact(guest, false, false));
        Assert.EndsWith("Owner: Astrid\nVinir: Ulf", ward.GetHoverText());
        // Viewed as the guest, the hover text offers only Unpermit. Their Shift use then opens no
        // window and removes them from the list.
        guest.SetLocalPlayer();
        Assert.Equal("\n[<color=yellow><b>E</b></color>] : Unpermit\nOwner: Astrid\nVinir: Ulf", ward.GetHoverText());
        ShiftUse(ward, guest);
        Assert.False(WindowOpen);
        Assert.Equal("\n[<color=yellow><b>E</b></color>] : Permit\nOwner: Astrid", ward.GetHoverText());
        owner.SetLocalPlayer();

        Player god = TestWorld.NewPlayer(site, "Odin");
        god.m_godMode = true;
        // A god-mode player who is not the owner can still activate the ward.
        Assert.True(ward.Interact(god, false, false));
        Assert.True(ward.IsActive());

        ShiftUse(ward, owner);
        Assert.True(WindowOpen);
        TestWorld.Gui<Button>("Aegis/Done_Button_Panel/Done").onClick.Invoke();
        Assert.False(WindowOpen);

        // Running the Shift use under RPC id 4242 makes that peer the owner of the ward's ZDO. The
        // window still opens, and the local id is put back straight away.
        long own = ZRoutedRpc.instance.m_id;
        ZRoutedRpc.instance.m_id = 4242L;
        ShiftUse(ward, owner);
        ZRoutedRpc.instance.m_id = own;
        Assert.Equal(4242L, ward.GetComponent<ZNetView>().GetZDO().GetOwner());
        Assert.True(WindowOpen);
        TestWorld.Gui<Button>("Aegis/Done_Button_Panel/Done").onClick.Invoke();
    }

    [Fact]
    public void TheSetupWindowClampsTheRadiusAndSavesWhatIsChosen() {
        Skyla ward = TestWorld.NewWard(out Player owner, out Vector3 site);
        // A neighbour's radius-10 ward 30 m away is why a requested 30 is expected to be clamped
        // to 20 on the slider.
        TestWorld.PlaceWard(TestWorld.NewPlayer(site), site + new Vector3(30f, 0f, 0f)).SetRadius(10f);
        // The snow and storm chimes make their weather modes available to the storm chime selector
        // below.
        ward.UseItem(owner, TestWorld.GiveChime(owner, Skyla.ChimeType.CHIME_SNOW));
        ward.UseItem(owner, TestWorld.GiveChime(owner, Skyla.ChimeType.CHIME_STORM));

        ShiftUse(ward, owner);
        // Opening the window frees the cursor and disables the game camera, and Done restores
        // both, along with the player controller.
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.False(GameCamera.instance.enabled);
        Slider slider = TestWorld.Gui<Slider>("Aegis/Zone/RadiusSegment/RadiusSlider");
        slider.value = 30f;
        Assert.Equal(20f, slider.value);
        Assert.Equal(string.Format("{0:0.0} m", 20f), TestWorld.Gui<Text>("Aegis/Zone/RadiusSegment/RadiusText").text);
        // The limit label shows the area left after this ward, 9600 minus the area at radius 20,
        // with a thousands separator.
        Assert.Equal(string.Format("{0:0,0.0} m²", 9600f - TestWorld.Area(20f)), TestWorld.Gui<Text>("Aegis/Zone/LimitSegment/LimitText").text);

        TestWorld.Gui<Toggle>("Aegis/Protections/DoorToggle").isOn = false;
        TestWorld.Gui<Toggle>("Aegis/Protections/WeatherProtectionToggle").isOn = false;
        Text weather = TestWorld.Gui<Text>("StormChime/Weather/bkg/Text");
        Button previous = TestWorld.Gui<Button>("StormChime/Weather/Left"), next = TestWorld.Gui<Button>("StormChime/Weather/Right");
        // The selector cycles through none, Storm and Snow and wraps both ways. Three Next presses
        // return to none, and Previous from none lands on Snow.
        Assert.Equal("<none>", weather.text);
        next.onClick.Invoke();
        Assert.Equal("Storm", weather.text);
        next.onClick.Invoke();
        next.onClick.Invoke();
        Assert.Equal("<none>", weather.text);
        previous.onClick.Invoke();
        Assert.Equal("Snow", weather.text);

        TestWorld.Gui<Button>("Aegis/Done_Button_Panel/Done").onClick.Invoke();
        Assert.Equal(20f, ward.GetRadius());
        // Clearing the door toggle is expected to give public door use, and clearing the weather
        // toggle leaves PROTECTION_WEATHER false. Container use was not touched and stays false.
        Assert.True(ward.CheckPublicAccess(Skyla.ActionType.ACTION_USE_DOOR));
        Assert.False(ward.CheckPublicAccess(Skyla.ActionType.ACTION_USE_CONTAINER));
        Assert.False(ward.CheckPublicAccess(Skyla.ActionType.PROTECTION_WEATHER));
        Assert.Equal(PerkConfig.WeatherMode.WEATHER_SNOW, ward.GetStormChimeWeatherMode());
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.True(GameCamera.instance.enabled);
        Assert.True(owner.GetComponent<PlayerController>().enabled);

        // A raised limit: the window shows and keeps a radius above any maximum the slider had.
        SkylaConfig.s_maxSingleSkylaRadius.Value = 40f;
        Skyla wide = TestWorld.NewWard(out Player wideOwner, out _);
        wide.SetRadius(36f);
        ShiftUse(wide, wideOwner);
        // The slider and label are read before Done closes the window, and the limit goes back to
        // 32 before these values are checked.
        float shown = slider.value;
        string label = TestWorld.Gui<Text>("Aegis/Zone/RadiusSegment/RadiusText").text;
        TestWorld.Gui<Button>("Aegis/Done_Button_Panel/Done").onClick.Invoke();
        SkylaConfig.s_maxSingleSkylaRadius.Value = 32f;
        Assert.Equal(36f, shown);
        Assert.Equal(string.Format("{0:0.0} m", 36f), label);
        Assert.Equal(36f, wide.GetRadius());
    }

    [Fact]
    public void AChimeJoinsItsOwnersInactiveWardAndDropsWhenTheWardIsTornDown() {
        Skyla ward = TestWorld.NewWard(out Player owner, out Vector3 site);
        int blessings = TestWorld.CountInstances("vfx_skyla_applyblessing");
        // Each accepted chime returns true, leaves the owner's inventory and spawns one blessing
        // effect.
        Assert.True(ward.UseItem(owner, TestWorld.GiveChime(owner, Skyla.ChimeType.CHIME_COMFORT)));
        Assert.True(ward.UseItem(owner, TestWorld.GiveChime(owner, Skyla.ChimeType.CHIME_STORM)));
        Assert.True(ward.HasChime(Skyla.ChimeType.CHIME_COMFORT));
        Assert.Equal(0, owner.GetInventory().CountItems("Chime of Comfort"));
        Assert.Equal(blessings + 2, TestWorld.CountInstances("vfx_skyla_applyblessing"));
        // Ordinary chimes are listed by name, each followed by ", ". Weather chimes such as storm
        // are only counted.
        Assert.EndsWith("\nChimes: Comfort, \nWeather Chimes: 1", ward.GetHoverText());

        int comforts = TestWorld.CountInstances("Chime_Comfort"), storms = TestWorld.CountInstances("Chime_Storm");
        // Tearing down the ward drops one item for each chime applied to it.
        ward.GetComponent<Piece>().DropResources();
        Assert.Equal(comforts + 1, TestWorld.CountInstances("Chime_Comfort"));
        Assert.Equal(storms + 1, TestWorld.CountInstances("Chime_Storm"));
    }

    [Fact]
    public void AChimeIsRefusedOnAnothersWardAnActiveWardOrTwice() {
        Skyla ward = TestWorld.NewWard(out Player owner, out Vector3 site);
        Player guest = TestWorld.NewPlayer(site);
        ward.UseItem(owner, TestWorld.GiveChime(owner, Skyla.ChimeType.CHIME_COMFORT));

        // A refused chime still returns true. The refusal shows up as a message, and the chime
        // stays in the player's inventory.
        Assert.True(ward.UseItem(guest, TestWorld.GiveChime(guest, Skyla.ChimeType.CHIME_FARMING)));
        Assert.Equal("Only the owner may apply chimes", TestWorld.LastMessage());
        Assert.True(ward.UseItem(owner, TestWorld.GiveChime(owner, Skyla.ChimeType.CHIME_COMFORT)));
        Assert.Equal("This Skýla already has this chime", TestWorld.LastMessage());
        // The owner activates the ward here, so the next chime is refused for that reason.
        ward.Interact(owner, false, false);
        Assert.True(ward.UseItem(owner, TestWorld.GiveChime(owner, Skyla.ChimeType.CHIME_FARMING)));
        Assert.Equal("A Skýla must be deactivated to receive a chime", TestWorld.LastMessage());

        Assert.False(ward.HasChime(Skyla.ChimeType.CHIME_FARMING));
        // CHIME_FARMING is the item counted as "Chime of Fertility", and the duplicate comfort
        // chime is still with the owner.
        Assert.Equal(1, guest.GetInventory().CountItems("Chime of Fertility"));
        Assert.Equal(1, owner.GetInventory().CountItems("Chime of Comfort"));
        Assert.Equal(1, owner.GetInventory().CountItems("Chime of Fertility"));
    }

    [Fact]
    public void ChimeSoundsPlayInStepWithTheMaster() {
        TestWorld.Start();
        Vector3 site = TestWorld.NewSite();
        // A snow chime plays for 1.5 s before a clear chime spawns at the same site.
        GameObject first = UnityEngine.Object.Instantiate(PerkConfig.s_chimePrefabMap[Skyla.ChimeType.CHIME_SNOW], site, Quaternion.identity);
        PlayerLoop.Run(1.5f);
        GameObject second = UnityEngine.Object.Instantiate(PerkConfig.s_chimePrefabMap[Skyla.ChimeType.CHIME_CLEAR], site, Quaternion.identity);
        int firstPosition = first.GetComponentInChildren<AudioSource>().timeSamples;
        // A position above zero shows the first chime's audio has actually advanced. The second
        // chime must start at that same sample rather than from zero.
        Assert.True(firstPosition > 0);
        Assert.Equal(firstPosition, second.GetComponentInChildren<AudioSource>().timeSamples);
    }

    [Fact]
    public void AnActiveWardChargesOverPowerUpTimeAndGlowsWithIt() {
        Skyla ward = TestWorld.NewWard(out Player owner, out Vector3 site);
        Skyla idle = TestWorld.PlaceWard(owner, site + new Vector3(100f, 0f, 0f));
        // With a power-up time of 10, five 1 s steps give 5 / 10 = 0.5 power, shown as 50%
        // charged. Five more reach 1, and 3600 is restored in the finally block.
        SkylaConfig.s_skylaPowerUpTime.Value = 10;
        try {
            PlayerLoop.Step(1f);
            ward.Interact(owner, false, false);
            PlayerLoop.Run(5f, 1f);
            Assert.Equal(0.5f, ward.GetSkylaPower(), 3);
            Assert.Contains("Skýla is 50% charged", ward.GetHoverText());
            PlayerLoop.Run(5f, 1f);
            Assert.Equal(1f, ward.GetSkylaPower(), 3);
            // The second ward was never activated, so it stays uncharged.
            Assert.Equal(0f, idle.GetSkylaPower());
        } finally {
            SkylaConfig.s_skylaPowerUpTime.Value = 3600;
        }
        // After one short step at full power the light is expected at intensity 3 and the emission
        // red channel at 4.8. The idle ward's light stays at 0.
        PlayerLoop.Step(0.1f);
        Assert.Equal(3f, ward.GetComponent<Light>().intensity);
        Assert.Equal(4.8f, ward.GetComponent<MeshRenderer>().material.GetColor("_EmissionColor").r, 3);
        Assert.Equal(0f, idle.GetComponent<Light>().intensity);

        // Activated by a god-mode player, the idle ward is expected to reach full power after a
        // single 1 s step, even with the power-up time back at 3600.
        owner.m_godMode = true;
        idle.Interact(owner, false, false);
        PlayerLoop.Step(1f);
        Assert.Equal(1f, idle.GetSkylaPower());
    }

    [Fact]
    public void DestroyingAWardUnregistersIt() {
        Skyla ward = TestWorld.NewWard(out Player owner, out Vector3 site);
        // Destroying the ward through ZNetScene removes it from the local list at once. The full
        // 9600 area is available again both immediately and after a respawn.
        ZNetScene.instance.Destroy(ward.gameObject);
        Assert.DoesNotContain(ward, Skyla.s_localSkylaList);
        Assert.Equal(9600f, LocalManager.GetRemainingArea());
        owner.OnRespawn();
        Assert.Equal(9600f, LocalManager.GetRemainingArea());
    }

    [Fact]
    public void PermissionFollowsActivityOwnershipThePermittedListAndPublicAccess() {
        TestWorld.Start();
        Vector3 site = TestWorld.NewSite();
        Player owner = TestWorld.NewLocalPlayer(site);
        Player friend = TestWorld.NewPlayer(site), stranger = TestWorld.NewPlayer(site), god = TestWorld.NewPlayer(site);
        god.m_godMode = true;
        Skyla ward = TestWorld.PlaceWard(owner, site);
        // While the ward is inactive a stranger may build but may not remove the ward.
        Assert.True(ward.IsPermitted(stranger, Skyla.ActionType.ACTION_BUILD));
        Assert.False(ward.IsPermitted(stranger, Skyla.ActionType.ACTION_REMOVE_SKYLA));
        // The friend's use of the inactive ward permits them, and the owner's use then activates
        // it.
        ward.Interact(friend, false, false);
        ward.Interact(owner, false, false);

        // A refused auto pickup posts no message, while a refused build posts "You are prevented
        // by a Skýla".
        int messages = MessageHud.instance.m_messages.Count;
        Assert.False(ward.IsPermitted(stranger, Skyla.ActionType.ACTION_AUTO_PICKUP));
        Assert.Equal(messages, MessageHud.instance.m_messages.Count);
        Assert.False(ward.IsPermitted(stranger, Skyla.ActionType.ACTION_BUILD));
        Assert.Equal("You are prevented by a Skýla", TestWorld.LastMessage());
        Assert.True(ward.IsPermitted(friend, Skyla.ActionType.ACTION_BUILD));
        Assert.False(ward.IsPermitted(friend, Skyla.ActionType.ACTION_REMOVE_SKYLA));
        Assert.True(ward.IsPermitted(owner, Skyla.ActionType.ACTION_REMOVE_SKYLA));
        Assert.True(ward.IsPermitted(god, Skyla.ActionType.ACTION_REMOVE_SKYLA));
        // Door use is refused to a stranger until public access for doors is switched on.
        Assert.False(ward.IsPermitted(stranger, Skyla.ActionType.ACTION_USE_DOOR));
        ward.SetPublicAccess(Skyla.ActionType.ACTION_USE_DOOR, true);
        Assert.True(ward.IsPermitted(stranger, Skyla.ActionType.ACTION_USE_DOOR));
    }
}
