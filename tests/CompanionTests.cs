/*
 * Tests of the companion plug-in options: a new game with Climate, Sail Damage and FurstMate
 * loaded, the season days, the effective sail damage and its cap, and a missing companion or
 * member leaving the start untouched.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace NewBeginnings.Tests;

public class CompanionTests
{
    /// <summary>
    /// Walks only the boat's direct children, in their order under the transform, and keeps those
    /// named as one of the three pets, so deeper descendants never count and the expected arrays
    /// must follow child order.
    /// </summary>
    private static string[] Pets(PurchasableBoat boat) =>
        boat.transform.Cast<Transform>().Select(child => child.name).Where(name => name is "Aestrin Shepherd" or "Tavern Cat" or "Wild Booby").ToArray();

    [Fact]
    public void NewGameAppliesTheSeasonTheSailWearAndThePets()
    {
        StartMenu menu = TestWorld.Fresh();
        // With a 120-day year, season 3 starts at day 60, as the quarter case below shows, and the
        // date text is expected to read one day higher, hence day 60 and "Day 61 of 120".
        Climate.Configs.yearLength.Value = 120;
        Plugin.StartingSeason.Value = 3;
        // A setting of 40 is expected to become a damage of 0.4 on every sail, checked to four
        // decimal places.
        Plugin.StartingSailDamage.Value = 40;
        // The shepherd stays off because Fresh reset it, so only the cat and the booby should
        // appear.
        Plugin.StartWithCat.Value = Plugin.StartWithBooby.Value = true;
        PurchasableBoat boat = TestWorld.Boat("Cutter");

        menu.StartNewGame();

        Assert.Equal(60, GameState.day);
        Assert.Equal("Day 61 of 120", Climate.DateTextUI.textMesh.text);
        Sail[] sails = boat.GetComponentsInChildren<Sail>();
        Assert.Equal(2, sails.Length);
        Assert.All(sails, sail => Assert.Equal(0.4f, SailDamage.DamageModel.Instance.GetDamage(sail), 4));
        Assert.Equal(new[] { "Tavern Cat", "Wild Booby" }, Pets(boat));
    }

    [Fact]
    public void SeasonsStartOnSolsticesInAYearOf365AndOnQuartersOtherwise()
    {
        // A 365-day year has its own fixed start day per season; for other lengths the expected
        // days fit (season − 1) × length / 4 rounded down, so 92 gives 0, 23, 46, 69.
        Assert.Equal(new[] { 355, 81, 172, 264 }, Enumerable.Range(1, 4).Select(season => ModIntegrations.SeasonStartDay(season, 365)));
        Assert.Equal(new[] { 0, 23, 46, 69 }, Enumerable.Range(1, 4).Select(season => ModIntegrations.SeasonStartDay(season, 92)));
        Assert.Equal(new[] { 0, 30, 60, 90 }, Enumerable.Range(1, 4).Select(season => ModIntegrations.SeasonStartDay(season, 120)));
        // Seasons outside 1 to 4, such as 0, 5 and 7, give day 0 in either kind of year.
        Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { (0, 365), (5, 365), (0, 120), (7, 120) }.Select(pair => ModIntegrations.SeasonStartDay(pair.Item1, pair.Item2)));
    }

    [Fact]
    public void TheUsersSailDamageWinsOverTheScenarioAndTheWearIsCapped()
    {
        Scenario openOcean = Scenario.BuiltIn.Single(item => item.Place == ScenarioPlace.OpenOcean);
        // Default settings fall back to the scenario's value, a set value such as 10 replaces it,
        // and with neither settings nor scenario the result is 0.
        Assert.Equal(openOcean.DefaultSailDamage, ModIntegrations.EffectiveSailDamage(new StartingOptionsSettings(), openOcean));
        Assert.Equal(10, ModIntegrations.EffectiveSailDamage(new StartingOptionsSettings { StartingSailDamage = 10 }, openOcean));
        Assert.Equal(0, ModIntegrations.EffectiveSailDamage(null, null));

        TestWorld.Fresh();
        ResolvedStart selected = TestWorld.Selection("Ketch");
        selected.Options = new StartingOptionsSettings { StartingSailDamage = 90 };
        // A request of 90 leaves every sail at exactly 0.75, so the wear is capped there.
        ModIntegrations.ApplySailDamage(selected);
        Assert.All(selected.Boat.GetComponentsInChildren<Sail>(), sail => Assert.Equal(0.75f, SailDamage.DamageModel.Instance.GetDamage(sail)));
    }

    [Fact]
    public void AMissingCompanionLeavesItsOptionUndoneAndTheStartGoesOn()
    {
        StartMenu menu = TestWorld.Fresh();
        Plugin.StartingSeason.Value = 2;
        Plugin.ScenarioName.Value = "NearLand";
        PurchasableBoat boat = TestWorld.Boat("Cutter");
        PluginInfo climate = Chainloader.PluginInfos[ModIntegrations.ClimateId];
        // Removing the Climate entry makes it look unloaded; the finally block puts it back
        // because later tests share the same loader state.
        Chainloader.PluginInfos.Remove(ModIntegrations.ClimateId);
        string log;
        try { log = TestWorld.Log(() => { menu.StartNewGame(); while (StandIn.RunFrame() > 0) { } }); }
        finally { Chainloader.PluginInfos[ModIntegrations.ClimateId] = climate; }

        // The day stays at 1 instead of a season start, no warning is logged, and the boat still
        // becomes the current boat.
        Assert.Equal(1, GameState.day);
        Assert.DoesNotContain("Warning", log);
        Assert.Same(boat.transform, GameState.currentBoat);
    }

    [Fact]
    public void AMissingMemberSkipsTheOptionWithAWarning()
    {
        TestWorld.Fresh();
        ResolvedStart selected = TestWorld.Selection("Cutter");
        selected.Options = new StartingOptionsSettings { StartingSailDamage = 30, StartWithShepherd = true };
        SailDamage.DamageModel model = SailDamage.DamageModel.Instance;
        FurstMate.FurstMatePlugin furstMate = FurstMate.FurstMatePlugin.Instance;
        // Nulling both instances makes the members unavailable; the finally block restores them
        // for the tests that follow.
        SailDamage.DamageModel.Instance = null;
        FurstMate.FurstMatePlugin.Instance = null;
        string log;
        try { log = TestWorld.Log(() => { ModIntegrations.ApplySailDamage(selected); ModIntegrations.ApplyFurstMatePets(selected); }); }
        finally { SailDamage.DamageModel.Instance = model; FurstMate.FurstMatePlugin.Instance = furstMate; }

        Assert.Contains("could not find DamageModel methods", log);
        Assert.Contains("FurstMatePlugin.Spawn was not found", log);
        Assert.Empty(Pets(selected.Boat));
        // With the members back, removing BoatRefs from the boat reaches a third warning in
        // ApplyFurstMatePets.
        Object.Destroy(selected.Boat.GetComponent<BoatRefs>());
        Assert.Contains("BoatRefs was not found", TestWorld.Log(() => ModIntegrations.ApplyFurstMatePets(selected)));
    }
}
