/*
 * Registers the three ward limits as config entries through the mod instance and exposes their
 * current values through small accessors.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CalvoTo {
    public class SkylaConfig {
        public static ConfigEntry<float> s_totalSkylaAreaLimit;
        public static ConfigEntry<float> s_maxSingleSkylaRadius;
        public static ConfigEntry<int> s_skylaPowerUpTime;

        public static void SetupConfig(Mod instance) {
            // For scale, one circle at the default 32 m radius covers about 3217 m², roughly a
            // third of this default.
            s_totalSkylaAreaLimit = instance.SyncedConfig("Config", "TotalPlayerAreaLimit", 9600f,
                "The total area (in m²) that any individual player may have covered by their Skýla (active or otherwise).");
            s_maxSingleSkylaRadius = instance.SyncedConfig("Config", "WardMaxRadius", 32f,
                "The maximum radius (in m) that any single Skýla may have.");
            s_skylaPowerUpTime = instance.SyncedConfig("Config", "PowerUpTime", 3600, 
                "The time (in seconds) taken for a Skýla to reach full power. Valheim's normal day/night cycle lasts 1800 seconds (30 minutes)");
        }

        /// <summary>
        /// Each accessor reads Value on every call, and throws NullReferenceException if
        /// SetupConfig has not run yet.
        /// </summary>
        public static float TotalAreaLimit() => s_totalSkylaAreaLimit.Value;
        public static float MaxSkylaRadius() => s_maxSingleSkylaRadius.Value;
        public static int PowerUpTimeSecs() => s_skylaPowerUpTime.Value;
    }
}
