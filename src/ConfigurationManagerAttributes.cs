/*
 * Optional display hints for config entries, read by ConfigurationManager; null fields leave its
 * defaults in place.
 */
using System;
using System.Collections.Concurrent;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
namespace NewBeginnings {
    // Display hints read by ConfigurationManager for how settings are shown.
    internal sealed class ConfigurationManagerAttributes {
        public Action<BepInEx.Configuration.ConfigEntryBase> CustomDrawer;
        public bool? Browsable;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string DispName;
        public string Category;
    }

}
