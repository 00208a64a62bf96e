/*
 * Shared setup for the tests: the plug-ins are loaded once, as the loader does, from a config
 * folder without files (every setting at its default); each test then gets a fresh host world
 * and resets the settings. Tests share static host state, so they run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using NewBeginnings;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NewBeginnings.Tests;

internal static class TestWorld
{
    internal static readonly Type[] Plugins = [typeof(Plugin), typeof(Climate.ClimatePlugin), typeof(SailDamage.SailDamagePlugin), typeof(FurstMate.FurstMatePlugin)];

    // Destroys the previous world (not the plug-ins), builds the host's world and resets the
    // settings to their defaults.
    internal static StartMenu Fresh()
    {
        if (Chainloader.PluginInfos.Count == 0)
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "newbeginnings-tests-" + Guid.NewGuid());
            Chainloader.LoadPlugins(Plugins);
        }
        while (StandIn.RunFrame() > 0) { }
        foreach (GameObject root in Resources.FindObjectsOfTypeAll<GameObject>().Where(item => item != null && item.transform.parent == null))
            if (root.GetComponent<BaseUnityPlugin>() == null) UnityEngine.Object.Destroy(root);
        Plugin.DestinationPort.Value = Plugin.StartingBoat.Value = Plugin.ScenarioName.Value = Plugin.Equipment.Value = "";
        Plugin.FillWithRum.Value = Plugin.StartWithShepherd.Value = Plugin.StartWithCat.Value = Plugin.StartWithBooby.Value = false;
        Plugin.StartingSeason.Value = Plugin.StartingSailDamage.Value = 0;
        Climate.Configs.yearLength.Value = 92;
        return HostWorld.Build();
    }

    internal static PurchasableBoat Boat(string name) =>
        Resources.FindObjectsOfTypeAll<PurchasableBoat>().Single(boat => boat.name == name);

    // A selection of a world boat as the start flow resolves it.
    internal static ResolvedStart Selection(string boatName)
    {
        PurchasableBoat boat = Boat(boatName);
        return new ResolvedStart { Boat = boat, Saveable = boat.GetComponent<SaveableObject>(), Body = boat.GetComponent<Rigidbody>() };
    }

    // What the plug-ins log while the action runs.
    internal static string Log(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }
}
