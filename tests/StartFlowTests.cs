/*
 * Tests of the new-game flow run through the host's start menu with the plug-in loaded: the
 * at-sea start, the player aboard, the recovery port, starter ownership, the boat by name and
 * its size, the native start when nothing is chosen, and the rules the flow rests on.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace NewBeginnings.Tests;

public class StartFlowTests
{
    /// <summary>
    /// Distance on the horizontal x-z plane only, so height differences between boat, island and
    /// player do not count.
    /// </summary>
    private static float FlatDistance(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    [Fact]
    public void AtSeaStartPutsTheBoatInItsBandWithThePlayerAboardOwnedAndAtTheNearestRecoveryPort()
    {
        StartMenu menu = TestWorld.Fresh();
        Plugin.ScenarioName.Value = "Offshore";
        PurchasableBoat boat = TestWorld.Boat("Cutter");
        // The boat's distance from Saltmere Island is checked against the Offshore band below.
        Vector3 island = Resources.FindObjectsOfTypeAll<IslandHorizon>().Single(item => item.name == "Saltmere Island").GetPosition();
        // Without Saltmere's own recovery port the nearest one belongs to another island.
        Object.Destroy(Resources.FindObjectsOfTypeAll<RecoveryPort>().Single(port => port.parentPort.name == "Saltmere").gameObject);

        menu.StartNewGame();
        // Runs frames until StandIn.RunFrame returns zero, letting the start finish any work done
        // on later frames before the checks.
        while (StandIn.RunFrame() > 0) { }

        // Offshore places the boat 2500 to 6000 units from the island across the water, at height
        // 0 within three decimals.
        Assert.InRange(FlatDistance(boat.transform.position, island), 2500f, 6000f);
        Assert.Equal(0f, boat.transform.position.y, 3);
        Assert.Same(boat.transform, GameState.currentBoat);
        // Being within 6 units of the boat horizontally is taken as the player standing aboard.
        Assert.True(FlatDistance(Refs.charController.transform.position, boat.transform.position) < 6f);
        Assert.True(boat.isPurchased());
        // The recovery port nearest the boat's final position decides which port becomes the last
        // port.
        RecoveryPort nearest = Resources.FindObjectsOfTypeAll<RecoveryPort>()
            .OrderBy(port => (port.transform.position - boat.transform.position).sqrMagnitude).First();
        Assert.Same(nearest.parentPort, GameState.lastPort);
        Assert.NotEqual("Saltmere", GameState.lastPort.name);
    }

    [Fact]
    public void BlankScenarioKeepsTheNativeStart()
    {
        StartMenu menu = TestWorld.Fresh();
        PurchasableBoat boat = TestWorld.Boat("Cutter");
        // The berth recorded before the start shows that a blank scenario never moves the boat,
        // sets no current boat, leaves the player at the first start point and adds no equipment
        // items.
        Vector3 berth = boat.transform.position;

        menu.StartNewGame();
        while (StandIn.RunFrame() > 0) { }

        Assert.Equal(berth, boat.transform.position);
        Assert.Null(GameState.currentBoat);
        Assert.Equal(menu.playerStartPoints[0].position, Refs.charController.transform.position);
        Assert.True(boat.isPurchased());
        Assert.Empty(boat.GetComponent<BoatLocalItems>().CachedItems);
    }

    [Fact]
    public void RegisteredNameChoosesTheSecondBoatWhichTheGrantMakesOwnedAndSized()
    {
        StartMenu menu = TestWorld.Fresh();
        PurchasableBoat ketch = TestWorld.Boat("Ketch");
        // Register returns true for the new name, and the setting below uses different letter
        // case, so the lookup by name ignores case.
        Assert.True(BoatNames.Register(ketch, "Sea Wren"));
        Plugin.StartingBoat.Value = "sea wren";

        string log = TestWorld.Log(menu.StartNewGame);

        // The chosen Ketch replaces Cutter as the first starter boat, only the Ketch ends up
        // purchased, and the log reports its size class.
        Assert.Same(ketch, menu.starterBoats[0]);
        Assert.True(ketch.isPurchased());
        Assert.False(TestWorld.Boat("Cutter").isPurchased());
        Assert.Contains("Ketch (Medium)", log);
        Assert.Contains("ownership grant was completed", log);
    }

    [Fact]
    public void UnknownNamesWarnAndKeepTheNativeChoices()
    {
        StartMenu menu = TestWorld.Fresh();
        Plugin.StartingBoat.Value = "Flying Cloud";
        Plugin.DestinationPort.Value = "Atlantis";
        Plugin.ScenarioName.Value = "Maelstrom";
        Vector3 berth = TestWorld.Boat("Cutter").transform.position;

        string log = TestWorld.Log(menu.StartNewGame);

        // Each unknown name gets its own warning and falls back: Cutter stays the starter,
        // Saltmere stays the last port and the boat stays at its berth.
        Assert.Contains("No boat is named Flying Cloud", log);
        Assert.Contains("No port is named Atlantis", log);
        Assert.Contains("No at-sea scenario is named Maelstrom", log);
        Assert.Same(TestWorld.Boat("Cutter"), menu.starterBoats[0]);
        Assert.Equal("Saltmere", GameState.lastPort.name);
        Assert.Equal(berth, TestWorld.Boat("Cutter").transform.position);
    }

    [Fact]
    public void OwnershipIsGrantedOnlyForTheArmedActiveSelectionOnceAndNotWhileLoading()
    {
        StartMenu menu = TestWorld.Fresh();
        PurchasableBoat ketch = TestWorld.Boat("Ketch");
        Plugin.StartingBoat.Value = "Ketch";
        menu.StartNewGame();
        // Reads the private static field active of FixedStart by reflection, which holds the
        // selection the new game resolved.
        ResolvedStart selected = (ResolvedStart)typeof(FixedStart).GetField("active", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.True(FixedStart.IsSelectionStillActive(menu, selected));
        // A different selection for the same menu is not active, so the check depends on the
        // selection itself, not only on the menu.
        Assert.False(FixedStart.IsSelectionStillActive(menu, new ResolvedStart { Menu = menu }));
        SaveableObject saveable = ketch.GetComponent<SaveableObject>();

        // Disarmed after the new game: no grant.
        saveable.extraSetting = false;
        ketch.LoadAsPurchased();
        Assert.False(saveable.extraSetting);

        // Armed: one grant, then disarmed.
        StarterOwnership.Arm(selected);
        // Loading Cutter first does not use the arm, since the Ketch still receives the grant
        // afterwards; the second Ketch load gets none.
        TestWorld.Boat("Cutter").LoadAsPurchased();
        ketch.LoadAsPurchased();
        Assert.True(saveable.extraSetting);
        saveable.extraSetting = false;
        ketch.LoadAsPurchased();
        Assert.False(saveable.extraSetting);

        // While the host is loading the arm is spent without a grant.
        StarterOwnership.Arm(selected);
        // A load while currentlyLoading is true uses up the arm, so the load after the flag is
        // cleared grants nothing either.
        GameState.currentlyLoading = true;
        ketch.LoadAsPurchased();
        GameState.currentlyLoading = false;
        ketch.LoadAsPurchased();
        Assert.False(saveable.extraSetting);

        // A selection of a destroyed menu is no longer active.
        StarterOwnership.Arm(selected);
        // Destroying the menu makes the armed selection inactive, so the load grants nothing.
        Object.Destroy(menu.gameObject);
        ketch.LoadAsPurchased();
        Assert.False(saveable.extraSetting);
    }

    [Fact]
    public void TryPlanFailsWithAReasonWithoutAnIslandOrABody()
    {
        TestWorld.Fresh();
        ResolvedStart noIsland = TestWorld.Selection("Cutter");
        // Selection sets no Port, so NearLand planning fails with the island reason and a null
        // plan.
        Assert.False(AtSeaStart.TryPlan(noIsland, ScenarioPlace.NearLand, out StartBerthPlan plan, out string reason));
        Assert.Null(plan);
        Assert.Equal("the anchor island is unavailable", reason);

        ResolvedStart noBody = TestWorld.Selection("Cutter");
        noBody.Port = Resources.FindObjectsOfTypeAll<Port>().First();
        noBody.Body = null;
        Assert.False(AtSeaStart.TryPlan(noBody, ScenarioPlace.NearLand, out plan, out reason));
        Assert.Equal("the starting boat has no body", reason);
    }

    [Fact]
    public void FailedPlanWarnsAndTheNativeStartStands()
    {
        StartMenu menu = TestWorld.Fresh();
        Plugin.ScenarioName.Value = "NearLand";
        PurchasableBoat boat = TestWorld.Boat("Cutter");
        // Without a Rigidbody the boat has no body, so planning fails with that reason quoted in
        // the warning and the native start stands.
        Object.Destroy(boat.GetComponent<Rigidbody>());
        Vector3 berth = boat.transform.position;

        string log = TestWorld.Log(() => { menu.StartNewGame(); while (StandIn.RunFrame() > 0) { } });

        Assert.Contains("The at-sea start failed (the starting boat has no body)", log);
        Assert.Equal(berth, boat.transform.position);
        Assert.Null(GameState.currentBoat);
        Assert.True(boat.isPurchased());
    }

    [Fact]
    public void SettingsAreTaggedForConfigurationManagerAndKeepTheirRanges()
    {
        TestWorld.Fresh();
        ConfigurationManagerAttributes tag = Plugin.ScenarioName.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();
        Assert.Equal("Start", tag.Category);
        Assert.Equal("Scenario", tag.DispName);
        // A season above the range is clamped to 4; the setting is then put back to 0.
        Plugin.StartingSeason.Value = 9;
        Assert.Equal(4, Plugin.StartingSeason.Value);
        Plugin.StartingSeason.Value = 0;
    }
}
