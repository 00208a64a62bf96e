/*
 * Stand-in for the Climate companion plug-in, for running the plug-in outside the host game: its
 * year length setting, the daily wind drawn from the day, and the date text. Only the members
 * that New Beginnings calls.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Climate
{
    [BepInPlugin("com.modder-a.climate", "Climate", "1.0.0")]
    public class ClimatePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Configs.yearLength = Config.Bind("Calendar", "yearLength", 92, "Days in a year.");
            DateTextUI.textMesh = gameObject.AddComponent<TextMesh>();
            WindService.UpdateDailyWindField();
            DateTextUI.UpdateDateText();
        }
    }

    public static class Configs
    {
        public static ConfigEntry<int> yearLength;
    }

    public static class WindService
    {
        // The day's prevailing wind: its direction turns with the day of the year.
        public static Vector3 dailyWind;

        public static void UpdateDailyWindField()
        {
            float angle = 360f * (GameState.day % Configs.yearLength.Value) / Configs.yearLength.Value * Mathf.Deg2Rad;
            dailyWind = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 8f;
        }
    }

    public static class DateTextUI
    {
        public static TextMesh textMesh;

        public static void UpdateDateText()
        {
            textMesh.text = "Day " + (GameState.day % Configs.yearLength.Value + 1) + " of " + Configs.yearLength.Value;
        }
    }
}
