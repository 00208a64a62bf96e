/*
 * Tests of the cargo planner (floor placement, crate stacking, quarter turns, overflow, headroom,
 * the reachability filter) and of the open-water picker (bands, early stop, fallback).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace NewBeginnings.Tests;

public class CargoPlanningTests
{
    // A flat nx by nz grid of 0.25 m cells at floor 0; edge cells are not strict interior.
    private static List<BoatDeckCell> Grid(int nx, int nz, float ceiling = float.PositiveInfinity)
    {
        var cells = new List<BoatDeckCell>();
        for (int x = 0; x < nx; x++)
            for (int z = 0; z < nz; z++)
                cells.Add(Cell(x, z, 0f, ceiling, x > 0 && z > 0 && x < nx - 1 && z < nz - 1));
        return cells;
    }

    private static BoatDeckCell Cell(int ix, int iz, float floor, float ceiling, bool strict) => new BoatDeckCell
    {
        Ix = ix, Iz = iz, X = ix * 0.25f, Z = iz * 0.25f, FloorY = floor, CeilingY = ceiling,
        OpenDeck = float.IsPositiveInfinity(ceiling), StrictInterior = strict
    };

    private static BoatCargoItemSpec Item(int index, float w, float h, float d, bool crate = false, bool turn = false) =>
        new BoatCargoItemSpec { Index = index, Width = w, Height = h, Depth = d, StackableBase = crate, CanStackOnCrate = crate, AllowQuarterTurn = turn };

    [Fact]
    public void FloorPlacementStartsAtTheCentre()
    {
        BoatCargoSlot slot = new BoatCargoPlanner(Grid(5, 5)).Plan([Item(3, 0.6f, 0.5f, 0.6f)]).Placed.Single();

        Assert.Equal(3, slot.ItemIndex);
        Assert.Equal(new Vector3(0.5f, 0.02f, 0.5f), slot.LocalBottomCenter);
        Assert.False(slot.Stacked);
    }

    [Fact]
    public void CratesStackUntilTheDeckLimits()
    {
        List<BoatCargoSlot> Crates(int count, float height) =>
            new BoatCargoPlanner(Grid(9, 3)).Plan([.. Enumerable.Range(0, count).Select(i => Item(i, 0.6f, height, 0.6f, crate: true))]).Placed;

        // Short crates: the fourth finds the column full (3 items) and goes to the floor.
        var low = Crates(4, 0.3f);
        Assert.Equal([false, true, true, false], low.Select(s => s.Stacked));
        Assert.Equal([0.02f, 0.34f, 0.66f, 0.02f], low.Select(s => (float)Math.Round(s.LocalBottomCenter.y, 3)));
        // Tall crates: a third would reach 2.76 m, above 2.05 m, after only two items.
        var tall = Crates(3, 0.9f);
        Assert.Equal([false, true, false], tall.Select(s => s.Stacked));
        Assert.Equal(0.94f, tall[1].LocalBottomCenter.y, 3);
    }

    [Fact]
    public void LongItemTurnsToFitANarrowStrip()
    {
        var strip = new BoatCargoPlanner(Grid(1, 7));

        Assert.Equal(90f, strip.Plan([Item(0, 1.0f, 0.3f, 0.3f, turn: true)]).Placed.Single().YawDegrees);
        Assert.Equal([0], strip.Plan([Item(0, 1.0f, 0.3f, 0.3f)]).Overflow);
    }

    [Fact]
    public void ItemsWithoutRoomOverflow()
    {
        Assert.Equal([7, 9], new BoatCargoPlanner([]).Plan([Item(7, 0.2f, 0.2f, 0.2f), Item(9, 0.2f, 0.2f, 0.2f)]).Overflow);
        Assert.Equal([4], new BoatCargoPlanner(Grid(3, 3)).Plan([Item(4, 2f, 0.2f, 2f)]).Overflow);

        // Under a ceiling at 1.0 an item needs 0.04 of headroom above it.
        var covered = new BoatCargoPlanner(Grid(5, 5, 1f)).Plan([Item(1, 0.3f, 1.0f, 0.3f), Item(2, 0.3f, 0.9f, 0.3f)]);
        Assert.Equal([1], covered.Overflow);
        Assert.Equal(2, covered.Placed.Single().ItemIndex);
    }

    [Fact]
    public void ReachabilityDropsStepsLowSpacesAndBlockedCrossings()
    {
        float inf = float.PositiveInfinity;
        var cells = new List<BoatDeckCell>
        {
            // A step of 0.6 is walkable, one of 0.8 is not.
            Cell(0, 0, 0f, inf, true), Cell(-1, 0, 0.6f, inf, false), Cell(1, 0, 0.8f, inf, false),
            // A crawl space (headroom 1.0) is reached but not walked through.
            Cell(0, 10, 0f, inf, true), Cell(1, 10, 0f, 1f, false), Cell(2, 10, 0f, inf, false),
            // The callback walls off the crossing to (1, 20), and with it (2, 20).
            Cell(0, 20, 0f, inf, true), Cell(1, 20, 0f, inf, false), Cell(2, 20, 0f, inf, false),
        };

        var kept = BoatCargoPlanner.FilterReachableCells(cells, (from, to, _) => from.Iz == 20 && to.Ix == 1);

        Assert.Equal(["0,0", "-1,0", "0,10", "1,10", "0,20"], kept.Select(c => c.Ix + "," + c.Iz));
    }

    [Fact]
    public void PickerBandsAndEarlyStop()
    {
        var bands = new[] { ScenarioPlace.NearLand, ScenarioPlace.Offshore, ScenarioPlace.OpenOcean }.Select(place =>
        {
            OpenWaterPicker.Band(place, out float min, out float max, out float clearance);
            return (min, max, clearance);
        });
        Assert.Equal([(600f, 1500f, 500f), (2500f, 6000f, 2000f), (27000f, 72000f, 27000f)], bands);

        // The third candidate is the first open one and is clear of the far island: the search stops.
        Vector2 anchor = new Vector2(100f, -50f);
        int calls = 0;
        Assert.True(OpenWaterPicker.TryPick(anchor, [new Vector2(90000f, 0f)], ScenarioPlace.NearLand, _ => ++calls == 3, new System.Random(1), out Vector2 point, out bool kept));
        Assert.True(kept);
        Assert.Equal(3, calls);
        Assert.InRange((point - anchor).magnitude, 600f, 1500f);
    }

    [Fact]
    public void PickerFallsBackToTheClearestOpenPoint()
    {
        // Islands every 500 m around the anchor: no point is 500 m from all of them.
        var islands = new List<Vector2>();
        for (int x = -4; x <= 4; x++)
            for (int y = -4; y <= 4; y++)
                islands.Add(new Vector2(x * 500f, y * 500f));
        float Nearest(Vector2 p) => islands.Min(i => (i - p).magnitude);
        var accepted = new List<Vector2>();
        bool EastOnly(Vector2 p)
        {
            if (p.x > 0f) accepted.Add(p);
            return p.x > 0f;
        }

        Assert.True(OpenWaterPicker.TryPick(new Vector2(0f, 0f), islands, ScenarioPlace.NearLand, EastOnly, new System.Random(2), out Vector2 point, out bool kept));
        Assert.False(kept);
        Assert.Equal(accepted.Max(Nearest), Nearest(point));
        Assert.False(OpenWaterPicker.TryPick(new Vector2(0f, 0f), islands, ScenarioPlace.NearLand, _ => false, new System.Random(2), out _, out _));
    }
}
