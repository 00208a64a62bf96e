/*
 * Tests of the starting cargo: equipment keys and the settings' list, stowing into the boat's
 * item cache through a new game and directly (crates, rum room, the 500-unit cap, overflow,
 * left-out keys, bottle water) and the snapshot that restores the cache.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace NewBeginnings.Tests;

public class CargoStowTests
{
    /// <summary>
    /// Keys follow the source:number:name form; the numbers 3 and 10 appear below as the
    /// prefabIndex of the stowed knives and barrels.
    /// </summary>
    private const string Knife = "native:3:knife", WaterBarrel = "native:10:water barrel";

    /// <summary>
    /// This resets the world, takes the Cutter, surveys its deck before stowing (Stow consumes that
    /// survey) and returns a copied list of the boat's item cache. The returned list is unaffected
    /// by any later change to the cache.
    /// </summary>
    private static (ResolvedStart, AtSeaStart.DeckSurvey, List<SavePrefabData>) Stow(Dictionary<string, int> equipment,
        bool fillWithRum = false, bool dropOverflowInWater = true)
    {
        TestWorld.Fresh();
        ResolvedStart selected = TestWorld.Selection("Cutter");
        AtSeaStart.DeckSurvey survey = AtSeaStart.SurveyDeck(selected);
        AtSeaStart.Stow(selected, equipment, survey, fillWithRum, dropOverflowInWater);
        return (selected, survey, selected.Saveable.GetComponent<BoatLocalItems>().CachedItems.ToList());
    }

    [Fact]
    public void NewGameStowsEveryUnitOnceWithSmallItemsInCratesAndBarrelsFirst()
    {
        StartMenu menu = TestWorld.Fresh();
        // The scenario and the equipment string are set through the plugin settings, so
        // StartNewGame runs the whole parse, survey and stow path rather than calling Stow
        // directly.
        Plugin.ScenarioName.Value = "NearLand";
        Plugin.Equipment.Value = Knife + "=7; native:4:cheese=2; " + WaterBarrel + "=2; native:5:oar=1";
        PurchasableBoat boat = TestWorld.Boat("Cutter");

        menu.StartNewGame();

        List<SavePrefabData> cache = boat.GetComponent<BoatLocalItems>().CachedItems.ToList();
        Assert.Equal(7, cache.Count(item => item.prefabIndex == 3));
        Assert.Equal(2, cache.Count(item => item.prefabIndex == 4));
        Assert.Equal(2, cache.Count(item => item.prefabIndex == 10));
        Assert.Single(cache, item => item.prefabIndex == 5);
        // The seven knives and two cheeses, nine small units in all, must end up in exactly two
        // crates (prefabIndex 1).
        List<SavePrefabData> crates = cache.Where(item => item.prefabIndex == 1).ToList();
        Assert.Equal(2, crates.Count);
        // A packed item is identified by its crateId equalling a crate's instanceId, and it must
        // share that crate's position.
        Assert.All(cache.Where(item => item.prefabIndex == 3 || item.prefabIndex == 4), item =>
            Assert.Equal(crates.Single(crate => crate.instanceId == item.crateId).position, item.position));
        Assert.All(cache.Where(item => item.prefabIndex != 3 && item.prefabIndex != 4), item => Assert.Equal(0, item.crateId));
        // The first two cache entries are the water barrels, so barrels are stowed ahead of
        // everything else.
        Assert.Equal(new[] { 10, 10 }, cache.Take(2).Select(item => item.prefabIndex));
        // Loose items must lie between 0.9 and 3 in height, which keeps them on the boat rather
        // than at the 0.5 height used for drops in the water.
        Assert.All(cache.Where(item => item.crateId == 0), item => Assert.InRange(item.position.y, 0.9f, 3f));
        Assert.All(cache, item => Assert.Equal(1, item.itemParentObject));
    }

    [Fact]
    public void CratesHoldTheCarrierCountWithFreshIdsAndRumFillsTheRemainingRoom()
    {
        // Ids 1 to 1000 are marked as taken, so new crate ids must be found outside that range.
        SaveablePrefab.existingInstanceIds = [.. Enumerable.Range(1, 1000)];
        var (_, survey, cache) = Stow(new Dictionary<string, int> { [Knife] = 13, [WaterBarrel] = 2 }, fillWithRum: true);

        AdditionalEquipment.CarrierPrefab(out int crateCount);
        List<SavePrefabData> crates = cache.Where(item => item.prefabIndex == 1).ToList();
        // This is ceiling division: with a capacity of 6, for example, (13 + 5) / 6 gives 3 crates
        // for 13 knives.
        Assert.Equal((13 + crateCount - 1) / crateCount, crates.Count);
        Assert.All(crates, crate => Assert.DoesNotContain(crate.instanceId, SaveablePrefab.existingInstanceIds));
        Assert.Equal(crates.Count, crates.Select(crate => crate.instanceId).Distinct().Count());
        Assert.All(crates, crate => Assert.InRange(cache.Count(item => item.crateId == crate.instanceId), 1, crateCount));
        // Rum fills the slots left after the 2 barrels and the crates, clamped to 0 through 40.
        // For example, 20 slots with 3 crates gives 15 rum items (prefabIndex 11).
        int room = System.Math.Clamp(survey.Slots.Count - 2 - crates.Count, 0, 40);
        Assert.Equal(room, cache.Count(item => item.prefabIndex == 11));
    }

    [Fact]
    public void RumRoomIsClampedAtZeroAndAtForty()
    {
        var (_, survey, cache) = Stow(new Dictionary<string, int> { [WaterBarrel] = 200 }, fillWithRum: true, dropOverflowInWater: false);
        // With 200 barrels against fewer slots, the remaining room is negative, so the clamp at
        // zero leaves no rum.
        Assert.True(survey.Slots.Count < 200);
        Assert.DoesNotContain(cache, item => item.prefabIndex == 11);

        TestWorld.Fresh();
        ResolvedStart selected = TestWorld.Selection("Cutter");
        AtSeaStart.DeckSurvey roomy = AtSeaStart.SurveyDeck(selected);
        // One hundred duplicate slots are added so that the free room exceeds 40 even with no
        // equipment, which shows the upper clamp.
        roomy.Slots.AddRange(Enumerable.Range(0, 100).Select(_ => roomy.Slots[0]));
        AtSeaStart.Stow(selected, new Dictionary<string, int>(), roomy, true);
        Assert.Equal(40, selected.Saveable.GetComponent<BoatLocalItems>().CachedItems.Count(item => item.prefabIndex == 11));
    }

    [Fact]
    public void OverflowDropsInRingsOnTheWaterOrIsLeftOutWithAWarning()
    {
        var (_, _, dropped) = Stow(new Dictionary<string, int> { [WaterBarrel] = 200 });
        Assert.Equal(200, dropped.Count);
        List<SavePrefabData> water = dropped.Where(item => item.position.y == 0.5f).ToList();
        Assert.NotEmpty(water);
        // Drops in the water lie in rings from 4.2 out, each further ring 1.3 wider. The bound
        // allows water.Count / 14 further rings; for example, 30 drops allow up to 6.81.
        Assert.All(water, item => Assert.InRange(new Vector2(item.position.x, item.position.z).magnitude, 4.19f, 4.2f + 1.3f * (water.Count / 14) + 0.01f));

        List<SavePrefabData> kept = null;
        string log = TestWorld.Log(() => kept = Stow(new Dictionary<string, int> { [WaterBarrel] = 200 }, dropOverflowInWater: false).Item3);
        // With drops turned off, exactly those units that would have gone into the water are
        // missing, so deck placement is otherwise unchanged.
        Assert.Equal(200 - water.Count, kept.Count);
        Assert.Contains("were left out", log);
    }

    [Fact]
    public void AtMostFiveHundredUnitsAreStowedInKeyOrder()
    {
        List<SavePrefabData> cache = null;
        string log = TestWorld.Log(() => cache = Stow(new Dictionary<string, int> { [WaterBarrel] = 10, [Knife] = 600 }).Item3);
        Assert.Contains("only the first 500 are stowed", log);
        Assert.Equal(10, cache.Count(item => item.prefabIndex == 10));
        // The 10 barrels listed first are all kept, so the 500 cap cuts the knives to 490.
        Assert.Equal(490, cache.Count(item => item.prefabIndex == 3));
    }

    [Fact]
    public void WallHooksAndUnknownKeysAreLeftOutWithAWarningAndTheRestStowed()
    {
        List<SavePrefabData> cache = null;
        // A bundle key, a missing prefab number and a bare name without the source and number each
        // log a warning, and only the barrel is stowed.
        string log = TestWorld.Log(() => cache = Stow(new Dictionary<string, int> { ["bundle:wallhooks"] = 1, ["native:99:anchor"] = 1, ["knife"] = 1, [WaterBarrel] = 1 }).Item3);
        Assert.Contains("wall hooks cannot be stowed", log);
        Assert.Contains("native:99:anchor is unavailable", log);
        Assert.Contains("knife is unavailable", log);
        Assert.Equal(10, Assert.Single(cache).prefabIndex);
    }

    [Fact]
    public void BottleKeysChooseFullOrEmptyWater()
    {
        TestWorld.Fresh();
        Assert.NotNull(AdditionalEquipment.ResolveKey("native:2:bottle:full", out EquipmentEntry full));
        Assert.True(full.Water);
        AdditionalEquipment.ResolveKey("native:2:bottle:empty", out EquipmentEntry empty);
        Assert.False(empty.Water);
        AdditionalEquipment.ResolveKey("native:2:bottle", out EquipmentEntry plain);
        // No suffix gives a null Water, distinct from the explicit false of :empty.
        Assert.Null(plain.Water);

        List<SavePrefabData> cache = Stow(new Dictionary<string, int> { ["native:2:bottle:full"] = 1, ["native:2:bottle:empty"] = 1 }).Item3;
        SavePrefabData[] bottles = cache.Where(item => item.prefabIndex == 2).OrderBy(item => item.itemAmount).ToArray();
        // Ordering by amount puts the empty bottle first, with amount 0 and health 0; the full one
        // has amount 1 and health 20.
        Assert.Equal((0f, 0f), (bottles[0].itemAmount, bottles[0].itemHealth));
        Assert.Equal((1f, 20f), (bottles[1].itemAmount, bottles[1].itemHealth));
    }

    [Fact]
    public void EquipmentListAddsRepeatedKeysAndSkipsBadPairsWithAWarning()
    {
        TestWorld.Fresh();
        Dictionary<string, int> equipment = null;
        // Spaces around = are trimmed, so both knife entries merge into 2 + 3 = 5. The pairs
        // "oops", the negative count and the one with an empty key are each dropped with a
        // warning.
        string log = TestWorld.Log(() => equipment = AdditionalEquipment.Parse(Knife + "=2; oops; " + Knife + " = 3; native:4:cheese=-1; =4"));
        Assert.Equal(new Dictionary<string, int> { [Knife] = 5 }, equipment);
        // The warnings are counted by splitting the log on the message; three warnings give four
        // pieces.
        Assert.Equal(3, log.Split("is not key=count").Length - 1);
    }

    [Fact]
    public void PackingTakesSmallLooseItemsOnly()
    {
        TestWorld.Fresh();
        GameObject crate = AdditionalEquipment.CarrierPrefab(out int crateCount);
        Assert.NotNull(crate.GetComponent<ShipItemCrate>());
        Assert.True(crateCount > 0);
        Assert.True(AdditionalEquipment.CanPackPrefab(AdditionalEquipment.ResolveKey(Knife, out EquipmentEntry entry), entry));
        Assert.False(AdditionalEquipment.CanPackPrefab(AdditionalEquipment.ResolveKey(WaterBarrel, out entry), entry));
        // The entry here is still the barrel's from the line above, and the crate prefab itself
        // must never be packed.
        Assert.False(AdditionalEquipment.CanPackPrefab(crate, entry));
    }

    [Fact]
    public void SnapshotRestoresTheCacheAsItWas()
    {
        TestWorld.Fresh();
        ResolvedStart selected = TestWorld.Selection("Cutter");
        BoatLocalItems items = selected.Saveable.GetComponent<BoatLocalItems>();
        SavePrefabData earlier = new SavePrefabData(Vector3.zero, Quaternion.identity, 4, true, false, 1, 1, 1, 0, -1, 0, 0, 0);
        items.AddCachedItemFromSaveData(earlier);
        // The snapshot is taken before stowing, so restore must bring back the cache as it held
        // only the earlier item.
        System.Action restore = AtSeaStart.Snapshot(selected);

        AtSeaStart.Stow(selected, new Dictionary<string, int> { [WaterBarrel] = 3 }, AtSeaStart.SurveyDeck(selected), false);
        // The cache now holds the earlier item plus the 3 stowed barrels, 4 in all.
        Assert.Equal(4, items.CachedItems.Count);
        restore();

        Assert.Equal(new[] { earlier }, items.CachedItems);
        // After restore, the private itemsLoaded flag, read by reflection, must be true.
        Assert.True((bool)typeof(BoatLocalItems).GetField("itemsLoaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(items));
    }
}
