/*
 * Adds three more chime and ward hooks. Comfort gets a flat bonus inside a comfort chime. The
 * local player's weather is overridden by the ward's weather mode. Removing a ward piece also lets
 * its Skyla component drop its own resources.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CalvoTo {

    class SE_Rested_Patch {
        [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", new Type[] { typeof(bool), typeof(Vector3) })]
        public static class SE_Rested_CalculateComfortLevel_Patch {
            public static void Postfix(bool inShelter, Vector3 position, ref int __result) {
                if (Skyla.ChimeApplies(position, Skyla.ChimeType.CHIME_COMFORT))
                    __result = __result + PerkConfig.Comfort.c_comfortBoost;
            }
        }
    }

    class EnvManPatch {
        [HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
        public static class EnvMan_GetEnvironmentOverride_Patch {
            public static void Postfix(EnvMan __instance, ref string __result) {
                // An existing override is left alone, and without a local player there is no
                // position to check.
                if (__result == null && Player.m_localPlayer != null) {
                    switch (Skyla.FindWeatherMode(Player.m_localPlayer.transform.position)) {
                    // WEATHER_NONE, and any value not listed, keeps the null result, so normal
                    // weather applies.
                    case PerkConfig.WeatherMode.WEATHER_NONE: break;
                    case PerkConfig.WeatherMode.WEATHER_SNOW:
                        // Snow and blizzard pick a twilight variant at night; the other modes use
                        // one environment name at all hours.
                        __result = __instance.IsDay() ? "Snow" : "Twilight_Snow";
                        break;
                    case PerkConfig.WeatherMode.WEATHER_STORM:
                        __result = "ThunderStorm";
                        break;
                    case PerkConfig.WeatherMode.WEATHER_SNOWSTORM:
                        __result = __instance.IsDay() ? "SnowStorm" : "Twilight_SnowStorm";
                        break;
                    case PerkConfig.WeatherMode.WEATHER_MISTLANDS_STORM:
                        __result = "Mistlands_thunder";
                        break;
                    case PerkConfig.WeatherMode.WEATHER_ASHRAIN:
                        __result = "Ashrain";
                        break;
                    case PerkConfig.WeatherMode.WEATHER_CLEAR:
                        __result = "Clear";
                        break;
                    }
                }
            }
        }
    }

    class PiecePatch {
        [HarmonyPatch(typeof(Piece), "DropResources")]
        public static class Piece_DropResources_Patch {
            public static void Postfix(Piece __instance) {
                // Runs after the piece's own drop, and acts only on pieces that carry a Skyla
                // component.
                Skyla skyla = __instance.GetComponent<Skyla>();
                if (skyla != null)
                    skyla.DropResources();
            }
        }
    }
}
