/*
 * Optional display hints for config entries, read by ConfigurationManager; null fields leave its
 * defaults in place.
 */
using System;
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
