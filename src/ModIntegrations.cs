/*
 * Starts a new voyage with season, sail wear and pets supplied by companion plugins, each located
 * by its GUID in the BepInEx chainloader. PluginAssembly returns the loaded plugin's assembly, and
 * types and members are then found in it by name through Harmony's AccessTools and invoked by
 * reflection. Each Apply method returns quietly when its option is off or its plugin is absent. It
 * wraps the reflective work in a try/catch, and failures or missing members only produce a warning
 * through Plugin.Instance. No state is shared apart from GameState.day, which the Climate step
 * overwrites and the shepherd spawn reads.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NewBeginnings;

/// <summary>
/// Optional cross-mod integrations. Everything here resolves other mods' methods
/// through plugin assemblies already loaded in the BepInEx chainloader and invokes
/// them by reflection, so the mod compiles and runs even when a dependency
/// is missing. Each integration catches its own failures and only logs a warning.
/// </summary>
internal static class ModIntegrations
{
    /// <summary>
    /// Chainloader GUIDs; they must match the companion plugins' registered IDs exactly, or the
    /// integration is treated as not loaded.
    /// </summary>
    internal const string ClimateId = "com.modder-a.climate";
    internal const string SailDamageId = "modder-b.saildamage";
    internal const string FurstMateId = "com.modder-c.furstmate";

    /// <summary>
    /// Evaluated on every access, so these reflect the chainloader's current contents rather than a
    /// cached answer.
    /// </summary>
    internal static bool HasClimate => IsLoaded(ClimateId);
    internal static bool HasSailDamage => IsLoaded(SailDamageId);
    internal static bool HasFurstMate => IsLoaded(FurstMateId);

    internal static bool HasAny => HasClimate || HasSailDamage || HasFurstMate;

    /// <summary>
    /// A GUID counts as loaded only when its entry exists and has a live plugin Instance, so an
    /// entry whose Instance is null is reported as absent.
    /// </summary>
    private static bool IsLoaded(string guid)
    {
        return Chainloader.PluginInfos != null
            && Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info)
            && info?.Instance != null;
    }

    /// <summary>
    /// Repeats the IsLoaded checks and returns the assembly that defines the plugin's own type,
    /// which is where every later GetType by full name is resolved; null means the integration is
    /// skipped.
    /// </summary>
    private static Assembly PluginAssembly(string guid)
    {
        if (Chainloader.PluginInfos == null
            || !Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info)
            || info?.Instance == null)
        {
            return null;
        }

        return info.Instance.GetType().Assembly;
    }

    // ---------------------------------------------------------------------
    // Climate: season scheduling and wind.
    //
    // The year length is read from Climate's "yearLength" config entry and
    // defaults to 92 days when it cannot be read.
    // ---------------------------------------------------------------------

    internal static int SeasonStartDay(int season, int yearLength)
    {
        // A 365-day year maps seasons 1 to 4 onto the fixed days below, for example season 3 gives
        // 172.
        if (yearLength == 365)
        {
            switch (season)
            {
                case 1: return 355;
                case 2: return 81;
                case 3: return 172;
                case 4: return 264;
            }

            // Any season outside 1 to 4 falls back to day 0, in both branches.
            return 0;
        }

        // Any other year length starts the seasons at its quarters: 92 gives 0, 23, 46 and 69,
        // and 120 gives 0, 30, 60 and 90.
        if (season < 1 || season > 4)
        {
            return 0;
        }

        return (season - 1) * yearLength / 4;
    }

    internal static void ApplyClimateSeason(StartingOptionsSettings options)
    {
        // A StartingSeason of zero or below means no season was chosen, and the game's day is left
        // untouched.
        if (options == null || options.StartingSeason <= 0)
        {
            return;
        }

        Assembly assembly = PluginAssembly(ClimateId);
        if (assembly == null)
        {
            return; // Climate not loaded.
        }

        try
        {
            // Kept at 92 when Climate.Configs, its static yearLength field or a positive value is
            // missing; a configured 0 or negative length also stays 92.
            int yearLength = 92;
            Type configs = assembly.GetType("Climate.Configs");
            ConfigEntry<int> yearLengthEntry =
                configs != null ? AccessTools.Field(configs, "yearLength")?.GetValue(null) as ConfigEntry<int> : null;
            if (yearLengthEntry != null && yearLengthEntry.Value > 0)
            {
                yearLength = yearLengthEntry.Value;
            }

            int day = SeasonStartDay(options.StartingSeason, yearLength);
            // The wind refresh below is invoked only after the new day has been written.
            GameState.day = day;

            MethodInfo updateWindField = AccessTools.Method(assembly.GetType("Climate.WindService"), "UpdateDailyWindField");
            updateWindField?.Invoke(null, null);

            // Refresh Climate's date display so it does not keep showing
            // the day we overwrote.
            Type dateTextUI = assembly.GetType("Climate.DateTextUI");
            TextMesh textMesh =
                dateTextUI != null ? AccessTools.Field(dateTextUI, "textMesh")?.GetValue(null) as TextMesh : null;
            // The date text is refreshed only when the static textMesh field already holds a
            // TextMesh.
            if (textMesh != null)
            {
                AccessTools
                    .Method(dateTextUI, "UpdateDateText")
                    ?.Invoke(null, null);
            }

            Plugin.Instance?.Report(
                $"Climate starting season set to {StartingOptionsSettings.SeasonNames[options.StartingSeason]} (day {day}, {yearLength}-day year).");
        }
        catch (Exception e)
        {
            Plugin.Instance?.Warn("Climate starting season could not be applied: " + e.Message);
        }
    }

    // ---------------------------------------------------------------------
    // Sail Damage: pre-worn starting sails.
    //
    // DamageModel.BoatSails(transform) returns the boat's sails and
    // DamageModel.Instance.SetDamage(sail, amount) applies the wear.
    // ---------------------------------------------------------------------

    // Effective percent for a resolved scenario: the user's bar wins over the
    // scenario's own suggestion.
    internal static int EffectiveSailDamage(StartingOptionsSettings options, Scenario scenario)
    {
        // Null options count as 0, so the scenario default is used.
        int user = options?.StartingSailDamage ?? 0;
        if (user > 0)
        {
            return user;
        }

        // Example: user 0 with scenario default 25 gives 25; user 10 gives 10 regardless of the
        // scenario.
        return scenario == null ? 0 : scenario.DefaultSailDamage;
    }

    internal static void ApplySailDamage(ResolvedStart selected)
    {
        int percent = EffectiveSailDamage(selected?.Options, selected?.Scenario);
        // Nothing happens at 0 percent or without a starting boat body, since the sails are read
        // from its transform.
        if (percent <= 0 || selected?.Body == null)
        {
            return;
        }

        Assembly assembly = PluginAssembly(SailDamageId);
        if (assembly == null)
        {
            return; // Sail Damage not loaded.
        }

        try
        {
            Type damageModel = assembly.GetType("SailDamage.DamageModel");
            // SetDamage is called on the static Instance object, while BoatSails is called
            // statically; all three must resolve or the step warns and stops.
            object instance = damageModel != null ? AccessTools.Field(damageModel, "Instance")?.GetValue(null) : null;
            MethodInfo boatSails = damageModel != null
                ? AccessTools.Method(damageModel, "BoatSails", new[] { typeof(Transform) })
                : null;
            MethodInfo setDamage = damageModel != null
                ? AccessTools.Method(damageModel, "SetDamage", new[] { typeof(Sail), typeof(float) })
                : null;

            if (instance == null || boatSails == null || setDamage == null)
            {
                Plugin.Instance?.Warn("Sail Damage integration could not find DamageModel methods; starting sail damage was skipped.");
                return;
            }

            // The pattern test rejects both a null result and a non-Sail[] result, then an empty
            // array is rejected too.
            if (boatSails.Invoke(null, new object[] { selected.Body.transform }) is not Sail[] sails || sails.Length == 0)
            {
                Plugin.Instance?.Warn("Starting sail damage skipped: no sails were found on the starting boat.");
                return;
            }

            // Percent becomes a 0 to 1 fraction capped at 0.75: 40 gives 0.4, and 90 gives 0.75.
            float amount = Mathf.Clamp(percent / 100f, 0f, 0.75f);
            int applied = 0;
            foreach (Sail sail in sails)
            {
                // Null entries are skipped and not counted in the applied total.
                if (sail == null)
                {
                    continue;
                }

                setDamage.Invoke(instance, new object[] { sail, amount });
                applied++;
            }

            Plugin.Instance?.Report($"Applied {percent}% starting sail damage to {applied} sail(s) via Sail Damage.");
        }
        catch (Exception e)
        {
            Plugin.Instance?.Warn("Starting sail damage could not be applied: " + e.Message);
        }
    }

    // ---------------------------------------------------------------------
    // FurstMate: starting pets.
    // ---------------------------------------------------------------------

    internal static void ApplyFurstMatePets(ResolvedStart selected)
    {
        StartingOptionsSettings options = selected?.Options;
        if (options == null || selected.Body == null)
        {
            return;
        }

        // With no pet selected, FurstMate is not even looked up.
        if (!options.StartWithShepherd && !options.StartWithCat && !options.StartWithBooby)
        {
            return;
        }

        Assembly assembly = PluginAssembly(FurstMateId);
        if (assembly == null)
        {
            return; // FurstMate not loaded.
        }

        // Searches the body and its parents first, then its children including inactive ones.
        BoatRefs boatRefs = selected.Body.GetComponentInParent<BoatRefs>()
            ?? selected.Body.GetComponentInChildren<BoatRefs>(true);
        if (boatRefs == null)
        {
            Plugin.Instance?.Warn("FurstMate starting pets skipped: BoatRefs was not found on the starting boat.");
            return;
        }

        // Each pet spawns in its own method with its own try/catch, so a failure with one pet does
        // not prevent the others.
        if (options.StartWithShepherd)
        {
            TrySpawnShepherd(assembly, boatRefs);
        }

        if (options.StartWithCat)
        {
            TrySpawnCat(assembly, boatRefs);
        }

        if (options.StartWithBooby)
        {
            TrySpawnBooby(assembly, boatRefs);
        }
    }

    private static void TrySpawnShepherd(Assembly assembly, BoatRefs boatRefs)
    {
        try
        {
            Type plugin = assembly.GetType("FurstMate.FurstMatePlugin");
            Type commandType = assembly.GetType("FurstMate.Command");
            object instance = plugin != null ? AccessTools.Field(plugin, "Instance")?.GetValue(null) : null;
            MethodInfo spawn = plugin != null && commandType != null
                ? AccessTools.Method(plugin, "Spawn", new[] { typeof(BoatRefs), typeof(Vector3?), commandType, typeof(Vector3?) })
                : null;

            // Food and BoughtDay are set only after Spawn is confirmed, so a missing method leaves
            // the plugin's state untouched.
            if (instance == null || spawn == null)
            {
                Plugin.Instance?.Warn("FurstMate shepherd could not be spawned: FurstMatePlugin.Spawn was not found.");
                return;
            }

            AccessTools.Field(plugin, "Food")?.SetValue(instance, 100f);
            // Uses GameState.day as it stands when this runs, which is the new start day only if
            // the Climate step has already run.
            AccessTools.Field(plugin, "BoughtDay")?.SetValue(instance, GameState.day);

            // Builds the Command value whose underlying number is 0, since the enum type is only
            // known at run time.
            object followCommand = Enum.ToObject(commandType, 0);
            // The array literal infers object[], so the two nulls pass as null Vector3? arguments.
            spawn.Invoke(instance, new[] { boatRefs, null, followCommand, null });
            Plugin.Instance?.Report("Spawned starting Aestrin Shepherd aboard via FurstMate.");
        }
        catch (Exception e)
        {
            Plugin.Instance?.Warn("FurstMate shepherd could not be spawned: " + e.Message);
        }
    }

    private static void TrySpawnCat(Assembly assembly, BoatRefs boatRefs)
    {
        try
        {
            Type catKeeper = assembly.GetType("FurstMate.CatKeeper");
            object instance = catKeeper != null ? AccessTools.Field(catKeeper, "Instance")?.GetValue(null) : null;
            MethodInfo spawn = catKeeper != null
                ? AccessTools.Method(catKeeper, "Spawn", new[] { typeof(BoatRefs), typeof(Vector3?), typeof(Vector3?) })
                : null;

            if (instance == null || spawn == null)
            {
                Plugin.Instance?.Warn("FurstMate cat could not be spawned: CatKeeper.Spawn was not found.");
                return;
            }

            AccessTools.Field(catKeeper, "Food")?.SetValue(instance, 100f);
            // Both nullable Vector3 arguments are null.
            spawn.Invoke(instance, new object[] { boatRefs, null, null });
            Plugin.Instance?.Report("Spawned starting Tavern Cat aboard via FurstMate.");
        }
        catch (Exception e)
        {
            Plugin.Instance?.Warn("FurstMate cat could not be spawned: " + e.Message);
        }
    }

    private static void TrySpawnBooby(Assembly assembly, BoatRefs boatRefs)
    {
        try
        {
            Type birdKeeper = assembly.GetType("FurstMate.BirdKeeper");
            object instance = birdKeeper != null ? AccessTools.Field(birdKeeper, "Instance")?.GetValue(null) : null;
            MethodInfo tame = birdKeeper != null ? AccessTools.Method(birdKeeper, "Tame", Type.EmptyTypes) : null;
            MethodInfo come = birdKeeper != null
                ? AccessTools.Method(birdKeeper, "Come", new[] { typeof(BoatRefs), typeof(bool) })
                : null;

            if (instance == null || tame == null || come == null)
            {
                Plugin.Instance?.Warn("FurstMate booby could not be spawned: BirdKeeper methods were not found.");
                return;
            }

            // Tame is invoked before Come; both are instance calls on BirdKeeper.Instance, with
            // true passed as Come's bool argument.
            tame.Invoke(instance, null);
            come.Invoke(instance, new object[] { boatRefs, true });
            Plugin.Instance?.Report("Spawned starting Wild Booby aboard via FurstMate.");
        }
        catch (Exception e)
        {
            Plugin.Instance?.Warn("FurstMate booby could not be spawned: " + e.Message);
        }
    }
}
