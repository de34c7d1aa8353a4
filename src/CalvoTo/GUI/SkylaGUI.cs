/*
 * Builds a configuration window from a prefab, loads a ward's radius, access toggles and weather
 * mode into it, and writes the edited values back to that ward when closed. Init must run once
 * first: it clones the prefab, caches every widget by hierarchy path and wires the buttons and
 * slider. ToggleGUI opens or closes the window. ShowGUI stores the ward in s_activeWard, which
 * UpdateText and HideGUI then read. While the window is open the cursor is freed and camera and
 * player input are disabled; closing reverses this.
 */
using UnityEngine;
using UnityEngine.UI;
using static CalvoTo.Skyla;
using System.Collections.Generic;

namespace CalvoTo.GUI
{
    public class SkylaGUI
    {
        private const string c_GUIprefabName = "SkylaGUI";
        private static GameObject s_wardGUI = null;
        private static string s_titleTextName = "AegisRoot/AegisCanvas/Aegis/Title";
        private static Text s_titleText;

        private static string s_radiusSliderName = "AegisRoot/AegisCanvas/Aegis/Zone/RadiusSegment/RadiusSlider";
        private static Slider s_radiusSlider;

        private static string s_radiusTextName = "AegisRoot/AegisCanvas/Aegis/Zone/RadiusSegment/RadiusText";
        private static Text s_radiusText;

        private static string s_limitTextName = "AegisRoot/AegisCanvas/Aegis/Zone/LimitSegment/LimitText";
        private static Text s_limitText;

        private static string s_containerToggleName = "AegisRoot/AegisCanvas/Aegis/Protections/ContainerToggle";
        private static Toggle s_containerToggle;

        private static string s_doorToggleName = "AegisRoot/AegisCanvas/Aegis/Protections/DoorToggle";
        private static Toggle s_doorToggle;

        private static string s_signToggleName = "AegisRoot/AegisCanvas/Aegis/Protections/SignToggle";
        private static Toggle s_signToggle;

        private static string s_itemStandToggleName = "AegisRoot/AegisCanvas/Aegis/Protections/ItemStandToggle";
        private static Toggle s_itemStandToggle;

        private static string s_harvestableToggleName = "AegisRoot/AegisCanvas/Aegis/Protections/HarvestableToggle";
        private static Toggle s_harvestableToggle;

        private static string s_fermenterToggleName = "AegisRoot/AegisCanvas/Aegis/Protections/FermenterToggle";
        private static Toggle s_fermenterToggle;

        private static string s_beehiveToggleName = "AegisRoot/AegisCanvas/Aegis/Protections/BeehiveToggle";
        private static Toggle s_beehiveToggle;

        private static string s_productsToggleName = "AegisRoot/AegisCanvas/Aegis/Protections/ProductsToggle";
        private static Toggle s_productsToggle;

        private static string s_cartsToggleName = "AegisRoot/AegisCanvas/Aegis/Protections/CartsToggle";
        private static Toggle s_cartsToggle;

        private static string s_shipsToggleName = "AegisRoot/AegisCanvas/Aegis/Protections/ShipsToggle";
        private static Toggle s_shipsToggle;

        private static string s_weatherToggleName = "AegisRoot/AegisCanvas/Aegis/Protections/WeatherProtectionToggle";
        private static Toggle s_weatherProtectionToggle;

        private static string s_stormChimePanelName = "AegisRoot/AegisCanvas/StormChime";
        private static GameObject s_stormChimePanel;

        private static string s_stormChimeTextName = "AegisRoot/AegisCanvas/StormChime/Weather/bkg/Text";
        private static Text s_stormChimeText;

        private static string s_stormChimePrevButtonName = "AegisRoot/AegisCanvas/StormChime/Weather/Left";
        private static Button s_stormChimePrevButton;

        private static string s_stormChimeNextButtonName = "AegisRoot/AegisCanvas/StormChime/Weather/Right";
        private static Button s_stormChimeNextButton;
        /// <summary>
        /// Position in s_availableWeatherModes of the mode shown in the storm chime text; it wraps
        /// in both directions and is reset by SetupWeatherOptions.
        /// </summary>
        private static int s_weatherModeIndex = 0;
        /// <summary>
        /// Rebuilt each time the window opens; slot 0 is always WEATHER_NONE, followed by one entry
        /// per weather chime on the ward.
        /// </summary>
        private static List<PerkConfig.WeatherMode> s_availableWeatherModes = new List<PerkConfig.WeatherMode>();

        private static string s_doneButtonName = "AegisRoot/AegisCanvas/Aegis/Done_Button_Panel/Done";
        private static Button s_doneButton;

        /// <summary>
        /// Ward being edited; null while the window is hidden.
        /// </summary>
        private static Skyla s_activeWard = null;

        public static void Init()
        {
            // Every prefab checked before the match is deactivated, including the match itself, so
            // the clone starts inactive; prefabs after the match are left as they are.
            foreach (GameObject prefab in Assets.s_prefabs)
            {
                prefab.SetActive(false);

                if (prefab.name == c_GUIprefabName)
                {
                    s_wardGUI = Object.Instantiate(prefab);
                    break;
                }
            }

            // Keeps the cloned window alive across scene loads, so Init is needed only once.
            Object.DontDestroyOnLoad(s_wardGUI);
            s_wardGUI.SetActive(false);

            // Paths are resolved from the clone's root, so each constant must match the prefab's
            // hierarchy exactly.
            s_titleText = s_wardGUI.transform.Find(s_titleTextName).gameObject.GetComponent<Text>();
            s_radiusSlider = s_wardGUI.transform.Find(s_radiusSliderName).gameObject.GetComponent<Slider>();
            s_radiusText = s_wardGUI.transform.Find(s_radiusTextName).gameObject.GetComponent<Text>();
            s_limitText = s_wardGUI.transform.Find(s_limitTextName).gameObject.GetComponent<Text>();
            s_containerToggle = s_wardGUI.transform.Find(s_containerToggleName).gameObject.GetComponent<Toggle>();
            s_doorToggle = s_wardGUI.transform.Find(s_doorToggleName).gameObject.GetComponent<Toggle>();
            s_signToggle = s_wardGUI.transform.Find(s_signToggleName).gameObject.GetComponent<Toggle>();
            s_itemStandToggle = s_wardGUI.transform.Find(s_itemStandToggleName).gameObject.GetComponent<Toggle>();
            s_harvestableToggle = s_wardGUI.transform.Find(s_harvestableToggleName).gameObject.GetComponent<Toggle>();
            s_fermenterToggle = s_wardGUI.transform.Find(s_fermenterToggleName).gameObject.GetComponent<Toggle>();
            s_beehiveToggle = s_wardGUI.transform.Find(s_beehiveToggleName).gameObject.GetComponent<Toggle>();
            s_productsToggle = s_wardGUI.transform.Find(s_productsToggleName).gameObject.GetComponent<Toggle>();
            s_cartsToggle = s_wardGUI.transform.Find(s_cartsToggleName).gameObject.GetComponent<Toggle>();
            s_shipsToggle = s_wardGUI.transform.Find(s_shipsToggleName).gameObject.GetComponent<Toggle>();
            s_weatherProtectionToggle = s_wardGUI.transform.Find(s_weatherToggleName).gameObject.GetComponent<Toggle>();
            s_stormChimePanel = s_wardGUI.transform.Find(s_stormChimePanelName).gameObject;
            s_stormChimeText = s_wardGUI.transform.Find(s_stormChimeTextName).gameObject.GetComponent<Text>();
            s_stormChimePrevButton = s_wardGUI.transform.Find(s_stormChimePrevButtonName).gameObject.GetComponent<Button>();
            s_stormChimePrevButton.onClick.AddListener(() =>
            {
                PrevWeather();
            });
            s_stormChimeNextButton = s_wardGUI.transform.Find(s_stormChimeNextButtonName).gameObject.GetComponent<Button>();
            s_stormChimeNextButton.onClick.AddListener(() =>
            {
                NextWeather();
            });
            s_doneButton = s_wardGUI.transform.Find(s_doneButtonName).gameObject.GetComponent<Button>();

            s_doneButton.onClick.AddListener(() =>
            {
                HideGUI();
            });

            // The new value is ignored because UpdateText reads and clamps the slider directly.
            s_radiusSlider.onValueChanged.AddListener((float _) =>
            {
                UpdateText();
            });
        }

        /// <summary>
        /// Decides by the window's own active state, so a second call with any ward closes the
        /// window and saves to the ward already being edited.
        /// </summary>
        public static void ToggleGUI(Skyla ward)
        {
            if (s_wardGUI.activeSelf)
            {
                HideGUI();
            }
            else
            {
                ShowGUI(ward);
            }
        }

        /// <summary>
        /// Opening frees and shows the cursor and disables the game camera and local player
        /// controller so mouse input reaches the UI; closing locks the cursor and turns both back
        /// on.
        /// </summary>
        private static void EnableMouseEtc(bool enable)
        {
            if (enable)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;

                GameCamera.instance.enabled = false;
                Player.m_localPlayer.GetComponent<PlayerController>().enabled = false;
            }
            else
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;

                GameCamera.instance.enabled = true;
                Player.m_localPlayer.GetComponent<PlayerController>().enabled = true;
            }
        }

        private static void UpdateText()
        {
            // Clamps to the ward's own maximum, which can be below the slider's maxValue;
            // SetValueWithoutNotify keeps this from re-triggering the slider listener.
            s_radiusSlider.SetValueWithoutNotify(System.Math.Min(s_radiusSlider.value, LocalManager.GetMaxRadiusForSkyla(s_activeWard)));
            s_radiusText.text = string.Format("{0:0.0} m", s_radiusSlider.value);

            // Update the remaining free space
            float remainingFreeSpace = LocalManager.GetRemainingArea();
            float currentRadius = s_activeWard.GetRadius();
            float currentArea = Mathf.PI * currentRadius * currentRadius;
            float newRadius = s_radiusSlider.value;
            float newArea = Mathf.PI * newRadius * newRadius;
            // Adds back the ward's current area and removes the area at the slider radius. For
            // example, with 1000 remaining, current radius 10 (314.2) and slider 12 (452.4), it
            // shows 861.8 m².
            float newRemainingFreeSpace = remainingFreeSpace + currentArea - newArea;
            s_limitText.text = string.Format("{0:#,0.0} m²", newRemainingFreeSpace);
        }

        /// <summary>
        /// Pre-selects the ward's current mode; if that mode is WEATHER_NONE or matches no chime,
        /// the index stays 0.
        /// </summary>
        private static void SetupWeatherOptions()
        {
            List<ChimeType> weatherChimes = s_activeWard.GetWeatherChimes();
            s_availableWeatherModes.Clear();
            s_weatherModeIndex = 0;
            s_availableWeatherModes.Add(PerkConfig.WeatherMode.WEATHER_NONE);
            PerkConfig.WeatherMode currentStormChimeMode = s_activeWard.GetStormChimeWeatherMode();
            foreach (ChimeType type in weatherChimes)
            {
                PerkConfig.WeatherMode mode = Skyla.s_weatherChimeMap[type];
                s_availableWeatherModes.Add(mode);
                if (mode == currentStormChimeMode)
                {
                    // If two chimes map to the same mode, both are listed and the later position
                    // is selected.
                    s_weatherModeIndex = s_availableWeatherModes.Count - 1;
                }
            }
        }
        private static void UpdateStormChimeWeather()
        {
            // If the mode has no display name, the text keeps whatever it showed before.
            if (PerkConfig.s_weatherNameMap.TryGetValue(s_availableWeatherModes[s_weatherModeIndex], out string chime))
            {
                s_stormChimeText.text = chime;
            }
        }

        /// <summary>
        /// Wraps past the end, e.g. with 3 modes, index 2 goes to 0.
        /// </summary>
        private static void NextWeather()
        {
            s_weatherModeIndex++;
            if (s_weatherModeIndex >= s_availableWeatherModes.Count)
            {
                s_weatherModeIndex = 0;
            }
            UpdateStormChimeWeather();
        }

        /// <summary>
        /// Wraps before the start, e.g. index 0 goes to Count - 1; the list always has at least
        /// WEATHER_NONE, so this is never negative.
        /// </summary>
        private static void PrevWeather()
        {
            s_weatherModeIndex--;
            if (s_weatherModeIndex < 0)
            {
                s_weatherModeIndex = s_availableWeatherModes.Count - 1;
            }
            UpdateStormChimeWeather();
        }

        /// <summary>
        /// Values are loaded with the WithoutNotify setters so no widget listener fires while the
        /// form is being filled.
        /// </summary>
        private static void ShowGUI(Skyla ward)
        {
            s_activeWard = ward;
            // The maximum is set before the value so the ward's radius is not clamped by a smaller
            // previous maximum.
            s_radiusSlider.maxValue = SkylaConfig.MaxSkylaRadius();
            s_radiusSlider.SetValueWithoutNotify(ward.GetRadius());
            s_titleText.text = string.Format("{0} Configuration", c_skylaShortName);

            // These toggles are inverted: on means the action is not publicly allowed.
            s_containerToggle.SetIsOnWithoutNotify(!ward.CheckPublicAccess(ActionType.ACTION_USE_CONTAINER));
            s_doorToggle.SetIsOnWithoutNotify(!ward.CheckPublicAccess(ActionType.ACTION_USE_DOOR));
            s_signToggle.SetIsOnWithoutNotify(!ward.CheckPublicAccess(ActionType.ACTION_USE_SIGN));
            s_itemStandToggle.SetIsOnWithoutNotify(!ward.CheckPublicAccess(ActionType.ACTION_USE_ITEMSTAND));
            s_harvestableToggle.SetIsOnWithoutNotify(!ward.CheckPublicAccess(ActionType.ACTION_PICKABLE));
            s_fermenterToggle.SetIsOnWithoutNotify(!ward.CheckPublicAccess(ActionType.ACTION_USE_FERMENTER));
            s_beehiveToggle.SetIsOnWithoutNotify(!ward.CheckPublicAccess(ActionType.ACTION_USE_BEEHIVE));
            s_productsToggle.SetIsOnWithoutNotify(!ward.CheckPublicAccess(ActionType.ACTION_PICKUP_FACTORY_OUTPUT));
            s_cartsToggle.SetIsOnWithoutNotify(!ward.CheckPublicAccess(ActionType.ACTION_USE_WAGON));
            s_shipsToggle.SetIsOnWithoutNotify(!ward.CheckPublicAccess(ActionType.ACTION_USE_SHIP));
            // The weather toggle is not inverted: on means the ward's weather protection is on.
            s_weatherProtectionToggle.SetIsOnWithoutNotify(ward.CheckPublicAccess(ActionType.PROTECTION_WEATHER));
            // The panel is hidden when there are no weather chimes, but the options are still
            // rebuilt, leaving only WEATHER_NONE to be saved.
            s_stormChimePanel.SetActive(ward.NumWeatherChimes() > 0);
            SetupWeatherOptions();
            UpdateStormChimeWeather();

            // Runs after s_activeWard is set and the slider is loaded, because it reads both.
            UpdateText();
            s_wardGUI.SetActive(true);
            EnableMouseEtc(true);
        }

        /// <summary>
        /// Saving happens only here, through the Done button or ToggleGUI; the values are written
        /// back with the same inversions ShowGUI used.
        /// </summary>
        private static void HideGUI()
        {
            // If no ward tests as present, nothing is saved, but the window still closes.
            if (s_activeWard)
            {
                s_activeWard.SetRadius(s_radiusSlider.value);

                s_activeWard.SetPublicAccess(ActionType.ACTION_USE_CONTAINER, !s_containerToggle.isOn);
                s_activeWard.SetPublicAccess(ActionType.ACTION_USE_DOOR, !s_doorToggle.isOn);
                s_activeWard.SetPublicAccess(ActionType.ACTION_USE_SIGN, !s_signToggle.isOn);
                s_activeWard.SetPublicAccess(ActionType.ACTION_USE_ITEMSTAND, !s_itemStandToggle.isOn);
                s_activeWard.SetPublicAccess(ActionType.ACTION_PICKABLE, !s_harvestableToggle.isOn);
                s_activeWard.SetPublicAccess(ActionType.ACTION_USE_FERMENTER, !s_fermenterToggle.isOn);
                s_activeWard.SetPublicAccess(ActionType.ACTION_USE_BEEHIVE, !s_beehiveToggle.isOn);
                s_activeWard.SetPublicAccess(ActionType.ACTION_PICKUP_FACTORY_OUTPUT, !s_productsToggle.isOn);
                s_activeWard.SetPublicAccess(ActionType.ACTION_USE_WAGON, !s_cartsToggle.isOn);
                s_activeWard.SetPublicAccess(ActionType.ACTION_USE_SHIP, !s_shipsToggle.isOn);
                s_activeWard.SetPublicAccess(ActionType.PROTECTION_WEATHER, s_weatherProtectionToggle.isOn);
                s_activeWard.SetStormChimeWeatherMode(s_availableWeatherModes[s_weatherModeIndex]);

                // Called after every setter, so the broadcast carries the complete new state.
                s_activeWard.Broadcast();
            }

            s_wardGUI.SetActive(false);
            s_activeWard = null;
            EnableMouseEtc(false);
        }
    }
}
