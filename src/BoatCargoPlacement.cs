/*
 * Builds a grid of usable cargo cells on a boat and moves items aboard it. TryScan picks an embark
 * collider and gathers the solid, non-item colliders under its walk collider. It sweeps a 0.25 m
 * grid downward to find every upward-facing floor in each column, then keeps floors below the roof
 * band, inside the embark bounds, with enough neighbors and headroom, and filters those for
 * reachability. It also picks a player spot. Cells are stored in boat-root local space, converted
 * from the walk-collider frame through the world boat transform, and IsStructureClear and
 * TryEmbarkAndPosition convert back the same way, so both need a BoatSpace from TryScan first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NewBeginnings {
    // Scans a boat's walkable structure for cargo cells and moves items aboard.
    internal static class BoatCargoPlacement {
        // One boat's scan result: its transforms, embark collider, structure colliders and usable cells.
        internal sealed class BoatSpace {
            internal Transform BoatRoot;
            /// <summary>
            /// Parent of the chosen embark collider, or the saveable's transform when it has none;
            /// walk-frame points are mapped through it as if they were local to it.
            /// </summary>
            internal Transform WorldBoat;
            /// <summary>
            /// Frame in which the structure colliders live and every raycast and overlap test runs.
            /// </summary>
            internal Transform WalkCollider;
            internal Collider EmbarkCollider;
            internal HashSet<Collider> StructureColliders;
            /// <summary>
            /// Positions are boat-root local, filtered for headroom and reachability.
            /// </summary>
            internal List<BoatDeckCell> Cells;
            /// <summary>
            /// Boat-root local point taken from a real deck sample near the middle of the open main
            /// deck.
            /// </summary>
            internal Vector3 PlayerSpot;
        }

        /// <summary>
        /// Grid pitch in meters; bounds 5 m wide give CeilToInt(5 / 0.25) = 20 columns.
        /// </summary>
        private const float CellSize = 0.25f;
        /// <summary>
        /// Minimum floor-to-ceiling gap for a covered cell, and also the height tolerance when
        /// counting neighbors.
        /// </summary>
        private const float MinimumHeadroom = 0.45f;
        /// <summary>
        /// Floors more than 2 m above the main deck height are skipped as roof.
        /// </summary>
        private const float DeckBand = 2f;
        // Probe slightly above the deck and keep the clearance box slightly inside the cell's X/Z extents.
        private const float HorizontalClearanceInset = 0.06f;
        // Only this small lift above the floor is exempt from the structure clearance check.
        private const float FloorClearanceLift = 0.18f;

        /// <summary>
        /// Resolved by name through Harmony's AccessTools and null when not found;
        /// TryEmbarkAndPosition checks the embark and exit handles before use.
        /// </summary>
        private static readonly MethodInfo EnterBoatMethod = AccessTools.Method(typeof(ShipItem), "EnterBoat");
        private static readonly MethodInfo ExitBoatMethod = AccessTools.Method(typeof(ShipItem), "ExitBoat");
        /// <summary>
        /// Written after embarking so the item records the embark collider it now stays in.
        /// </summary>
        private static readonly FieldInfo StayedEmbarkField = AccessTools.Field(typeof(ShipItem), "currentlyStayedEmbarkCol");

        /// <summary>
        /// Returns false with space null when there is no saveable, no embark collider with a walk
        /// collider, no structure, no floor hit, or no player spot candidate.
        /// </summary>
        internal static bool TryScan(ResolvedStart selected, out BoatSpace space) {
            space = null;
            if (selected?.Saveable == null) return false;

            // Flushes pending transform changes so the casts and bounds below see the boat's
            // current pose.
            Physics.SyncTransforms();
            BoatEmbarkCollider[] embarks = selected.Saveable.GetComponentsInChildren<BoatEmbarkCollider>(true)
                .Where(e => e != null && e.walkCollider != null).ToArray();
            if (embarks.Length == 0) return false;
            // Prefer a tagged embark collider on a boat with BoatMass, then either property alone, then the first one.
            BoatEmbarkCollider embark = embarks.FirstOrDefault(e => {
                Collider c = e.GetComponent<Collider>();
                return c != null && c.CompareTag("EmbarkCol") && HasBoatMass(e);
            }) ?? embarks.FirstOrDefault(HasBoatMass) ?? embarks.FirstOrDefault(e => {
                Collider c = e.GetComponent<Collider>();
                return c != null && c.CompareTag("EmbarkCol");
            }) ?? embarks[0];

            Transform walk = embark.walkCollider;
            Transform worldBoat = embark.transform.parent ?? selected.Saveable.transform;
            Transform boatRoot = selected.Saveable.transform;
            // Only enabled, non-trigger colliders that belong to no item count as structure, so
            // loose cargo is never taken for floor or wall.
            HashSet<Collider> structure = new HashSet<Collider>(walk.GetComponentsInChildren<Collider>(true)
                .Where(c => c != null && c.enabled && !c.isTrigger &&
                    c.GetComponentInParent<ItemRigidbody>() == null &&
                    c.GetComponentInParent<ShipItem>() == null));
            if (structure.Count == 0) return false;

            // Seeding from the first collider keeps the default zero-size bounds at the origin
            // from being encapsulated into the box.
            Bounds b = new Bounds();
            bool seeded = false;
            foreach (Collider c in structure) { if (!seeded) { b = c.bounds; seeded = true; } else b.Encapsulate(c.bounds); }

            // Every upward-facing structure surface found under each grid column, top first.
            Dictionary<long, List<Vector3>> supportByCell = new Dictionary<long, List<Vector3>>();
            int nx = Mathf.CeilToInt(b.size.x / CellSize), nz = Mathf.CeilToInt(b.size.z / CellSize);
            float sweepHeight = b.size.y + 4f;

            for (int ix = 0; ix < nx; ix++)
            for (int iz = 0; iz < nz; iz++) {
                // Column centers sit half a cell in, e.g. ix = 0 lies at min.x + 0.125. The ray
                // starts 2 m above the top, and sweepHeight of size.y + 4 lets it reach 2 m below
                // the bottom.
                Vector3 point = new Vector3(b.min.x + (ix + 0.5f) * CellSize, b.max.y + 2f,
                    b.min.z + (iz + 0.5f) * CellSize);
                var found = new List<Vector3>(3);
                // Up to 10 hits per column, each restarting 5 cm below the last, so stacked floors
                // are all found. Hits that are not structure or that face steeper than normal.y
                // 0.8 are passed through but not kept.
                for (int i = 0; i < 10; i++) {
                    if (!Physics.Raycast(point, Vector3.down, out RaycastHit hit, sweepHeight, 256, QueryTriggerInteraction.Ignore)) break;
                    if (structure.Contains(hit.collider) && hit.normal.y > 0.8f) found.Add(hit.point);
                    point = hit.point + Vector3.down * 0.05f;
                }
                if (found.Count > 0) supportByCell[BoatCargoPlanner.CellKey(ix, iz)] = found;
            }
            if (supportByCell.Count == 0) return NullBool(out space);

            // The most common top-floor height, rounded to half a meter, is taken as the main deck.
            float deckTop = supportByCell.Values.GroupBy(f => Mathf.Round(f[0].y * 2f) / 2f)
                .OrderByDescending(g => g.Count()).First().Key;

            Collider embarkCol = embark.GetComponent<Collider>();
            // The bounds filter applies only when the embark collider is enabled and not
            // degenerate (squared size above 0.01).
            bool applyEmbarkBounds = embarkCol != null && embarkCol.enabled && embarkCol.bounds.size.sqrMagnitude > 0.01f;
            Bounds embarkBounds = embarkCol != null && embarkCol.enabled ? embarkCol.bounds : default(Bounds);

            var cells = new List<BoatDeckCell>();
            var aisleLocal = new List<Vector3>();
            // Open top floors collected before the neighbor and headroom tests, used for the
            // player spot if no fully surrounded deck cell turns up.
            var supportFallback = new List<Vector3>();
            int nInterior = 0, nDeck = 0;
            foreach (var kv in supportByCell) {
                // Unpacks the column key as ix in the high 32 bits and iz in the low 32 bits.
                int ix = (int)(kv.Key >> 32), iz = (int)(kv.Key & 0xFFFFFFFF);
                List<Vector3> support = kv.Value;

                for (int e = 0; e < support.Count; e++) {
                    Vector3 p = support[e];
                    if (p.y > deckTop + DeckBand) continue;   // roof / superstructure, never

                    // Probe upward from slightly above the floor for the nearest structure overhead;
                    // lower floors are also capped by the floor above them.
                    float ceiling = float.PositiveInfinity;
                    Vector3 probe = p + Vector3.up * HorizontalClearanceInset;
                    // The top floor probes 4 m. A lower floor probes just past the floor above it:
                    // floors at 3 m and 1 m give 3 - 1 + 0.2 = 2.2 m, never under 0.2 m.
                    float probeDistance = e == 0 ? 4f : Mathf.Max(0.2f, support[e - 1].y - p.y + 0.2f);
                    if (Physics.Raycast(probe, Vector3.up, out RaycastHit up, probeDistance, 256, QueryTriggerInteraction.Ignore)
                        && structure.Contains(up.collider))
                        ceiling = up.point.y;
                    else if (e > 0)
                        ceiling = support[e - 1].y - 0.12f;
                    float cellClear = ceiling - p.y;

                    Vector3 localPos = WalkWorldToBoatLocal(boatRoot, worldBoat, walk, p);
                    if (applyEmbarkBounds) {
                        // Keep only cells within the embark collider's bounds.
                        Vector3 probeWorld = boatRoot.TransformPoint(localPos);
                        if (probeWorld.y < embarkBounds.min.y - 0.15f || probeWorld.y > embarkBounds.max.y + 0.5f ||
                            probeWorld.x < embarkBounds.min.x - 0.15f || probeWorld.x > embarkBounds.max.x + 0.15f ||
                            probeWorld.z < embarkBounds.min.z - 0.15f || probeWorld.z > embarkBounds.max.z + 0.15f) continue;
                    }
                    bool open = float.IsPositiveInfinity(ceiling);
                    // An open top floor at main deck height is a player spot candidate.
                    bool openAtPlayerSpot = e == 0 && open && Mathf.Abs(p.y - deckTop) < 0.75f;
                    // Collected before the neighbor test, so edge cells can still serve as a
                    // fallback player spot.
                    if (e == 0 && open) supportFallback.Add(localPos);
                    // Counts the four edge-adjacent columns that have a floor within 0.45 m of
                    // this height.
                    int neighbors = CountNeighbors(supportByCell, ix, iz, p.y);
                    if (neighbors < 2) continue;              // cell corner / hull lines
                    // Three or four neighbors mark the cell as strict interior.
                    bool denseSurface = neighbors >= 3;
                    if (openAtPlayerSpot && neighbors == 4)   // fully surrounded open deck cell
                        aisleLocal.Add(localPos);
                    // Open cells have infinite clearance, so only covered cells can fail this.
                    if (cellClear < MinimumHeadroom) continue;

                    float cellTop = open ? float.PositiveInfinity : localPos.y + cellClear;
                    if (open) nDeck++; else nInterior++;
                    // Level buckets floor height by half meters: a floor at 1.3 m gives
                    // RoundToInt(2.6) = 3. CeilingY is infinite for open cells.
                    cells.Add(new BoatDeckCell {
                        Ix = ix, Iz = iz, X = localPos.x, Z = localPos.z,
                        FloorY = localPos.y, CeilingY = cellTop,
                        Level = Mathf.RoundToInt(localPos.y / 0.5f),
                        OpenDeck = open, StrictInterior = denseSurface
                    });
                }
            }

            int beforeReachability = cells.Count;
            // The planner drops unreachable cells. The callback reports whether structure lies
            // between two cells at a boat-local height, and the hold and deck counts are
            // recomputed afterward.
            cells = BoatCargoPlanner.FilterReachableCells(cells, (from, to, probeY) =>
                IsStructureWallBetween(boatRoot, worldBoat, walk, structure, from, to, probeY));
            int removedUnreachable = beforeReachability - cells.Count;
            nInterior = cells.Count(c => !c.OpenDeck);
            nDeck = cells.Count(c => c.OpenDeck);

            // First fallback: open top-floor samples within 1 m of the highest one, preferring
            // those above the boat origin.
            if (aisleLocal.Count == 0 && supportFallback.Count > 0) {
                List<Vector3> usable = supportFallback.Where(p => p.y > 0f).ToList();
                List<Vector3> source = usable.Count > 0 ? usable : supportFallback;
                float topY = source.Max(p => p.y);
                // Every point on the main open top plane, not only the first sample.
                aisleLocal.AddRange(source.Where(p => p.y >= topY - 1f));
            }
            // Second fallback: kept cells within 1 m of the highest floor.
            if (aisleLocal.Count == 0 && cells.Count > 0) {
                List<BoatDeckCell> usable = cells.Where(c => c.FloorY > 0f).ToList();
                List<BoatDeckCell> source = usable.Count > 0 ? usable : cells;
                float topY = source.Max(c => c.FloorY);
                aisleLocal.AddRange(source.Where(c => c.FloorY >= topY - 1f).Select(c => new Vector3(c.X, c.FloorY, c.Z)));
            }
            if (aisleLocal.Count == 0) return NullBool(out space);

            // Prefer candidates above the boat's origin, then take the one nearest their horizontal center.
            List<Vector3> aboveOrigin = aisleLocal.Where(p => p.y > 0f).ToList();
            if (aboveOrigin.Count > 0) aisleLocal = aboveOrigin;
            Vector3 avg = new Vector3(
                aisleLocal.Average(p => p.x), 0f, aisleLocal.Average(p => p.z));
            // Choosing the sample nearest the horizontal average keeps the spot on actual deck,
            // not at the average point itself.
            Vector3 playerSpot = aisleLocal.OrderBy(p => FlatSqr(p - avg)).First();
            Plugin.Instance?.DebugLog(
                $"Boat cargo scan on {boatRoot.name}: {cells.Count} cells ({nInterior} hold, {nDeck} deck, {removedUnreachable} unreachable filtered), " +
                $"playerSpot={playerSpot}, embark={(embarkCol != null ? embarkCol.name + " [" + embarkCol.tag + "]" : "<none>")}, " +
                $"structure={structure.Count}.");

            space = new BoatSpace {
                BoatRoot = boatRoot, WorldBoat = worldBoat, WalkCollider = walk,
                EmbarkCollider = embarkCol, StructureColliders = structure, Cells = cells,
                PlayerSpot = playerSpot
            };
            return true;
        }

        /// <summary>
        /// True when an item filling these boat-local bounds would not overlap structure; false
        /// when there is no scanned walk collider.
        /// </summary>
        internal static bool IsStructureClear(BoatSpace space, Bounds boatLocalBounds) {
            if (space == null || space.WalkCollider == null) return false;
            // Test the item's volume above a small floor lift against the boat's structure colliders.
            float localLift = Mathf.Min(FloorClearanceLift, boatLocalBounds.size.y * 0.4f);
            float boatLocalMin = boatLocalBounds.min.y + localLift;
            float boatLocalCeiling = boatLocalBounds.max.y - 0.03f;
            float clearance = boatLocalCeiling - boatLocalMin;
            // Items too thin or too narrow to test are treated as clear.
            if (clearance <= 0.02f) return true;
            Vector3 halfExtents = new Vector3(
                boatLocalBounds.extents.x - HorizontalClearanceInset,
                clearance * 0.5f,
                boatLocalBounds.extents.z - HorizontalClearanceInset);
            if (halfExtents.x <= 0.01f || halfExtents.z <= 0.01f) return true;
            Vector3 localCenter = new Vector3(boatLocalBounds.center.x, boatLocalMin + clearance * 0.5f, boatLocalBounds.center.z);
            // The box is placed in the walk collider's frame, where the structure colliders live.
            Vector3 world = BoatLocalToWalkWorld(space, localCenter);
            Quaternion orientation = BoatLocalToWalkRotation(space, Quaternion.identity);
            Collider[] hits = Physics.OverlapBox(world, halfExtents, orientation, 256, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
                if (space.StructureColliders.Contains(hits[i])) return false;
            return true;
        }

        /// <summary>
        /// Poses an item at a boat-local position and embarks it. Returns false on missing inputs
        /// or when embarking leaves the item without a boat or walk collider.
        /// </summary>
        internal static bool TryEmbarkAndPosition(BoatSpace space, ShipItem item, ItemRigidbody body,
                Vector3 boatLocalPosition, Quaternion boatLocalRotation) {
            if (space == null || space.EmbarkCollider == null || EnterBoatMethod == null ||
                item == null || body == null) return false;
            Vector3 world = space.BoatRoot.TransformPoint(boatLocalPosition);
            Quaternion worldRotation = space.BoatRoot.rotation * boatLocalRotation;

            // Leave any boat the item is already on.
            if (item.currentActualBoat != null && ExitBoatMethod != null) {
                // Exceptions from leaving the old boat are swallowed so placement still proceeds.
                try { ExitBoatMethod.Invoke(item, null); }
                catch (Exception) { }
            }
            // The body is detached and made kinematic with zero velocity so physics can't move it
            // during the transfer.
            body.attached = false;
            Rigidbody shipBody = body.GetBody();
            if (shipBody != null) {
                shipBody.isKinematic = true;
                shipBody.velocity = Vector3.zero;
                shipBody.angularVelocity = Vector3.zero;
            }
            // The pose is set before embarking so EnterBoat runs from the target spot.
            item.transform.SetPositionAndRotation(world, worldRotation);
            // Embark through the boat's embark collider from the target pose.
            EnterBoatMethod.Invoke(item, new object[] { space.EmbarkCollider });
            if (item.currentActualBoat == null || item.currentWalkCol == null) {
                Plugin.Instance?.Warn("Item " + item.gameObject.name + " did not embark on " + space.BoatRoot.name + " via " + space.EmbarkCollider.name + " (" + space.EmbarkCollider.tag + ").");
                return false;
            }
            // Record the embark collider the item now stays in.
            StayedEmbarkField?.SetValue(item, space.EmbarkCollider);
            item.frameCounter = 0;
            // Re-apply the exact boat pose after embarking, and place the physics body at the
            // matching spot relative to the walk collider.
            item.transform.SetPositionAndRotation(world, worldRotation);
            // The world pose is expressed relative to the item's boat, then re-applied under its
            // walk collider to place the physics body.
            Vector3 localForWalk = item.currentActualBoat.InverseTransformPoint(world);
            Quaternion relativeForWalk = Quaternion.Inverse(item.currentActualBoat.rotation) * worldRotation;
            body.transform.SetPositionAndRotation(item.currentWalkCol.TransformPoint(localForWalk),
                item.currentWalkCol.rotation * relativeForWalk);
            // Velocities are cleared again after the body is moved.
            if (shipBody != null) {
                shipBody.velocity = Vector3.zero;
                shipBody.angularVelocity = Vector3.zero;
            }
            return true;
        }

        /// <summary>
        /// Treats walk-local coordinates as worldBoat-local, then expresses them under boatRoot;
        /// BoatLocalToWalkWorld is its exact inverse.
        /// </summary>
        internal static Vector3 WalkWorldToBoatLocal(Transform boatRoot, Transform worldBoat, Transform walk, Vector3 walkWorld) =>
            boatRoot.InverseTransformPoint(worldBoat.TransformPoint(walk.InverseTransformPoint(walkWorld)));

        internal static Vector3 BoatLocalToWalkWorld(BoatSpace space, Vector3 boatLocal) =>
            space.WalkCollider.TransformPoint(space.WorldBoat.InverseTransformPoint(space.BoatRoot.TransformPoint(boatLocal)));

        /// <summary>
        /// Rotation counterpart of BoatLocalToWalkWorld.
        /// </summary>
        internal static Quaternion BoatLocalToWalkRotation(BoatSpace space, Quaternion boatLocalRot) =>
            space.WalkCollider.rotation *
            (Quaternion.Inverse(space.WorldBoat.rotation) * (space.BoatRoot.rotation * boatLocalRot));

        /// <summary>
        /// True when the embark collider's grandparent carries BoatMass.
        /// </summary>
        private static bool HasBoatMass(BoatEmbarkCollider embark) {
            return embark != null && embark.transform.parent != null &&
                embark.transform.parent.parent != null &&
                embark.transform.parent.parent.GetComponent<BoatMass>() != null;
        }

        /// <summary>
        /// Squared horizontal distance, ignoring height.
        /// </summary>
        private static float FlatSqr(Vector3 v) => v.x * v.x + v.z * v.z;

        // Structure between two cells at the given boat-local height.
        private static bool IsStructureWallBetween(Transform boatRoot, Transform worldBoat, Transform walk,
                HashSet<Collider> structure, BoatDeckCell from, BoatDeckCell to, float probeLocalY) {
            // Cast in both directions, since mesh colliders are only hit from their front faces.
            Vector3 a = walk.TransformPoint(worldBoat.InverseTransformPoint(boatRoot.TransformPoint(new Vector3(from.X, probeLocalY, from.Z))));
            Vector3 b = walk.TransformPoint(worldBoat.InverseTransformPoint(boatRoot.TransformPoint(new Vector3(to.X, probeLocalY, to.Z))));
            // Only the first hit is examined, and it blocks only when it is a structure collider.
            if (Physics.Linecast(a, b, out RaycastHit toTarget, 256, QueryTriggerInteraction.Ignore) && structure.Contains(toTarget.collider))
                return true;
            if (Physics.Linecast(b, a, out RaycastHit fromTarget, 256, QueryTriggerInteraction.Ignore) && structure.Contains(fromTarget.collider))
                return true;
            return false;
        }

        /// <summary>
        /// Diagonals are not counted: an interior deck cell scores 4, an edge cell 3 and a corner
        /// 2.
        /// </summary>
        private static int CountNeighbors(Dictionary<long, List<Vector3>> columns, int ix, int iz, float y) {
            int count = 0;
            if (HasNeighbor(columns, ix - 1, iz, y)) count++;
            if (HasNeighbor(columns, ix + 1, iz, y)) count++;
            if (HasNeighbor(columns, ix, iz - 1, y)) count++;
            if (HasNeighbor(columns, ix, iz + 1, y)) count++;
            return count;
        }

        private static bool HasNeighbor(Dictionary<long, List<Vector3>> columns, int ix, int iz, float y) =>
            columns.TryGetValue(BoatCargoPlanner.CellKey(ix, iz), out List<Vector3> hits) &&
            hits.Any(p => Mathf.Abs(p.y - y) < MinimumHeadroom);

        /// <summary>
        /// Clears the out value and returns false so failure paths end in a single expression.
        /// </summary>
        private static bool NullBool(out BoatSpace space) { space = null; return false; }
    }
}
