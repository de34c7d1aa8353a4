/*
 * Implements a placeable ward piece that guards a cylindrical area around itself. Each instance
 * keeps its state (active flag, charge, radius, chimes as a bitfield, public-access flags,
 * permitted players) in its networked object data, so every peer reads the same values. Harmony
 * patches hook the game's startup and object lifecycle to attach this component to the prefab,
 * register remote calls, add the piece to the hammer, and tell LocalManager when instances appear
 * or vanish. While the piece is active, the owning peer raises the charge once per second, and
 * every peer turns that charge into a pulsing glow each frame. Static queries walk the set of live
 * local instances to answer whether a point is covered, who may act there, and which chime or
 * weather effect applies.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CalvoTo;

namespace CalvoTo
{
    public class Skyla : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Set by the ZNetScene.Awake patch once the scene prefab is found; stays null until then.
        /// </summary>
        private static GameObject s_skylaPrefab;
        /// <summary>
        /// Radius in meters given to a newly placed instance, capped by LocalManager's limit in
        /// OnPlaced.
        /// </summary>
        private static float s_defaultSkylaRadius = 15f;
        /// <summary>
        /// Holds every live instance in this process whose network object was valid at Awake.
        /// Instances are added in Awake and removed in OnDestroy, and every static area query walks
        /// this set. Being a set, its iteration order is unspecified, so queries that return the
        /// first match pick no defined instance when areas overlap.
        /// </summary>
        public static ISet<Skyla> s_localSkylaList = new HashSet<Skyla>();
        const float c_fullLightIntensity = 3f;
        const float c_fullRuneIntensity = 4.8f;
        /// <summary>
        /// Vertical half-extent of the guarded area: IsInside accepts points less than 50 units
        /// above or below the piece, which makes a cylinder 100 units tall.
        /// </summary>
        const float c_halfHeight = 50f;
        /// <summary>
        /// Period in seconds of the emission pulse that UpdateVFX shows while the piece is
        /// charging.
        /// </summary>
        const int c_pulseTimeSecs = 4;
        public const string c_skylaName = "Runic Skýla";
        public const string c_skylaShortName = "Skýla";
        public const string c_permittedName = "Vinir";
        // Persistent data handles
        const string c_zdoSkylaPower = "SkylaPower";
        /// <summary>
        /// When this flag is false, GetSkylaPower reports 0 but the stored charge is kept, so
        /// reactivating resumes from that charge.
        /// </summary>
        const string c_zdoIsActive = "IsActive";
        public const string c_zdoSkylaRadius = "SkylaRadius";
        public const string c_zdoPieceCreator = "creator";
        public const string c_zdoProtectedItemDrop = "ProtectedItem";
        public const string c_zdoProtectedPickable = "ProtectedPickable";
        public const string c_zdoHarvestOverride = "HarvestAmountOverride";
        /// <summary>
        /// Int bitfield in which bit n is set when the chime whose enum value is n has been added.
        /// </summary>
        public const string c_zdoChimeBitvector = "ChimesData";
        /// <summary>
        /// Stored as the int value of a PerkConfig.WeatherMode.
        /// </summary>
        public const string c_zdoWeatherMode = "WeatherMode";

        public static string s_prefabName = "RunicSkyla";

        private MeshRenderer m_model;
        private ZNetView m_nview;
        private UnityEngine.Light m_lightSource;
        private Piece m_piece;
        private CircleProjector m_circleProjector;
        private System.DateTime m_awakeTime;

        /// <summary>
        /// Actions and protections checked against an instance. IsPermitted treats
        /// ACTION_REMOVE_SKYLA specially, and only the entries listed in s_zdoAccessMap can be
        /// opened to the public.
        /// </summary>
        public enum ActionType
        {
            ACTION_NONE = 0,
            ACTION_CONTROL_SKYLA,
            ACTION_REMOVE_SKYLA,
            ACTION_DAMAGE,
            ACTION_BUILD,
            ACTION_TERRAIN_MODIFICATION,
            ACTION_USE_PORTAL,
            ACTION_USE_CONTAINER,
            ACTION_USE_DOOR,
            ACTION_USE_SIGN,
            ACTION_USE_ITEMSTAND,
            ACTION_USE_FERMENTER,
            ACTION_USE_BEEHIVE,
            ACTION_PICKUP_FACTORY_OUTPUT,
            ACTION_AUTO_PICKUP,
            ACTION_PICKABLE,
            ACTION_USE_SHIP,
            ACTION_USE_WAGON,
            PROTECTION_WEATHER,
            PROTECTION_MIST,
            ACTION_PLANT,
        }

        /// <summary>
        /// Maps the actions that can be opened to everyone onto bool keys in the object data.
        /// CheckPublicAccess returns false for any action absent here (damage, build, terrain,
        /// portal, removal, control, auto pickup, plant), so public access never grants those.
        /// </summary>
        private static Dictionary<ActionType, string> s_zdoAccessMap = new Dictionary<ActionType, string>
        {
            {ActionType.ACTION_USE_CONTAINER, "public_use_container" },
            {ActionType.ACTION_USE_DOOR, "public_use_door" },
            {ActionType.ACTION_USE_SIGN, "public_use_sign" },
            {ActionType.ACTION_USE_ITEMSTAND, "public_use_itemstand" },
            {ActionType.ACTION_USE_FERMENTER, "public_use_fermenter" },
            {ActionType.ACTION_USE_BEEHIVE, "public_use_beehive" },
            {ActionType.ACTION_PICKUP_FACTORY_OUTPUT, "public_pickup_factory" },
            {ActionType.ACTION_PICKABLE, "public_pickable" },
            {ActionType.ACTION_USE_SHIP, "public_use_ship" },
            {ActionType.ACTION_USE_WAGON, "public_use_wagon" },
            {ActionType.PROTECTION_WEATHER, "weather_protection" },
            {ActionType.PROTECTION_MIST, "mist_protection" }
        };

        [HarmonyPatch(typeof(Piece), "SetCreator")]
        public class Piece_SetCreator_Patch
        {
            /// <summary>
            /// Runs after the game records a creator. Only the peer that owns the network view
            /// reacts, so the placement setup in OnPlaced happens once rather than on every peer.
            /// </summary>
            public static void Postfix(Piece __instance, long uid)
            {
                if (__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner())
                {
                    Skyla skyla = __instance.gameObject.GetComponent<Skyla>();
                    if (skyla != null)
                        skyla.OnPlaced(uid);
                }
            }
        }

        /// <summary>
        /// Enum values double as bit positions in the chime bitfield, so they must stay unique and
        /// between 0 and 31. C# masks an int shift count to five bits, so a value of 32 would land
        /// on bit 0. The gaps (3, and 6 to 9) are unused bits; for example CHIME_COMFORT = 4 is bit
        /// value 16 and CHIME_CLEAR = 15 is 32768.
        /// </summary>
        public enum ChimeType
        {
            CHIME_FARMING = 0,
            CHIME_COOKING,
            CHIME_STABILITY,
            CHIME_COMFORT = 4,
            CHIME_INDUSTRY,
            CHIME_STORM = 10,
            CHIME_SNOW,
            CHIME_SNOWSTORM,
            CHIME_MISTLANDS_STORM,
            CHIME_ASHRAIN,
            CHIME_CLEAR,
        }

        /// <summary>
        /// Links the weather chimes (values 10 to 15) to a weather mode. Its keys also define which
        /// chimes NumWeatherChimes and GetWeatherChimes count.
        /// </summary>
        public static Dictionary<ChimeType, PerkConfig.WeatherMode> s_weatherChimeMap = new Dictionary<ChimeType, PerkConfig.WeatherMode>
        {
            { ChimeType.CHIME_STORM, PerkConfig.WeatherMode.WEATHER_STORM },
            { ChimeType.CHIME_SNOW, PerkConfig.WeatherMode.WEATHER_SNOW },
            { ChimeType.CHIME_SNOWSTORM, PerkConfig.WeatherMode.WEATHER_SNOWSTORM },
            { ChimeType.CHIME_MISTLANDS_STORM, PerkConfig.WeatherMode.WEATHER_MISTLANDS_STORM },
            { ChimeType.CHIME_ASHRAIN, PerkConfig.WeatherMode.WEATHER_ASHRAIN },
            { ChimeType.CHIME_CLEAR, PerkConfig.WeatherMode.WEATHER_CLEAR }
        };

        [HarmonyPatch(typeof(ZDOMan), "Load")]
        public class ZDOMan_Load_Patch
        {
            /// <summary>
            /// Runs after the world's saved objects are loaded and hands control to
            /// ServerManager.Initialize.
            /// </summary>
            public static void Postfix(ZDOMan __instance)
            {
                ServerManager.Initialize();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        public class ZNetScene_Awake_Patch
        {
            /// <summary>
            /// Attaches this component to the registered prefab so that every instance spawned from
            /// it carries the component. The null check keeps a repeated scene Awake from adding a
            /// second copy.
            /// </summary>
            public static void Postfix(ZNetScene __instance)
            {
                GameObject p = __instance.GetPrefab(s_prefabName);
                if (p != null)
                {
                    s_skylaPrefab = p;
                    if (p.GetComponent<Skyla>() == null)
                        p.AddComponent<Skyla>();
                }
                AddToHammer(s_skylaPrefab);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        public static class ZNetAwakePatch
        {
            /// <summary>
            /// Registers the remote call handlers of both managers each time the network layer
            /// starts.
            /// </summary>
            public static void Postfix(ZNet __instance)
            {
                ServerManager.RegisterRPC();
                LocalManager.RegisterRPC();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        static class ZNetScene_Destroy_Patch
        {
            /// <summary>
            /// The prefix always returns true, so the game's own destroy still runs. It only tells
            /// LocalManager to drop the instance's object data first.
            /// </summary>
            static bool Prefix(ZNetScene __instance, GameObject go)
            {
                Skyla skylaComponent = go.GetComponent<Skyla>();
                if (skylaComponent != null) {
                    LocalManager.RemoveSkyla(skylaComponent.m_nview.GetZDO());
                }
                return true;
            }
        }

        /// <summary>
        /// Charge between 0 and 1 as callers see it. An invalid network view or an inactive
        /// instance reads as 0 even when a charge is stored.
        /// </summary>
        public float GetSkylaPower()
        {
            if (!this.m_nview.IsValid())
                return 0f;
            if (!this.IsActive())
                return 0f;
            return this.m_nview.GetZDO().GetFloat(c_zdoSkylaPower, 0f);
        }

        /// <summary>
        /// Radius in meters from the object data. It is 0 when the view is invalid or no radius was
        /// ever set, which makes IsInside reject every point unless a grace is given.
        /// </summary>
        public float GetRadius()
        {
            return this.m_nview.IsValid() ? this.m_nview.GetZDO().GetFloat(c_zdoSkylaRadius, 0f) : 0.0f;
        }

        /// <summary>
        /// Caps the requested radius at LocalManager's limit for this instance before storing it.
        /// For example, a request of 40 with a limit of 30 stores 30, and lower values pass through
        /// unchanged.
        /// </summary>
        public void SetRadius(float radius)
        {
            radius = Math.Min(radius, LocalManager.GetMaxRadiusForSkyla(this));
            this.m_nview.GetZDO().Set(c_zdoSkylaRadius, radius);
        }

        /// <summary>
        /// Returns the seconds since the previous call, measured in network time, with the last
        /// timestamp kept in the object data under "SkylaTime". The first call finds no stamp,
        /// defaults it to now and returns 0. Each call overwrites the stamp, so a second caller
        /// would see a shortened interval.
        /// </summary>
        private double GetDeltaTime()
        {
            DateTime now = ZNet.instance.GetTime();
            DateTime time = new DateTime(this.m_nview.GetZDO().GetLong("SkylaTime", now.Ticks));
            double deltaTime = (now - time).TotalSeconds;
            this.m_nview.GetZDO().Set("SkylaTime", now.Ticks);
            return deltaTime;
        }

        public void Start()
        {
            this.m_nview = this.GetComponent<ZNetView>();
            this.m_nview.IsValid();
        }

        /// <summary>
        /// Sets up one instance: caches components and hides the radius marker until UpdateMarker
        /// shows it. Only when the object has valid network data does it join the local list, start
        /// the once-per-second UpdateState loop, register remote calls and notify LocalManager.
        /// Instances without valid data stay out of every static query.
        /// </summary>
        void Awake()
        {
            // Local wall-clock start of the glow pulse; UpdateVFX measures the pulse phase from
            // this moment.
            this.m_awakeTime = System.DateTime.Now;

            this.m_piece = this.GetComponent<Piece>();
            this.m_lightSource = this.GetComponent<UnityEngine.Light>();
            this.m_circleProjector = base.GetComponentInChildren<CircleProjector>();
            if (this.m_circleProjector != null)
                this.m_circleProjector.gameObject.SetActive(false);
            this.m_nview = this.GetComponent<ZNetView>();
            bool validZdo = this.m_nview.IsValid() && this.m_nview.GetZDO() != null;
            if(validZdo)
            {
                s_localSkylaList.Add(this);
                base.InvokeRepeating("UpdateState", 0.0f, 1f);
                // Fills in the stored creator name when it is empty. This works only if the
                // creator is a loaded player; otherwise the owner line in the hover text stays
                // blank.
                if (m_nview.GetZDO().GetString("CreatorName", "").Length == 0)
                {
                    Player player = Player.GetPlayer(m_piece.GetCreator());
                    if (player != null)
                        m_nview.GetZDO().Set("CreatorName", player.GetPlayerName());
                }
                m_nview.Register<long>("ToggleEnabled", RPC_ToggleEnabled);
                m_nview.Register<long>("TogglePermitted", RPC_TogglePermitted);
                m_nview.Register<int>("AddChime", RPC_AddChime);
                m_nview.Register<long>("RequestSetup", RPC_RequestSetup);
                m_nview.Register<bool>("RequestSetupResponse", RPC_RequestSetupResponse);

                LocalManager.AddSkyla(this.m_nview.GetZDO());
            }
        }

        /// <summary>
        /// Removing the instance from the set keeps static queries from touching destroyed objects.
        /// </summary>
        void OnDestroy()
        {
            s_localSkylaList.Remove(this);
        }

        /// <summary>
        /// Walks every ChimeType value and spawns that chime's item prefab 1 unit above the piece
        /// for each chime in the bitfield. Chimes whose mapped prefab is null drop nothing.
        /// </summary>
        public void DropResources()
        {
            foreach(ChimeType t in Enum.GetValues(typeof(ChimeType)))
            {
                if (!HasChime(t))
                    continue;
                GameObject prefab = PerkConfig.s_chimePrefabMap[t];
                if (prefab != null)
                    UnityEngine.Object.Instantiate<GameObject>(prefab, this.transform.position + Vector3.up, Quaternion.identity);
            }
        }

        /// <summary>
        /// Charge step that runs every second on the owning peer only. The elapsed time is clamped
        /// to 0..5 s, so a long pause (for example 600 s since the last tick) adds at most 5 s of
        /// charge and a backwards clock adds none. With a power-up time of 60 s, each 1 s tick adds
        /// about 0.0167 and full charge takes a minute. The timestamp is refreshed even while the
        /// piece is inactive, so time spent deactivated never counts.
        /// </summary>
        private void UpdateState()
        {
            if (this.m_nview.IsValid() && this.m_nview.IsOwner())
            {
                float dt = (float)Math.Max(0.0, Math.Min(5.0, GetDeltaTime()));
                if (this.IsActive())
                {
                    float skylaPower = Math.Min(1f, GetSkylaPower() + dt / SkylaConfig.PowerUpTimeSecs());
                    // An owner in god mode charges the piece to full at once.
                    if (Player.m_localPlayer != null && IsOwner(Player.m_localPlayer.GetPlayerID()) && Player.m_localPlayer.InGodMode())
                        skylaPower = 1f;
                    this.m_nview.GetZDO().Set(c_zdoSkylaPower, skylaPower);
                }
            }
        }

        public void Update()
        {
            UpdateVFX();
            this.UpdateMarker();
        }

        /// <summary>
        /// Runs every frame on every peer. While the piece is charging, emitFactor =
        /// (cos(2πt/4)·0.5 + 0.5)·power, a 4-second pulse whose peak equals the charge. At power
        /// 0.5 it swings between 0 and 0.5, reaching 0.5 at t = 0 and 0 at t = 2. At full charge it
        /// stays at 1, and an inactive piece gives 0.
        /// </summary>
        private void UpdateVFX()
        {
            // The renderer is found lazily and retried each frame until a child mesh exists.
            if (this.m_model == null)
            {
                this.m_model = this.GetComponentInChildren<MeshRenderer>();
                if (this.m_model == null)
                    return;
            }
            // Multiplying the color by 4.8 also scales alpha, so alpha is reset to 1. The emission
            // then blends from black by emitFactor, and the light scales from 0 to 3 by the same
            // factor.
            Color emissiveColor = UnityEngine.Color.white * c_fullRuneIntensity;
            emissiveColor.a = 1f;
            float t = (float)((System.DateTime.Now - m_awakeTime).TotalSeconds);
            float currentPower = GetSkylaPower();
            float emitFactor = IsActive()
                ? (currentPower < 1f
                    ? ((float)(System.Math.Cos((t / c_pulseTimeSecs) * System.Math.PI * 2) * 0.5 + 0.5) * currentPower)
                    : 1f)
                : 0f;
            // Reading material gives this renderer its own material instance, so one piece's glow
            // does not change other pieces.
            this.m_model.material.SetColor("_EmissionColor", UnityEngine.Color.Lerp(UnityEngine.Color.black, emissiveColor, emitFactor));
            if (this.m_lightSource != null)
                this.m_lightSource.intensity = c_fullLightIntensity * emitFactor;
        }

        /// <summary>
        /// Weather and mist protection default to on (see CheckPublicAccess), so an active instance
        /// protects unless the owner turned the flag off.
        /// </summary>
        public bool ProtectsFromWeather()
        {
            return IsActive() && CheckPublicAccess(ActionType.PROTECTION_WEATHER);
        }

        public bool ProtectsFromMist()
        {
            return IsActive() && CheckPublicAccess(ActionType.PROTECTION_MIST);
        }

        /// <summary>
        /// Sends this object's data to peers right away; it is called after each local state
        /// change.
        /// </summary>
        public void Broadcast()
        {
            ZDOMan.instance.ForceSendZDO(this.m_nview.GetZDO().m_uid);
        }

        /// <summary>
        /// Called only from the SetCreator patch on the owning peer. It records the creator name,
        /// stores the default radius capped by LocalManager's limit (SetRadius applies the same cap
        /// again), registers the data with LocalManager and pushes the new state out.
        /// </summary>
        void OnPlaced(long playerID)
        {
            Player player = Player.GetPlayer(playerID);
            if (player != null)
                this.m_nview.GetZDO().Set("CreatorName", player.GetPlayerName());
            SetRadius(Math.Min(LocalManager.GetMaxRadiusForSkyla(this), s_defaultSkylaRadius));
            LocalManager.AddSkyla(this.m_nview.GetZDO());
            Broadcast();
        }

        /// <summary>
        /// Shows the radius circle only while the local player is in build mode and the radius is
        /// positive. The projector's radius is refreshed every frame, so radius changes show at
        /// once.
        /// </summary>
        void UpdateMarker()
        {
            if (Player.m_localPlayer != null && m_circleProjector != null)
            {
                float radius = GetRadius();
                bool visible = (Player.m_localPlayer.InPlaceMode() && this.m_nview.IsValid() && radius > 0f);
                this.m_circleProjector.m_radius = radius;
                this.m_circleProjector.gameObject.SetActive(visible);
            }
        }

        public bool IsActive()
        {
            return this.m_nview.IsValid() && this.m_nview.GetZDO().GetBool(c_zdoIsActive, false);
        }

        public void SetActive(bool active)
        {
            if (this.m_nview.IsValid())
                this.m_nview.GetZDO().Set(c_zdoIsActive, active);
        }

        /// <summary>
        /// The owner is the piece's creator id. This is not the peer that owns the network object,
        /// which RPC_RequestSetup can reassign.
        /// </summary>
        public long GetOwner()
        {
            return this.m_piece.GetCreator();
        }

        public bool IsOwner(long playerID)
        {
            return this.m_piece.GetCreator() == playerID;
        }

        public string GetOwnerName()
        {
            return this.m_nview.IsValid() ? this.m_nview.GetZDO().GetString("CreatorName", "") : "";
        }

        /// <summary>
        /// Handles the use key; holding it is ignored. The creator toggles activation, or opens
        /// setup with Left Shift held. A god-mode player can toggle any instance. Anyone else can
        /// only add or remove themselves on the permitted list, and only while the piece is
        /// inactive. Every change goes out as a remote call whose handler acts only on the peer
        /// that owns the object.
        /// </summary>
        public bool Interact(Humanoid h, bool hold, bool alt)
        {
            if (hold) return false;
            if (!h.IsPlayer())
                return false;
            Player player = h as Player;
            if (IsOwner(player.GetPlayerID()))
            {
                if (UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftShift))
                    m_nview.InvokeRPC("RequestSetup", player.GetPlayerID());
                else
                    m_nview.InvokeRPC("ToggleEnabled", player.GetPlayerID());
                return true;
            }
            if (player.m_godMode)
            {
                m_nview.InvokeRPC("ToggleEnabled", player.GetPlayerID());
                return true;
            }

            if (!IsActive())
            {
                m_nview.InvokeRPC("TogglePermitted", player.GetPlayerID());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false for items that are not in PerkConfig's chime map. A chime is accepted only
        /// from the creator, only while the piece is inactive and only if the chime is not already
        /// present. Otherwise a message explains the refusal, true is returned and the item stays
        /// in the inventory. On success, one item is removed from the user's inventory.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (PerkConfig.s_chimeMap.ContainsKey(item.m_shared.m_name))
            {
                if ((user as Player).GetPlayerID() != GetOwner())
                {
                    user.Message(MessageHud.MessageType.Center, "Only the owner may apply chimes");
                    return true;
                }
                if (IsActive())
                {
                    user.Message(MessageHud.MessageType.Center, "A Skýla must be deactivated to receive a chime");
                    return true;
                }
                ChimeType chime = PerkConfig.s_chimeMap[item.m_shared.m_name];
                if (HasChime(chime))
                {
                    user.Message(MessageHud.MessageType.Center, "This Skýla already has this chime");
                    return true;
                }
                m_nview.InvokeRPC("AddChime", (int)chime);
                user.ShowRemovedMessage(item, 1);
                user.GetInventory().RemoveItem(item.m_shared.m_name, 1, -1, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the highest charge among active instances that cover the point, or 0 when none
        /// do.
        /// </summary>
        public static float FindMaxSkylaPower(Vector3 point)
        {
            float maxPower = 0f;
            foreach (Skyla skyla in s_localSkylaList)
            {
                if (skyla.IsActive() && skyla.IsInside(point, 0f, 1f))
                    maxPower = Math.Max(maxPower, skyla.GetSkylaPower());
            }
            return maxPower;
        }

        public static bool CanUseWagon(Vagon v, Character user)
        {
            return CanUseVehicle(v.gameObject.GetComponent<Piece>(), user as Player, ActionType.ACTION_USE_WAGON);
        }

        public static bool CanUseShip(Ship s, Character user)
        {
            return CanUseVehicle(s.gameObject.GetComponent<Piece>(), user as Player, ActionType.ACTION_USE_SHIP);
        }

        /// <summary>
        /// Blocks a player from a ship or wagon only when some active instance covers the vehicle,
        /// has not opened that action to the public, counts the vehicle's creator as permitted (as
        /// creator or on its list) and does not count the user. A vehicle built by someone the
        /// instance does not permit is therefore not guarded. God mode skips every check.
        /// </summary>
        private static bool CanUseVehicle(Piece vehiclePiece, Player user, ActionType action)
        {
            long creator = vehiclePiece.GetCreator();
            if (user.m_godMode)
                return true;
            foreach (Skyla skyla in s_localSkylaList)
            {
                if (skyla.IsActive() && skyla.IsInside(vehiclePiece.transform.position, 0f, 1f) && !skyla.CheckPublicAccess(action)
                    && skyla.IsPermitted(creator) && !skyla.IsPermitted(user.GetPlayerID()))
                {
                    user.Message(MessageHud.MessageType.Center, "You are prevented by a Skýla");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True if any covering active instance has the chime, using its full radius.
        /// </summary>
        public static bool ChimeApplies(Vector3 point, ChimeType perk)
        {
            foreach(Skyla skyla in s_localSkylaList)
            {
                if (skyla.IsInside(point, 0f, 1f) && skyla.IsActive() && skyla.HasChime(perk))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the weather mode of the first covering active instance whose stored mode differs
        /// from WEATHER_NONE. When overlapping instances hold different modes, the set's iteration
        /// order decides which one wins.
        /// </summary>
        public static PerkConfig.WeatherMode FindWeatherMode(Vector3 point)
        {
            foreach (Skyla skyla in s_localSkylaList)
            {
                if(skyla.IsInside(point, 0f, 1f) && skyla.IsActive())
                {
                    var mode = skyla.GetStormChimeWeatherMode();
                    if (mode != PerkConfig.WeatherMode.WEATHER_NONE)
                        return mode;
                }
                    
            }
            return PerkConfig.WeatherMode.WEATHER_NONE;
        }

        public PerkConfig.WeatherMode GetStormChimeWeatherMode()
        {
            if (!m_nview.IsValid())
                return PerkConfig.WeatherMode.WEATHER_NONE;
            return (PerkConfig.WeatherMode)m_nview.GetZDO().GetInt(c_zdoWeatherMode, 0);
        }

        /// <summary>
        /// Unlike the getter, this writes without checking the network view, so callers must hold a
        /// valid view.
        /// </summary>
        public void SetStormChimeWeatherMode(PerkConfig.WeatherMode weather)
        {
            m_nview.GetZDO().Set(c_zdoWeatherMode, (int)weather);

        }

        /// <summary>
        /// Uses each instance's full radius; ProtectsFromWeather also requires the instance to be
        /// active.
        /// </summary>
        public static bool CheckWeatherProtection(Vector3 point)
        {
            foreach (Skyla skyla in s_localSkylaList)
            {
                if (skyla.IsInside(point, 0f, 1f) && skyla.ProtectsFromWeather())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The mist radius scales with charge, so a radius of 20 at charge 0.5 protects within 10 m
        /// horizontally. Inactive instances report charge 0, which gives a zero radius that no
        /// point can be strictly inside.
        /// </summary>
        public static bool CheckMistProtection(Vector3 point)
        {
            foreach (Skyla skyla in s_localSkylaList)
            {
                if (skyla.IsInside(point, 0f, skyla.GetSkylaPower())
                    && skyla.ProtectsFromMist()
                )
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Denies an action at a point if any instance covering it refuses the player. The area is
        /// widened by a grace: 3 m for terrain edits, and 1.5 times the local player's auto-pickup
        /// range for auto pickup (a range of 2 gives 3 m). Inactive instances still cover the
        /// point, but IsPermitted lets everything except removal through, so they only block
        /// removal.
        /// </summary>
        public static bool CheckAccess(Character c, Vector3 point, ActionType action)
        {
            float grace = 0.0f;
            switch (action)
            {
                case ActionType.ACTION_TERRAIN_MODIFICATION:
                    grace = 3f;
                    break;
                case ActionType.ACTION_AUTO_PICKUP:
                    grace = Player.m_localPlayer.m_autoPickupRange * 1.5f;
                    break;
            }
            foreach(Skyla skyla in s_localSkylaList)
            {
                if (skyla.IsInside(point, grace, 1f) && !skyla.IsPermitted(c, action))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Ignores actions that have no public-access key.
        /// </summary>
        public void SetPublicAccess(ActionType action, bool allow)
        {
            string key;
            if (s_zdoAccessMap.TryGetValue(action, out key))
                this.m_nview.GetZDO().Set(key, allow);
        }

        /// <summary>
        /// Reads the stored flag. When it was never set, it defaults to true for weather and mist
        /// protection and to false for the other keyed actions. Actions without a key are never
        /// public.
        /// </summary>
        public bool CheckPublicAccess(ActionType action)
        {
            string key;
            bool protect = action == ActionType.PROTECTION_WEATHER || action == ActionType.PROTECTION_MIST;
            return (s_zdoAccessMap.TryGetValue(action, out key))
                ? this.m_nview.GetZDO().GetBool(key, protect) : false;
        }

        /// <summary>
        /// ORs the chime's bit into the stored field, so adding a chime that is already present
        /// leaves the field unchanged. For example, a field of 1 (farming) plus CHIME_COMFORT gives
        /// 1 | 16 = 17.
        /// </summary>
        public void AddChime(ChimeType chime)
        {
            int chimeBitfield = this.m_nview.GetZDO().GetInt(c_zdoChimeBitvector, 0);
            this.m_nview.GetZDO().Set(c_zdoChimeBitvector, chimeBitfield | (1 << (int)chime));
        }

        public bool HasChime(ChimeType chime)
        {
            int chimeBitfield = m_nview.GetZDO().GetInt(c_zdoChimeBitvector, 0);
            return (chimeBitfield & (1 << (int)chime)) != 0;
        }

        /// <summary>
        /// Counts set bits among the weather chime keys only; other chimes are not counted.
        /// </summary>
        public int NumWeatherChimes()
        {
            int chimeBitfield = m_nview.GetZDO().GetInt(c_zdoChimeBitvector, 0);
            int weatherBits = 0;
            foreach(ChimeType ct in s_weatherChimeMap.Keys)
            {
                if ((chimeBitfield & (1 << (int)ct)) != 0)
                    weatherBits++;
            }
            return weatherBits;
        }

        public List<Skyla.ChimeType> GetWeatherChimes()
        {
            List<Skyla.ChimeType> appliedChimes = new List<Skyla.ChimeType>();
            int chimeBitfield = m_nview.GetZDO().GetInt(c_zdoChimeBitvector, 0);
            foreach (ChimeType ct in s_weatherChimeMap.Keys)
            {
                if ((chimeBitfield & (1 << (int)ct)) != 0)
                {
                    appliedChimes.Add(ct);
                }
            }
            return appliedChimes;
        }

        /// <summary>
        /// Decides one player's right to an action here. An inactive instance allows everything
        /// except removing it, and non-players are refused. God mode or the creator always pass.
        /// Players on the permitted list pass for everything except removal, and anyone else passes
        /// only if the action is public. A refusal shows a message, except for auto pickup.
        /// </summary>
        public bool IsPermitted(Character c, ActionType action)
        {
            if (!IsActive() && (action != ActionType.ACTION_REMOVE_SKYLA))
                return true;
            if (c == null || !c.IsPlayer())
                return false;
            Player player = c as Player;
            if (player != null)
            {
                bool isPermitted = player.m_godMode || IsOwner(player.GetPlayerID()) || (OnPermittedList(player) && action != ActionType.ACTION_REMOVE_SKYLA);
                if (isPermitted)
                    return true;
                if (CheckPublicAccess(action))
                    return true;
                if(action != ActionType.ACTION_AUTO_PICKUP)
                    player.Message(MessageHud.MessageType.Center, "You are prevented by a Skýla");
            }
            return false;
        }

        /// <summary>
        /// Delegates to the id check, which also counts the creator.
        /// </summary>
        private bool OnPermittedList(Player p)
        {
            return IsPermitted(p.GetPlayerID());
        }

        /// <summary>
        /// Vertical cylinder test: the horizontal distance must be strictly below radius × scale +
        /// grace, and the height difference below 50. With radius 15, scale 1 and grace 3, a point
        /// 17.9 m away counts and one at 18 m does not.
        /// </summary>
        bool IsInside(Vector3 point, float grace, float radiusScale = 1f)
        {
            return Utils.DistanceXZ(this.transform.position, point) < this.GetRadius() * radiusScale + grace
                && Math.Abs(this.transform.position.y - point.y) < c_halfHeight;
        }

        public string GetHoverName()
        {
            return c_skylaName;
        }

        /// <summary>
        /// Starts with the charge percentage, truncated (0.837 shows 83%). Use-key hints then
        /// depend on the viewer: the creator or a god-mode player sees activate or deactivate, and
        /// the creator also sees setup and, while inactive, adding chimes. Others see permit or
        /// unpermit while the piece is inactive. Owner name, permitted names and chimes follow, and
        /// Localize resolves the $KEY_Use tokens.
        /// </summary>
        public string GetHoverText()
        {
            StringBuilder msb = new StringBuilder(256);
            if (!this.m_nview.IsValid())
                return "";
            if (IsActive())
                msb.Append(string.Format("{0} is {1}% charged", c_skylaShortName, (int)(GetSkylaPower() * 100f)));

            bool isOwner = m_piece.GetCreator() == Player.m_localPlayer.GetPlayerID();
            if (Player.m_localPlayer.m_godMode | isOwner)
            {
                if (IsActive())
                    msb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] : Deactivate");
                else
                    msb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] : Activate");

                if (isOwner)
                {
                    msb.Append("\n[<color=yellow><b>Shift + $KEY_Use</b></color>] : Setup");
                    if (!IsActive())
                        msb.Append($"\n[<color=yellow><b>1-8</b></color>] Add Chime");
                }
            }
            else if (!IsActive())
            {
                if (OnPermittedList(Player.m_localPlayer))
                    msb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] : Unpermit");
                else
                    msb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] : Permit");
            }
            msb.Append("\nOwner: " + GetOwnerName());
            AddUserList(msb);
            AddChimeList(msb);
            return Localization.instance.Localize(msb.ToString());
        }

        /// <summary>
        /// Runs on the object's current owner. If the requesting player is the creator, it pushes
        /// the data to the requesting peer, hands network ownership to that peer and replies so
        /// that peer's setup GUI opens. After that, owner-only code such as UpdateState and these
        /// handlers runs on the new owner. Other requests are dropped without a reply.
        /// </summary>
        void RPC_RequestSetup(long uid, long playerID)
        {
            if (IsOwner(playerID))
            {
                ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
                m_nview.GetZDO().SetOwner(uid);
                m_nview.InvokeRPC(uid, "RequestSetupResponse", true);
            }
        }

        void RPC_RequestSetupResponse(long uid, bool allowed)
        {
            if(allowed)
                CalvoTo.GUI.SkylaGUI.ToggleGUI(this);
        }

        /// <summary>
        /// Flips activation on the owner only. IsActive is read after the flip, so the spawned
        /// effect matches the new state.
        /// </summary>
        void RPC_ToggleEnabled(long uid, long playerID)
        {
            if (this.m_nview.IsOwner())
            {
                this.SetActive(!IsActive());
                Broadcast();
                UnityEngine.Object.Instantiate<GameObject>(
                    IsActive() ? Assets.s_activateFXPrefab : Assets.s_deactivateFXPrefab,
                    this.transform.position + Vector3.up * 1.6f,
                    this.transform.rotation);
            }
        }

        /// <summary>
        /// Works only while the piece is inactive and toggles the caller on the permitted list. For
        /// the creator, IsPermitted is already true, and RemovePermitted finds no stored entry, so
        /// nothing changes. The stored name is empty if the player is not loaded.
        /// </summary>
        void RPC_TogglePermitted(long uid, long playerID)
        {
            if (this.m_nview.IsOwner() && !IsActive())
            {
                if (IsPermitted(playerID))
                {
                    RemovePermitted(playerID);
                }
                else
                {
                    AddPermitted(playerID, Player.GetPlayer(playerID)?.GetPlayerName() ?? "");
                }
                Broadcast();
            }
        }

        /// <summary>
        /// Sets the chime bit on the owner and shares it; the effect spawns only while this
        /// component is enabled.
        /// </summary>
        void RPC_AddChime(long uid, int chime)
        {
            if(this.m_nview.IsOwner())
            {
                AddChime((ChimeType)chime);
                Broadcast();
                if (enabled)
                    UnityEngine.Object.Instantiate(
                        Assets.s_applyBlessingFXPrefab,
                        this.transform.position + Vector3.up * 1.6f,
                        this.transform.rotation);
            }
        }

        /// <summary>
        /// Reads the list stored as a "permitted" count plus "pu_id"+i and "pu_name"+i entries,
        /// skipping entries whose id is 0.
        /// </summary>
        List<KeyValuePair<long, string>> GetPermittedPlayers()
        {
            List<KeyValuePair<long, string>> users = new List<KeyValuePair<long, string>>();
            if (this.m_nview.IsValid())
            {
                int num = this.m_nview.GetZDO().GetInt("permitted", 0);
                for (int i = 0; i < num; ++i)
                {
                    long id = this.m_nview.GetZDO().GetLong("pu_id" + i, 0L);
                    string name = this.m_nview.GetZDO().GetString("pu_name" + i, "");
                    if (id != 0L)
                        users.Add(new KeyValuePair<long, string>(id, name));
                }
            }
            return users;
        }

        /// <summary>
        /// Rewrites the count and every entry. Keys beyond a shrunken count stay in the data, but
        /// reads stop at the count, so they are ignored.
        /// </summary>
        void SetPermittedPlayers(List<KeyValuePair<long, string>> users)
        {
            if (!this.m_nview.IsValid())
                return;
            this.m_nview.GetZDO().Set("permitted", users.Count);
            for (int index = 0; index < users.Count; ++index)
            {
                KeyValuePair<long, string> user = users[index];
                this.m_nview.GetZDO().Set("pu_id" + index, user.Key);
                this.m_nview.GetZDO().Set("pu_name" + index, user.Value);
            }
        }

        /// <summary>
        /// The creator always counts; other players are found by a linear scan of the stored list.
        /// </summary>
        bool IsPermitted(long playerID)
        {
            if (this.m_piece.GetCreator() == playerID)
                return true;
            foreach (KeyValuePair<long, string> user in GetPermittedPlayers())
            {
                if (user.Key == playerID)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns early if the id is already listed, so there are no duplicates; new players go at
        /// the end.
        /// </summary>
        void AddPermitted(long playerID, string playerName)
        {
            List<KeyValuePair<long, string>> permittedPlayers = GetPermittedPlayers();
            foreach (KeyValuePair<long, string> keyValuePair in permittedPlayers)
            {
                if (keyValuePair.Key == playerID)
                    return;
            }
            permittedPlayers.Add(new KeyValuePair<long, string>(playerID, playerName));
            SetPermittedPlayers(permittedPlayers);
        }

        /// <summary>
        /// Writes the list back only when an entry was actually removed.
        /// </summary>
        void RemovePermitted(long playerID)
        {
            List<KeyValuePair<long, string>> permittedPlayers = GetPermittedPlayers();
            if (permittedPlayers.RemoveAll(x => x.Key == playerID) > 0)
                SetPermittedPlayers(permittedPlayers);
        }

        /// <summary>
        /// Appends the permitted names, comma-separated, after the c_permittedName label; it
        /// appends nothing when the list is empty.
        /// </summary>
        void AddUserList(StringBuilder text)
        {
            List<KeyValuePair<long, string>> permittedPlayers = GetPermittedPlayers();
            if (permittedPlayers.Count == 0)
                return;
            text.Append($"\n{c_permittedName}: ");
            for (int index = 0; index < permittedPlayers.Count; ++index)
            {
                text.Append(permittedPlayers[index].Value);
                if (index != permittedPlayers.Count - 1)
                    text.Append(", ");
            }
        }

        /// <summary>
        /// Lists the names of chimes found in PerkConfig's power name map, each followed by ", ",
        /// then puts the count of weather chimes on its own line.
        /// </summary>
        void AddChimeList(StringBuilder text)
        {
            bool chimes = false;
            foreach (ChimeType ch in PerkConfig.s_powerNameMap.Keys)
            {
                if(HasChime(ch))
                {
                    if (!chimes)
                    {
                        text.Append($"\nChimes: ");
                        chimes = true;
                    }
                    
                    text.Append($"{PerkConfig.s_powerNameMap[ch]}, ");
                }    
            }

            int weatherChimes = NumWeatherChimes();
            if (weatherChimes > 0)
            {
                text.Append($"\nWeather Chimes: {weatherChimes}");
            }
        }

        /// <summary>
        /// Registers the piece with the build hammer. It takes the first loaded piece table whose
        /// name contains "_HammerPieceTable", sets the piece's display name, adds the prefab once,
        /// removes the "guard_stone" prefab from that table and disables that prefab's Piece
        /// component. Prefabs without a Piece are ignored.
        /// </summary>
        public static void AddToHammer(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
                return;
            PieceTable pieceTable = null;
            foreach (PieceTable table in Resources.FindObjectsOfTypeAll(typeof(PieceTable)))
            {
                if (table.gameObject.name.Contains("_HammerPieceTable"))
                {
                    pieceTable = table;
                    break;
                }
            }
            piece.m_name = c_skylaName;
            if (pieceTable != null)
            {
                if (!pieceTable.m_pieces.Contains(prefab))
                    pieceTable.m_pieces.Add(prefab);
                pieceTable.m_pieces.Remove(ZNetScene.instance.GetPrefab("guard_stone").gameObject);
            }
            ZNetScene.instance.GetPrefab("guard_stone").GetComponent<Piece>().enabled = false;
        }

    }
}
