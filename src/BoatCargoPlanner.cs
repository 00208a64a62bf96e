/*
 * Plans where cargo items sit on a boat deck described as grid cells, optionally after pruning the
 * cells to those reachable on foot with a flood fill. The constructor indexes cells by their grid
 * column, keeps the distinct deck levels in ascending order and the horizontal centroid of all
 * cells. Plan sorts the items and then, for each one, walks the levels from lowest to highest,
 * trying first to stack it on an existing crate column, then to set it on strict interior floor,
 * then on any floor. Within one Plan call every item shares the list of occupied boxes and stack
 * columns, so each later item must avoid earlier ones. The result holds one slot per placed item,
 * with bottom centre, yaw and level, plus the indices of items that found no room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NewBeginnings;

internal sealed class BoatCargoPlanner {
  internal const float DefaultCellSize = 0.25f;
  internal const float HorizontalGap = 0.02f;
  internal const float VerticalGap = 0.02f;
  internal const float HeadroomMargin = 0.04f;
  internal const float MaxFloorSlopeDelta = 0.25f;
  internal const float MinWalkableHeadroom = 1.1f;
  internal const float MaxWalkStepHeight = 0.7f;
  internal const float MinTransitOverlap = 0.9f;
  internal const float MinReachOverlap = 0.5f;
  internal const int MaxHoldStackItems = 4;
  internal const float MaxHoldStackHeight = 2.4f;
  internal const int MaxDeckStackItems = 3;
  internal const float MaxDeckStackHeight = 2.05f;

  /// <summary>
  /// Clamped to at least 0.05 so the footprint division in TryFootprintSupport always has a
  /// positive divisor.
  /// </summary>
  private readonly float cellSize;
  private readonly List<BoatDeckCell> cells;
  /// <summary>
  /// Ascending, so items fill lower levels before higher ones.
  /// </summary>
  private readonly List<int> levels;
  /// <summary>
  /// Stays at zero when there are no cells; floor candidates are tried nearest to it first.
  /// </summary>
  private readonly Vector2 center;

  /// <summary>
  /// One column can hold several cells with different floors, one per deck surface;
  /// TryFindMatchingCell chooses among them by floor height.
  /// </summary>
  private readonly Dictionary<long, List<BoatDeckCell>> grid = new();

  internal BoatCargoPlanner(IEnumerable<BoatDeckCell> deckCells, float cellSize = DefaultCellSize) {
    this.cellSize = Mathf.Max(0.05f, cellSize);
    // A null cell sequence becomes an empty list, and Plan then sends every item to overflow.
    cells = deckCells
        ?.ToList() ?? [];
    foreach (var cell in cells) {
      var key = CellKey(cell.Ix, cell.Iz);
      if (!grid.TryGetValue(key, out var list)) {
        list = new List<BoatDeckCell>(2);
        grid[key] = list;
      }
      list.Add(cell);
    }

    levels = cells.Select(c => c.Level)
        .Distinct()
        .OrderBy(l => l)
        .ToList();
    // Guards the averages, because LINQ Average throws on an empty sequence.
    if (cells.Count > 0) {
      center = new Vector2(
      cells.Average(c => c.X),
      cells.Average(c => c.Z)
      );
    }
  }

  // Grid coordinates packed into one key.
  internal static long CellKey(int ix, int iz) { return (long)ix << 32 | (uint)iz; }

  // Grows the reachable set from open-deck seed cells (strict interior ones first) to neighbouring cells
  // whose floor is within step height and whose shared opening is tall enough. Only cells with full
  // standing headroom are expanded further.
  //
  // isBlockedBetween (optional) tests a crossing between two cells at the given height.
  internal static List<BoatDeckCell> FilterReachableCells(List<BoatDeckCell> allCells, Func<BoatDeckCell, BoatDeckCell, float, bool>? isBlockedBetween = null) {
    if (allCells == null || allCells.Count == 0) {
      return [];
    }
    var cellGrid = new Dictionary<long, List<BoatDeckCell>>();
    for (var i = 0; i < allCells.Count; i++) {
      var cell = allCells[i];
      var key = CellKey(cell.Ix, cell.Iz);
      if (!cellGrid.TryGetValue(key, out var list)) {
        list = new List<BoatDeckCell>(2);
        cellGrid[key] = list;
      }
      list.Add(cell);
    }
    // Falls back to all open-deck cells when none is strict interior.
    var seeds = allCells.Where(c => c.OpenDeck && c.StrictInterior)
        .ToList();
    if (seeds.Count == 0) {
      seeds = allCells.Where(c => c.OpenDeck)
          .ToList();
    }
    // With no open deck at all, nothing is filtered and a copy of every cell is returned.
    if (seeds.Count == 0) {
      return [.. allCells];
    }
    var walkable = new HashSet<BoatDeckCell>();
    var queue = new Queue<BoatDeckCell>();

    for (var i = 0; i < seeds.Count; i++) {
      var seed = seeds[i];
      if (walkable.Add(seed)) {
        queue.Enqueue(seed);
      }
    }
    var neighborOffX = new[] { -1, 1, 0, 0 };
    var neighborOffZ = new[] { 0, 0, -1, 1 };
    while (queue.Count > 0) {
      var c = queue.Dequeue();
      // Seeds get the same test, so a low seed stays reachable but nothing is explored from it.
      if (c.CeilingY - c.FloorY < MinWalkableHeadroom) {
        continue;
      }
      for (var d = 0; d < 4; d++) {
        var key = CellKey(c.Ix + neighborOffX[d], c.Iz + neighborOffZ[d]);
        if (!cellGrid.TryGetValue(key, out var column)) {
          continue;
        }
        for (var k = 0; k < column.Count; k++) {
          var n = column[k];
          // Example: floors at 0.0 and 0.8 differ by 0.8, which exceeds 0.7, so the step is
          // refused.
          if (walkable.Contains(n) || Mathf.Abs(n.FloorY - c.FloorY) > MaxWalkStepHeight) {
            continue;
          }
          // The opening is the overlap of the two floor-to-ceiling spans. Example: c spans 0 to 2
          // and n spans 0.5 to 1.2, so the opening is 0.7; n's own height is 0.7, below 1.1, so
          // only 0.5 is needed and n is reached but not expanded.
          var openingBottom = Mathf.Max(c.FloorY, n.FloorY);
          var openingTop = Mathf.Min(c.CeilingY, n.CeilingY);
          var openingHeight = openingTop - openingBottom;
          var nHeight = n.CeilingY - n.FloorY;
          float minOverlap = nHeight >= MinWalkableHeadroom ? MinTransitOverlap : MinReachOverlap;
          if (openingHeight < minOverlap) {
            continue;
          }
          // The probe sits 0.45 above the higher floor, or at mid-opening when the opening is
          // under 0.9; an opening of 0.7 probes at 0.35.
          var testY = openingBottom + Mathf.Min(0.45f, openingHeight * 0.5f);
          if (isBlockedBetween != null && isBlockedBetween(c, n, testY)) {
            continue;
          }
          // Marked only after the block test, so a cell blocked from one side can still be reached
          // from another.
          if (!walkable.Add(n)) {
            continue;
          }
          if (nHeight >= MinWalkableHeadroom) {
            queue.Enqueue(n);
          }
        }
      }
    }
    // Keeps the input order of the surviving cells.
    return [.. allCells.Where(walkable.Contains)];
  }
  internal BoatCargoPlacementResult Plan(IList<BoatCargoItemSpec> items, Func<Bounds, bool>? isStructureClear = null, Vector3? playerExclusion = null, float playerExclusionRadius = 1.25f) {
    var result = new BoatCargoPlacementResult();
    if (items == null || items.Count == 0) {
      return result;
    }
    if (cells.Count == 0) {
      for (var i = 0; i < items.Count; i++) {
        result.Overflow.Add(items[i].Index);
      }
      return result;
    }
    var placedBounds = new List<Bounds>();
    var stacks = new List<StackColumn>();
    // Lower Priority goes first; stackable bases then go before other items so their columns exist
    // when later items try to stack; larger footprints and taller items follow.
    var order = items.OrderBy(item => item.Priority)
        .ThenByDescending(item => item.StackableBase)
        .ThenByDescending(item => item.Width * item.Depth)
        .ThenByDescending(item => item.Height)
        .ToList();
    foreach (var item in order) {
      // placedBounds and stacks carry over between iterations. Placed ends up in placement order,
      // so each slot's ItemIndex links it back to its input.
      if (TryPlaceItem(item, placedBounds, stacks, isStructureClear, playerExclusion, playerExclusionRadius, out var slot)) {
        result.Placed.Add(slot);
      } else {
        result.Overflow.Add(item.Index);
      }
    }
    return result;
  }
  private bool TryPlaceItem(BoatCargoItemSpec item, List<Bounds> placedBounds, List<StackColumn> stacks, Func<Bounds, bool>? isStructureClear, Vector3? playerExclusion, float playerExclusionRadius, out BoatCargoSlot slot) {
    slot = null!;

    // Non-square items may also be tried turned by 90 degrees.
    var yaws = item.AllowQuarterTurn && Mathf.Abs(item.Width - item.Depth) > HeadroomMargin ? new float[] { 0f, 90f } : new float[] { 0f };
    // Example: a 1.0 by 0.6 item differs by 0.4, more than 0.04, so both yaws are tried; a 0.5 by
    // 0.52 item gets yaw 0 only. An item moves up a level only when stacking and both floor passes
    // fail on every lower one.
    foreach (var level in levels) {
      if (item.CanStackOnCrate && TryStackOnLevel(item, level, yaws, placedBounds, stacks, isStructureClear, out slot)) {
        return true;
      }
      if (TryFloorOnLevel(item, level, yaws, placedBounds, stacks, isStructureClear, playerExclusion, playerExclusionRadius, strictOnly: true, out slot)) {
        return true;
      }
      if (TryFloorOnLevel(item, level, yaws, placedBounds, stacks, isStructureClear, playerExclusion, playerExclusionRadius, strictOnly: false, out slot)) {
        return true;
      }
    }
    return false;
  }
  private bool TryStackOnLevel(BoatCargoItemSpec item, int level, float[] yaws, List<Bounds> placedBounds, List<StackColumn> stacks, Func<Bounds, bool>? isStructureClear, out BoatCargoSlot slot) {
    slot = null!;
    // The least-filled and then the lowest columns come first, which spreads items across stacks.
    foreach (var stack in stacks.Where(s => s.Level == level).OrderBy(s => s.Count).ThenBy(s => s.TopY).ToList()) {
      // Open-deck columns allow 3 items and 2.05 of height; hold columns allow 4 and 2.4.
      var maximumItems = stack.OpenDeck ? MaxDeckStackItems : MaxHoldStackItems;
      var maximumHeight = stack.OpenDeck ? MaxDeckStackHeight : MaxHoldStackHeight;
      if (stack.Count >= maximumItems) {
        continue;
      }
      float baseY = stack.TopY + VerticalGap;
      float topY = baseY + item.Height;
      // Height counts from the column's floor. Example on open deck: BaseY 0, TopY 1.52, item 0.5
      // gives topY 2.04, which fits under 2.05; a further 0.5 item would reach 2.58 and be
      // refused.
      if (topY - stack.BaseY > maximumHeight) {
        continue;
      }
      if (topY + HeadroomMargin > stack.CeilingY) {
        continue;
      }
      foreach (var yaw in yaws) {
        var width = yaw == 0f ? item.Width : item.Depth;
        var depth = yaw == 0f ? item.Depth : item.Width;
        // The new item may be up to 0.14 wider or deeper than the column's current footprint.
        if (width > stack.Width + 0.14f || depth > stack.Depth + 0.14f) {
          continue;
        }
        var bounds = MakeBounds(stack.CenterX, baseY, stack.CenterZ, width, item.Height, depth);
        if (OverlapsAny(bounds, placedBounds)) {
          continue;
        }
        if (isStructureClear != null && !isStructureClear(bounds)) {
          continue;
        }
        // Stored 0.01 wider on each horizontal side, so later items keep a small gap from this
        // one.
        placedBounds.Add(ExpandHorizontal(bounds, 0.01f));
        stack.TopY = topY;
        stack.Count++;
        // A stackable top narrows the column to the smaller footprint; any other item fills the
        // column so nothing is stacked on it.
        if (item.StackableBase) {
          stack.Width = Mathf.Min(stack.Width, width);
          stack.Depth = Mathf.Min(stack.Depth, depth);
        }
        else {
          stack.Count = maximumItems;
        }
        slot = new BoatCargoSlot {
          ItemIndex = item.Index,
          LocalBottomCenter = new Vector3(stack.CenterX, baseY, stack.CenterZ),
          YawDegrees = yaw,
          Level = level,
          Stacked = true
        };
        return true;
      }
    }
    return false;
  }
  private bool TryFloorOnLevel(BoatCargoItemSpec item, int level, float[] yaws, List<Bounds> placedBounds, List<StackColumn> stacks, Func<Bounds, bool>? isStructureClear, Vector3? playerExclusion, float playerExclusionRadius, bool strictOnly, out BoatCargoSlot slot) {
    slot = null!;
    // Sorted by distance from the centroid, so floor cargo fills from the middle outward.
    var cellsOnLevel = cells.Where(c => c.Level == level && (!strictOnly || c.StrictInterior))
        .OrderBy(c => (new Vector2(c.X, c.Z) - center).sqrMagnitude)
        .ToList();
    foreach (var cell in cellsOnLevel) {
      if (playerExclusion.HasValue) {
        var origin = playerExclusion.Value;
        var dx = cell.X - origin.x;
        var dz = cell.Z - origin.z;
        // A cell is skipped only when it lies within the radius horizontally and its floor is
        // within 1.5 of the player's height, so decks above or below stay usable.
        if (Mathf.Abs(cell.FloorY - origin.y) < 1.5f && dx * dx + dz * dz < playerExclusionRadius * playerExclusionRadius) {
          continue;
        }
      }
      foreach (var yaw in yaws) {
        var width = yaw == 0f ? item.Width : item.Depth;
        var depth = yaw == 0f ? item.Depth : item.Width;
        // Checked for each yaw, because a turned item covers different cells.
        if (!TryFootprintSupport(cell, width, depth, strictOnly, out var floorY, out var ceilingY, out var openDeck)) {
          continue;
        }
        // Uses the highest floor and the lowest ceiling found anywhere under the footprint.
        if (floorY + item.Height + HeadroomMargin > ceilingY) {
          continue;
        }
        float bottomY = floorY + VerticalGap;
        var bounds = MakeBounds(cell.X, bottomY, cell.Z, width, item.Height, depth);
        if (OverlapsAny(bounds, placedBounds)) {
          continue;
        }
        if (isStructureClear != null && !isStructureClear(bounds)) {
          continue;
        }
        placedBounds.Add(ExpandHorizontal(bounds, 0.01f));
        // Only stackable bases open a column; BaseY is the floor, not bottomY, so the vertical gap
        // counts toward the stack height limit.
        if (item.StackableBase) {
          stacks.Add(new StackColumn {
            CenterX = cell.X,
            CenterZ = cell.Z,
            Width = width,
            Depth = depth,
            BaseY = floorY,
            TopY = bottomY + item.Height,
            CeilingY = ceilingY,
            Level = level,
            OpenDeck = openDeck,
            Count = 1,
            YawDegrees = yaw
          });
        }
        slot = new BoatCargoSlot {
          ItemIndex = item.Index,
          LocalBottomCenter = new Vector3(cell.X, bottomY, cell.Z),
          YawDegrees = yaw,
          Level = level,
          Stacked = false
        };
        return true;
      }
    }
    return false;
  }
  // Every grid cell touched by the item's footprint must exist on the target deck surface
  // (within the slope tolerance). Reports the highest floor and the lowest ceiling under the footprint.
  private bool TryFootprintSupport(BoatDeckCell origin, float width, float depth, bool strictOnly, out float maxFloor, out float minCeiling, out bool openDeck) {
    // Starts from the origin cell; the loop then takes the worst values over the whole footprint.
    maxFloor = origin.FloorY;
    minCeiling = origin.CeilingY;
    openDeck = origin.OpenDeck;
    // Example: width 1.0 with cells of 0.25 gives 2, so five columns from -2 to 2 are checked;
    // width 0.2 gives 0 and checks only the origin column.
    var halfCellsX = Mathf.FloorToInt(width * 0.5f / cellSize);
    var halfCellsZ = Mathf.FloorToInt(depth * 0.5f / cellSize);
    for (var ix = -halfCellsX; ix <= halfCellsX; ix++) {
      for (var iz = -halfCellsZ; iz <= halfCellsZ; iz++) {
        // Each cell is matched against the origin floor, not the running maximum, so floors within
        // one footprint may differ by up to 0.5.
        if (!TryFindMatchingCell(origin.Ix + ix, origin.Iz + iz, origin.FloorY, out var match)) {
          return false;
        }
        if (strictOnly && !match.StrictInterior) {
          return false;
        }
        if (match.FloorY > maxFloor) {
          maxFloor = match.FloorY;
        }
        if (match.CeilingY < minCeiling) {
          minCeiling = match.CeilingY;
        }
        // One non-open cell makes the whole footprint count as hold, and a column opened on it
        // gets the hold stack limits.
        if (!match.OpenDeck) {
          openDeck = false;
        }
      }
    }
    return true;
  }
  private bool TryFindMatchingCell(int ix, int iz, float referenceY, out BoatDeckCell match) {
    match = null!;
    if (!grid.TryGetValue(CellKey(ix, iz), out var list)) {
      return false;
    }
    // Keeps the candidate whose floor is closest to referenceY; on a tie the first one found
    // stays, and no candidate within 0.25 means failure.
    var best = float.PositiveInfinity;
    foreach (var candidate in list) {
      var delta = Mathf.Abs(candidate.FloorY - referenceY);
      if (delta > MaxFloorSlopeDelta) {
        continue;
      }
      if (delta < best) {
        best = delta;
        match = candidate;
      }
    }
    return match != null;
  }
  /// <summary>
  /// Mutable state of one crate column opened by a stackable base placed on the floor; TopY and
  /// Count grow with each stacked item, while Width and Depth only shrink.
  /// </summary>
  private sealed class StackColumn {
    internal float CenterX;
    internal float CenterZ;
    internal float Width;
    internal float Depth;
    internal float BaseY;
    internal float TopY;
    internal float CeilingY;
    internal int Level;
    internal bool OpenDeck;
    internal int Count;
    internal float YawDegrees;
  }

  /// <summary>
  /// Bounds takes a centre point, so the centre is raised by half the height above bottomY.
  /// </summary>
  private static Bounds MakeBounds(float cx, float bottomY, float cz, float width, float height, float depth) {
    return new Bounds(new Vector3(cx, bottomY + height * 0.5f, cz), new Vector3(width, height, depth));
  }
  private static Bounds ExpandHorizontal(Bounds bounds, float margin) {
    bounds.Expand(new Vector3(margin * 2f, 0f, margin * 2f));
    return bounds;
  }
  /// <summary>
  /// Checks the candidate against every placed box, so the work grows with the number of items
  /// already placed.
  /// </summary>
  private static bool OverlapsAny(Bounds candidate, List<Bounds> existing) {
    for (var i = 0; i < existing.Count; i++) {
      if (existing[i].Intersects(candidate)) {
        return true;
      }
    }
    return false;
  }
}
