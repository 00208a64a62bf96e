/*
 * The plug-in's entry class, loaded by BepInEx. Awake keeps the instance, binds the settings and
 * applies this assembly's Harmony patches: the new-game flow in FixedStart and the ownership
 * grant in StarterOwnership. Warn, Report and DebugLog write to the plug-in's log.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
namespace NewBeginnings {
    /// <summary>
    /// The GUID given here is what Program's extra command-line arguments are matched against to
    /// leave this plug-in out of the load.
    /// </summary>
    [BepInPlugin(GUID, "New Beginnings", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Also names the Harmony instance in Awake.
        /// </summary>
        internal const string GUID = "com.newbeginnings";

        /// <summary>
        /// Set first thing in Awake; callers use Plugin.Instance?.Warn, so messages raised before
        /// Awake are dropped rather than thrown.
        /// </summary>
        internal static Plugin Instance;

        // A blank name keeps the native choice.
        internal static ConfigEntry<string> DestinationPort;
        /// <summary>
        /// Static entries read through .Value by FixedStart.Resolve at each new game, so edits made
        /// between games apply to the next start.
        /// </summary>
        internal static ConfigEntry<string> StartingBoat;
        internal static ConfigEntry<string> ScenarioName;
        internal static ConfigEntry<string> Equipment;
        internal static ConfigEntry<bool> FillWithRum;
        /// <summary>
        /// Bounded to 0 through SeasonNames.Length - 1, which is 0 to 4 with the five names.
        /// </summary>
        internal static ConfigEntry<int> StartingSeason;
        internal static ConfigEntry<int> StartingSailDamage;
        internal static ConfigEntry<bool> StartWithShepherd;
        internal static ConfigEntry<bool> StartWithCat;
        internal static ConfigEntry<bool> StartWithBooby;

        /// <summary>
        /// Binding comes before PatchAll because the patched StartNewGame prefix dereferences these
        /// entries and would throw on an unbound one.
        /// </summary>
        private void Awake() {
            Instance = this;
            DestinationPort = Bind("Start", "Destination port", "", "Port to start at, by name; blank keeps the region's start port.");
            StartingBoat = Bind("Start", "Boat", "", "Boat to start with, by its shown name; blank keeps the region's starter.");
            ScenarioName = Bind("Start", "Scenario", "", "At-sea start: NearLand, Offshore or OpenOcean; blank starts in port.");
            Equipment = Bind("Cargo", "Equipment", "", "Equipment stowed aboard an at-sea start, as key=count; key=count.");
            FillWithRum = Bind("Cargo", "Fill with rum", false, "Fill the deck's remaining room with rum barrels.");
            StartingSeason = Bind("Options", "Starting season", 0, "0 none, 1 winter, 2 spring, 3 summer, 4 autumn (Climate).",
                new AcceptableValueRange<int>(0, StartingOptionsSettings.SeasonNames.Length - 1));
            StartingSailDamage = Bind("Options", "Starting sail damage", 0, "Percent of sail wear at the start; 0 uses the scenario's (Sail Damage).",
                new AcceptableValueRange<int>(0, 100));
            StartWithShepherd = Bind("Options", "Start with shepherd", false, "Start with a shepherd dog aboard (FurstMate).");
            StartWithCat = Bind("Options", "Start with cat", false, "Start with a cat aboard (FurstMate).");
            StartWithBooby = Bind("Options", "Start with booby", false, "Start with a tame booby aboard (FurstMate).");
            // Scans this assembly for its [HarmonyPatch] classes, such as FixedStart's prefix and
            // postfix on StartMenu.StartNewGame.
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// The section doubles as the settings category and the key as the shown name; a null range
        /// leaves the value unbounded.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase range = null) {
            return Config.Bind(section, key, value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { Category = section, DispName = key }));
        }

        internal void Warn(string message) { Logger.LogWarning(message); }
        internal void Report(string message) { Logger.LogInfo(message); }
        internal void DebugLog(string message) { Logger.LogDebug(message); }
    }
}
