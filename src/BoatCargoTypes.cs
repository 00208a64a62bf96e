/*
 * The data that the cargo planner and the deck scan exchange: deck cells in boat-local space,
 * the items to place, and the placed slots with the indices of items that found no room.
 */
using System.Collections.Generic;
using UnityEngine;
namespace NewBeginnings {
    // One grid cell of usable floor; CeilingY is positive infinity on open deck.
    internal sealed class BoatDeckCell {
        internal int Ix;
        internal int Iz;
        internal float X;
        internal float Z;
        internal float FloorY;
        internal float CeilingY;
        internal int Level;
        internal bool OpenDeck;
        internal bool StrictInterior;
    }

    // One item to place; Index links it back to the caller's list.
    internal sealed class BoatCargoItemSpec {
        internal int Index;
        internal float Width;
        internal float Height;
        internal float Depth;
        internal bool StackableBase;
        internal bool CanStackOnCrate;
        internal bool AllowQuarterTurn;
        internal int Priority;
    }

    internal sealed class BoatCargoSlot {
        internal int ItemIndex;
        internal Vector3 LocalBottomCenter;
        internal float YawDegrees;
        internal int Level;
        internal bool Stacked;
    }

    internal sealed class BoatCargoPlacementResult {
        internal readonly List<BoatCargoSlot> Placed = new List<BoatCargoSlot>();
        internal readonly List<int> Overflow = new List<int>();
    }
}
