/*
 * Holds the static tables and constants that tie chime items to their effects. s_chimeMap is keyed
 * by an item's shared name, and the ObjectDB patch reads it to tag chime prefabs and fill
 * s_chimePrefabMap. The nested classes give the multipliers that the game patches apply when a
 * chime covers a position.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CalvoTo {
    public class PerkConfig {
        public static Dictionary<string, Skyla.ChimeType> s_chimeMap = new Dictionary<string, Skyla.ChimeType> {
            { "Chime of Fertility", Skyla.ChimeType.CHIME_FARMING},
            { "Chime of the Hearth", Skyla.ChimeType.CHIME_COOKING},
            { "Chime of Comfort", Skyla.ChimeType.CHIME_COMFORT},
            { "Chime of Industry", Skyla.ChimeType.CHIME_INDUSTRY},
            { "Snow Chime", Skyla.ChimeType.CHIME_SNOW},
            { "Blizzard Chime", Skyla.ChimeType.CHIME_SNOWSTORM},
            { "Chime of Ashes", Skyla.ChimeType.CHIME_ASHRAIN},
            { "Storm Chime", Skyla.ChimeType.CHIME_STORM},
            { "Tempest Chime", Skyla.ChimeType.CHIME_MISTLANDS_STORM},
            { "Balmy Chime", Skyla.ChimeType.CHIME_CLEAR},
        };
        public static Dictionary<Skyla.ChimeType, GameObject> s_chimePrefabMap = new Dictionary<Skyla.ChimeType, GameObject>();
        public static Dictionary<Skyla.ChimeType, string> s_powerNameMap = new Dictionary<Skyla.ChimeType, string> {
            { Skyla.ChimeType.CHIME_FARMING, "Fertility"},
            { Skyla.ChimeType.CHIME_COOKING, "Hearth"},
            { Skyla.ChimeType.CHIME_COMFORT, "Comfort"},
            { Skyla.ChimeType.CHIME_INDUSTRY, "Industry"},
        };
        public static Dictionary<WeatherMode, string> s_weatherNameMap = new Dictionary<WeatherMode, string>() {
            { WeatherMode.WEATHER_NONE, "<none>"},
            { WeatherMode.WEATHER_CLEAR, "Clear"},
            { WeatherMode.WEATHER_SNOW, "Snow"},
            { WeatherMode.WEATHER_STORM, "Storm"},
            { WeatherMode.WEATHER_SNOWSTORM, "Blizzard"},
            { WeatherMode.WEATHER_MISTLANDS_STORM, "Tempest"},
            { WeatherMode.WEATHER_ASHRAIN, "Ashrain"}
        };

        public class Farming {
            /// <summary>
            /// When a plant with a pickable grows under a fertility chime, a random draw below 0.5
            /// raises its stored harvest by c_harvestIncrease, so about half such plants yield one
            /// extra.
            /// </summary>
            public const float c_harvestIncreaseProbability = 0.5f;
            public const int c_harvestIncrease = 1;
            /// <summary>
            /// Multiplies the plant's grow time, so a 3000-second crop needs 2550 seconds.
            /// </summary>
            public const float c_growTimeFactor = 0.85f;
        }

        public class Cooking {
            /// <summary>
            /// Scales the time step fed to CookingStation.UpdateFuel, so fuel burns at half rate.
            /// </summary>
            public const float c_fuelBurnRateFactor = 0.5f;
            public const float c_cookingTimeFactor = 0.8f;
        }

        public class Comfort {
            public const int c_comfortBoost = 3;
        }

        public class Industry {
            /// <summary>
            /// Halves each fuel drop on a smelter: a drop from 10 to 9 is corrected to 9.5.
            /// </summary>
            public const float c_fuelBurnRateFactor = 0.5f;
            public const float c_bakeRateFactor = 1.2f;
        }

        public enum WeatherMode {
            WEATHER_NONE,
            WEATHER_SNOW,
            WEATHER_STORM,
            WEATHER_SNOWSTORM,
            WEATHER_MISTLANDS_STORM,
            WEATHER_ASHRAIN,
            WEATHER_CLEAR,
            WEATHER_MAX,
        }
    }
}
