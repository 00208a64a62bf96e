/*
 * The host's part, to try the plug-in outside the host game: sets the config folder from the
 * first argument, builds the host's world, loads New Beginnings and the three companion plug-ins
 * as BepInEx does (further arguments are GUIDs to leave out of the load), registers a boat name
 * as another plug-in would, starts a new game from the start menu, runs frames until the
 * coroutines end and prints what the start left behind.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using NewBeginnings;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        Paths.ConfigPath = args.Length > 0 ? args[0] : "example/config";
        StartMenu menu = HostWorld.Build();
        Type[] plugins = { typeof(Plugin), typeof(Climate.ClimatePlugin), typeof(SailDamage.SailDamagePlugin), typeof(FurstMate.FurstMatePlugin) };
        Chainloader.LoadPlugins(plugins.Where(type => !args.Skip(1).Contains(
            ((BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin))).GUID)));
        BoatNames.Register(Resources.FindObjectsOfTypeAll<PurchasableBoat>().First(boat => boat.name == "Ketch"), "Sea Wren");

        menu.StartNewGame();
        while (StandIn.RunFrame() > 0) { }

        PurchasableBoat starter = menu.starterBoats[menu.currentRegion];
        Transform boat = starter.transform;
        IslandHorizon island = Resources.FindObjectsOfTypeAll<IslandHorizon>()
            .OrderBy(item => Flat(item.GetPosition() - boat.position)).First();
        Vector3 forward = boat.forward;
        Console.WriteLine("Boat: {0}, {1:F0} m from {2}, heading {3:F0} degrees", starter.name,
            Mathf.Sqrt(Flat(island.GetPosition() - boat.position)), island.name, (Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg + 360f) % 360f);
        Console.WriteLine("Port: {0}; owned: {1}; player's current boat: {2}", GameState.lastPort != null ? GameState.lastPort.name : "none",
            starter.isPurchased(), GameState.currentBoat != null ? GameState.currentBoat.name : "none");
        Console.WriteLine("Aboard: {0}", string.Join(", ", boat.Cast<Transform>().Select(child => child.name)));
        Console.WriteLine("Day {0}; date text: {1}", GameState.day, Climate.DateTextUI.textMesh != null ? Climate.DateTextUI.textMesh.text : "none");
        foreach (Sail sail in boat.GetComponentsInChildren<Sail>())
            Console.WriteLine("Sail {0} wear: {1:F2}", sail.name, SailDamage.DamageModel.Instance != null ? SailDamage.DamageModel.Instance.GetDamage(sail) : 0f);
        BoatLocalItems items = boat.GetComponent<BoatLocalItems>();
        GameObject[] directory = PrefabsDirectory.instance.directory;
        foreach (SavePrefabData data in items.CachedItems)
            Console.WriteLine("Cached {0} at {1}{2}", directory[data.prefabIndex].name, data.position,
                data.instanceId != 0 ? " (crate " + data.instanceId + ")" : data.crateId != 0 ? " in crate " + data.crateId : "");
        Console.WriteLine("Cached records: {0}, {1} in crates", items.CachedItems.Count, items.CachedItems.Count(data => data.crateId != 0));
    }

    private static float Flat(Vector3 value) { return value.x * value.x + value.z * value.z; }
}
