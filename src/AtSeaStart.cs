/*
 * Starts a voyage at sea in three stages. TryPlan picks a point in open water near the anchor
 * island and returns a berth plan relative to that island. SurveyDeck scans the boat for floor
 * cells and a player spot, which Stow and EnsurePlayerAboard both read. Stow turns the equipment
 * counts into cargo and packs small items into crates. It optionally adds rum and writes every
 * placed item into the boat's item cache, either at solved deck positions or in rings on the
 * water. Snapshot must run before Stow so that its action can restore the cache.
 * EnsurePlayerAboard is a coroutine that embarks the player once the character controller is
 * ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NewBeginnings
{
    internal static class AtSeaStart
    {
        /// <summary>
        /// One usable floor point in a deck cell. Headroom is positive infinity when the cell has
        /// no ceiling.
        /// </summary>
        internal sealed class CargoSlot
        {
            internal Vector3 Point;
            internal float Headroom;
        }

        /// <summary>
        /// Deck scan result. Player is the boat-local standing spot, and Slots only limits how many
        /// rum barrels Stow adds.
        /// </summary>
        internal sealed class DeckSurvey
        {
            internal Vector3 Player;
            internal BoatCargoPlacement.BoatSpace Space;
            internal readonly List<CargoSlot> Slots = new List<CargoSlot>();
        }

        /// <summary>
        /// One physical unit of cargo with its own save record. Packable units get a crateId, and
        /// Rum marks barrels added by the fill option.
        /// </summary>
        private sealed class Cargo
        {
            internal SavePrefabData Data;
            internal GameObject Prefab;
            internal bool Packable;
            internal bool Rum;
        }

        /// <summary>
        /// Private members of the game's boat cache and embarker, read by reflection. Snapshot and
        /// EnsurePlayerAboard do nothing if any of them resolves to null.
        /// </summary>
        private static readonly FieldInfo CachedItemsField = AccessTools.Field(typeof(BoatLocalItems), "cachedItems");
        private static readonly FieldInfo ItemsLoadedField = AccessTools.Field(typeof(BoatLocalItems), "itemsLoaded");
        private static readonly FieldInfo EmbarkerObserverField = AccessTools.Field(
            typeof(PlayerEmbarkerNew), "playerObserver");
        private static readonly FieldInfo EmbarkerControllerField = AccessTools.Field(
            typeof(PlayerEmbarkerNew), "playerController");
        private static readonly MethodInfo PlayerEmbarkMethod = AccessTools.Method(
            typeof(PlayerEmbarkerNew), "PlayerEmbark");

        /// <summary>
        /// Cells with less clearance than this are not counted as slots.
        /// </summary>
        private const float MinimumHeadroom = 1.30f;
        private const float FirstLayerHeight = 0.8f;
        private const int MaximumRumBarrels = 40;
        /// <summary>
        /// Caps the total units stowed. Units are taken in ordinal key order, so later keys are cut
        /// first.
        /// </summary>
        private const int MaximumDeckItems = 500;
        /// <summary>
        /// Items with this prefab index count as barrels. When filling with rum, they are also
        /// shuffled into the front group with the rum barrels.
        /// </summary>
        private const int WaterBarrelIndex = 10;

        /// <summary>
        /// Collects the horizontal positions of every loaded, active island and takes the water
        /// height from StartBerthPlanner. It asks OpenWaterPicker for a point that passes the
        /// OpenWater probe, then stores that point in the anchor's local space so the berth follows
        /// the island's frame. Returns false with a reason if the island, height or point is
        /// missing.
        /// </summary>
        internal static bool TryPlan(ResolvedStart selected, ScenarioPlace place,
            out StartBerthPlan plan, out string reason)
        {
            plan = null;
            reason = null;
            IslandHorizon anchor = selected.Island;
            if (anchor == null) { reason = "the anchor island is unavailable"; return false; }

            // Distances are measured on the horizontal plane only, so island height plays no part.
            Vector2 origin = Flat(anchor.GetPosition());
            List<Vector2> islands = Resources.FindObjectsOfTypeAll<IslandHorizon>()
                .Where(item => item != null && item.gameObject.scene.isLoaded && item.gameObject.activeInHierarchy)
                .Select(item => Flat(item.GetPosition()))
                .ToList();
            if (!StartBerthPlanner.TryHeight(selected.Body, out float height, out reason)) return false;

            System.Random random = new System.Random();
            if (!OpenWaterPicker.TryPick(origin, islands, place, candidate =>
                    OpenWater(candidate, height), random, out Vector2 point, out bool preferred))
            {
                reason = "no open water was found around " + anchor.name;
                return false;
            }
            // preferred is false when the picker falls back to its clearest candidate instead of
            // one that is clear of every island at full distance.
            if (!preferred)
                Plugin.Instance?.Warn("No open-water point kept its full distance from every island; using the clearest one found.");

            Vector3 world = new Vector3(point.x, height, point.y);
            // Random heading between 0 and 360 degrees.
            Quaternion rotation = Quaternion.Euler(0, (float)(random.NextDouble() * 360), 0);
            Transform frame = anchor.transform;
            // There is no shore at sea, so the shore position equals the berth position. The world
            // rotation is made frame-relative with the inverse of the island's rotation.
            plan = new StartBerthPlan
            {
                Destination = selected.Destination,
                Frame = frame,
                Mode = StartBerthMode.AtSea,
                LocalPosition = frame.InverseTransformPoint(world),
                LocalShorePosition = frame.InverseTransformPoint(world),
                LocalRotation = Quaternion.Inverse(frame.rotation) * rotation
            };
            Plugin.Instance?.Report(string.Format("At-sea start {0} chosen {1:F0} m from {2}.",
                place, Vector2.Distance(origin, point), anchor.name));
            return true;
        }

        /// <summary>
        /// Casts from 400 m above the water height down 800 m, ignoring triggers. The point fails
        /// if any hit lies above height − 8 on a collider more than 0.1 m tall. With height 0, a
        /// hit at y = −5 rejects the point and a hit at y = −10 does not.
        /// </summary>
        private static bool OpenWater(Vector2 point, float height)
        {
            return !Physics.RaycastAll(new Vector3(point.x, height + 400, point.y), Vector3.down, 800,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).Any(hit =>
                hit.point.y > height - 8 && hit.collider.bounds.size.y > 0.1f);
        }

        /// <summary>
        /// Returns null if the boat cannot be scanned. Only strictly interior cells on every fourth
        /// index in both axes are kept. Cells within 1.35 m of the player spot (1.8225 is 1.35
        /// squared, compared against the squared distance) or lower than MinimumHeadroom are
        /// dropped.
        /// </summary>
        internal static DeckSurvey SurveyDeck(ResolvedStart selected)
        {
            if (!BoatCargoPlacement.TryScan(selected, out BoatCargoPlacement.BoatSpace space)) return null;
            DeckSurvey survey = new DeckSurvey { Player = space.PlayerSpot, Space = space };
            foreach (BoatDeckCell cell in space.Cells)
            {
                if (!cell.StrictInterior || cell.Ix % 4 != 0 || cell.Iz % 4 != 0) continue;
                if (Flat(new Vector3(cell.X, cell.FloorY, cell.Z) - survey.Player).sqrMagnitude <= 1.8225f) continue;
                float headroom = float.IsPositiveInfinity(cell.CeilingY) ? float.PositiveInfinity
                    : cell.CeilingY - cell.FloorY;
                if (headroom >= MinimumHeadroom)
                    survey.Slots.Add(new CargoSlot { Point = new Vector3(cell.X, cell.FloorY, cell.Z), Headroom = headroom });
            }
            return survey;
        }

        private static Vector2 Flat(Vector3 value) { return new Vector2(value.x, value.z); }

        /// <summary>
        /// Makes a child of the boat 1.05 m above the player spot, facing the boat's forward
        /// flattened onto the horizontal. It falls back to identity when that forward is nearly
        /// vertical, and the object destroys itself after 30 seconds.
        /// </summary>
        internal static Transform MakePlayerTarget(ResolvedStart selected, Vector3 player)
        {
            Transform target = new GameObject("New Beginnings at-sea player target").transform;
            target.SetParent(selected.Saveable.transform, false);
            target.localPosition = player + Vector3.up * 1.05f;
            Vector3 forward = Vector3.ProjectOnPlane(selected.Saveable.transform.forward, Vector3.up);
            target.rotation = forward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(forward) : Quaternion.identity;
            UnityEngine.Object.Destroy(target.gameObject, 30);
            return target;
        }

        internal static void Stow(ResolvedStart selected, Dictionary<string, int> equipment, DeckSurvey survey,
            bool fillWithRum, bool dropOverflowInWater = true)
        {
            // Every placement goes through this cache, so without it nothing can be stowed.
            BoatLocalItems boatItems = selected.Saveable.GetComponent<BoatLocalItems>();
            if (boatItems == null)
            {
                Plugin.Instance?.Warn("The starting boat has no native item cache; no deck cargo was added.");
                return;
            }
            List<Cargo> cargo = new List<Cargo>();
            // Summed as long so that very large counts cannot overflow before the comparison.
            if (equipment.Values.Sum(value => (long)value) > MaximumDeckItems)
                Plugin.Instance?.Warn(string.Format(
                    "More than {0} items were chosen for an at-sea start; only the first {1} are stowed.",
                    MaximumDeckItems, MaximumDeckItems));
            foreach (KeyValuePair<string, int> pair in equipment.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                SavePrefabData data = Template(pair.Key, out bool packable, out GameObject prefab);
                if (data == null) continue;
                // Each unit gets its own copy of the template, because position and crateId are
                // later written per unit.
                for (int copy = 0; copy < pair.Value && cargo.Count < MaximumDeckItems; copy++)
                    cargo.Add(new Cargo { Data = Copy(data), Prefab = prefab, Packable = packable });
            }

            // crateCount is the number of items one carrier holds. Packing only happens when that
            // number is positive, the carrier has a prefab index and there are packable items.
            GameObject carrierPrefab = AdditionalEquipment.CarrierPrefab(out int crateCount);
            int carrierPrefabIndex = carrierPrefab?.GetComponent<SaveablePrefab>()?.prefabIndex ?? -1;
            List<Cargo> packed = cargo.Where(item => item.Packable).ToList();
            List<Cargo> carriers = new List<Cargo>();
            if (crateCount > 0 && carrierPrefabIndex >= 0 && packed.Count > 0)
            {
                cargo.RemoveAll(item => item.Packable);
                // Starts from the instance ids already in use so that new crate ids never collide
                // with them. Ids are drawn from 1 up, which keeps 0 meaning unpacked.
                HashSet<int> identifiers = new HashSet<int>(SaveablePrefab.existingInstanceIds ?? new List<int>());
                System.Random random = new System.Random();
                // Packable items fill crates in groups of crateCount. With 7 items and a capacity
                // of 3, crates start at 0, 3 and 6 and hold 3, 3 and 1 items.
                for (int first = 0; first < packed.Count; first += crateCount)
                {
                    int identifier;
                    do { identifier = random.Next(1, int.MaxValue); } while (!identifiers.Add(identifier));
                    Cargo crate = new Cargo {
                        Prefab = carrierPrefab,
                        Data = new SavePrefabData(Vector3.zero, Quaternion.identity, carrierPrefabIndex, true, false,
                            carrierPrefab.GetComponent<ShipItem>().health, 0, -1, 0, -1, 0, 0, identifier)
                    };
                    carriers.Add(crate);
                    foreach (Cargo packedItem in packed.Skip(first).Take(crateCount)) packedItem.Data.crateId = identifier;
                }
            }

            int rumCount = 0;
            if (fillWithRum)
            {
                SavePrefabData rumData = Template("native:11:11 barrel rum", out _, out GameObject rumPrefab);
                // Room is the slot count minus the loose cargo and crates, clamped to the range 0
                // to 40. With 30 slots, 12 items and 3 crates, 15 barrels are added. A missing rum
                // template adds none.
                for (int room = Math.Min(MaximumRumBarrels, Math.Max(0, survey.Slots.Count - cargo.Count - carriers.Count));
                     rumData != null && rumCount < room; rumCount++)
                    cargo.Add(new Cargo { Data = Copy(rumData), Prefab = rumPrefab, Rum = true });
            }

            System.Random shuffle = new System.Random();
            // Deck order is the shuffled rum and water barrels first, then the other loose cargo
            // in key order, then the crates. Packed items are no longer in this list and ride
            // inside their crates.
            List<Cargo> deck = cargo.Where(item => item.Rum || fillWithRum && item.Data.prefabIndex == WaterBarrelIndex)
                .OrderBy(item => shuffle.Next()).Concat(cargo.Where(item => !item.Rum
                    && (!fillWithRum || item.Data.prefabIndex != WaterBarrelIndex)))
                .Concat(carriers).ToList();
            Quaternion rotation = selected.Saveable.transform.rotation;
            List<Cargo> assigned = new List<Cargo>();
            // With deck cells, a planner solves the placements. Otherwise the branch below places
            // a single item.
            if (survey.Space != null && survey.Space.Cells.Count > 0)
            {
                List<BoatCargoItemSpec> specs = new List<BoatCargoItemSpec>(deck.Count);
                Bounds[] bounds = new Bounds[deck.Count];
                for (int index = 0; index < deck.Count; index++)
                {
                    ShipItem item = deck[index].Prefab != null ? deck[index].Prefab.GetComponent<ShipItem>() : null;
                    // Items with no measurable geometry get a 0.55 m cube centred on the prefab
                    // position.
                    if (item == null || !StarterCargoGeometry.TryBounds(item, Quaternion.identity, out Bounds box))
                        box = new Bounds(item != null ? item.transform.position : Vector3.zero,
                            new Vector3(0.55f, 0.55f, 0.55f));
                    bounds[index] = box;
                    bool crate = item is ShipItemCrate;
                    // Rum, water barrels and any prefab whose name contains "barrel" are treated
                    // as barrels.
                    bool barrel = deck[index].Rum || deck[index].Data.prefabIndex == WaterBarrelIndex
                        || deck[index].Prefab != null && deck[index].Prefab.name.IndexOf("barrel", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Each size is floored at a small minimum. Barrels and upright crates can
                    // carry other items, and barrels get priority 0, crates 2 and everything else
                    // 1.
                    specs.Add(new BoatCargoItemSpec {
                        Index = index, Width = Mathf.Max(0.20f, box.size.x), Height = Mathf.Max(0.15f, box.size.y),
                        Depth = Mathf.Max(0.20f, box.size.z),
                        StackableBase = crate && item != null && StarterCargoGeometry.IsUprightBox(item, Quaternion.identity) || barrel,
                        CanStackOnCrate = crate || barrel || item != null && !item.big, AllowQuarterTurn = true,
                        Priority = barrel ? 0 : crate ? 2 : 1
                    });
                }
                BoatCargoPlanner planner = new BoatCargoPlanner(survey.Space.Cells, BoatCargoPlanner.DefaultCellSize);
                BoatCargoPlacementResult plan = planner.Plan(specs, box => BoatCargoPlacement.IsStructureClear(survey.Space, box),
                    survey.Player, 0.85f);
                foreach (BoatCargoSlot slotPlan in plan.Placed)
                {
                    Cargo item = deck[slotPlan.ItemIndex];
                    ShipItem shipItem = item.Prefab != null ? item.Prefab.GetComponent<ShipItem>() : null;
                    Bounds box = bounds[slotPlan.ItemIndex];
                    // The box is measured at the prefab's own pose. Its bottom-centre offset from
                    // the prefab root is turned by the chosen yaw and subtracted from the
                    // planner's bottom centre to find where the root must go.
                    Vector3 root = shipItem != null ? shipItem.transform.position : Vector3.zero;
                    Quaternion yaw = Quaternion.Euler(0, slotPlan.YawDegrees, 0);
                    Vector3 localCenter = yaw * new Vector3(box.center.x - root.x, box.min.y - root.y, box.center.z - root.z);
                    Add(boatItems, selected, item.Data, slotPlan.LocalBottomCenter - localCenter, rotation * yaw);
                    assigned.Add(item);
                }
                if (plan.Overflow.Count > 0)
                {
                    if (dropOverflowInWater)
                    {
                        for (int index = 0; index < plan.Overflow.Count; index++)
                        {
                            Cargo item = deck[plan.Overflow[index]];
                            // 0.44879895 is 2π/14, so each ring holds 14 evenly spaced items. Each
                            // further ring is turned 0.3 rad and set 1.3 m wider. Index 15 lands
                            // on ring 1, slot 1, at angle 0.749 and radius 5.5.
                            float angle = (index % 14) * 0.44879895f + (index / 14) * 0.3f;
                            float radius = 4.2f + (index / 14) * 1.3f;
                            Vector3 place = new Vector3(Mathf.Cos(angle) * radius, 0.5f, Mathf.Sin(angle) * radius);
                            Add(boatItems, selected, item.Data, place, rotation);
                            assigned.Add(item);
                        }
                        Plugin.Instance?.Report(string.Format("At-sea overflow: {0} items dropped into the water around the boat.", plan.Overflow.Count));
                    }
                    else
                        Plugin.Instance?.Warn(string.Format(
                            "The boat had room for {0} items; {1} were left out.", assigned.Count, plan.Overflow.Count));
                }
            }
            else if (deck.Count > 0)
            {
                // With no deck cells, only the first deck item is placed: 0.8 m above the player
                // spot and one unit along +z.
                Vector3 place = survey.Player + Vector3.up * FirstLayerHeight + Vector3.forward;
                Add(boatItems, selected, deck[0].Data, place, rotation);
                assigned.Add(deck[0]);
                if (deck.Count > 1) Plugin.Instance?.Warn(string.Format("The boat has room for 1 item; {0} were left out.", deck.Count - 1));
            }
            // Crate contents are written at their crate's final position, which Add stored in the
            // crate's data. Contents of a crate that was never assigned are not written.
            foreach (Cargo item in packed.Where(item => item.Data.crateId != 0))
            {
                Cargo carrier = assigned.FirstOrDefault(entry => entry.Data.instanceId == item.Data.crateId);
                if (carrier != null) Add(boatItems, selected, item.Data, carrier.Data.position, rotation);
            }
            // Clears the cache's loaded flag once all entries have been added.
            boatItems.SetItemsLoaded(false);
            Plugin.Instance?.Report(string.Format("At-sea cargo: {0} items and crates ({1} packed in {2} crates, {3} rum barrels) on {4} deck cells.",
                assigned.Count, packed.Count(item => item.Data.crateId != 0), carriers.Count, rumCount, survey.Space?.Cells.Count ?? 0));
        }

        /// <summary>
        /// Mutates the passed record in place before caching it, so callers can read the final
        /// position back from the same data. The parent is the boat's scene index.
        /// </summary>
        private static void Add(BoatLocalItems items, ResolvedStart selected, SavePrefabData data,
            Vector3 place, Quaternion rotation)
        {
            data.position = place;
            data.rotation = rotation;
            data.itemParentObject = selected.Saveable.sceneIndex;
            items.AddCachedItemFromSaveData(data);
        }

        /// <summary>
        /// Captures a shallow copy of the cached list and the loaded flag. The returned action puts
        /// both back, including null when the cache had no list. Without the reflection fields or
        /// the cache it returns a no-op.
        /// </summary>
        internal static Action Snapshot(ResolvedStart selected)
        {
            BoatLocalItems items = selected.Saveable != null ? selected.Saveable.GetComponent<BoatLocalItems>() : null;
            if (items == null || CachedItemsField == null || ItemsLoadedField == null) return () => { };
            List<SavePrefabData> value = CachedItemsField.GetValue(items) as List<SavePrefabData>;
            List<SavePrefabData> previous = value != null ? new List<SavePrefabData>(value) : null;
            bool loaded = (bool)ItemsLoadedField.GetValue(items);
            return () =>
            {
                if (items == null) return;
                CachedItemsField.SetValue(items, previous);
                ItemsLoadedField.SetValue(items, loaded);
            };
        }

        /// <summary>
        /// Returns null, with a warning, for the wall-hook bundle and for keys whose prefab lacks
        /// ShipItem or SaveablePrefab. For bottles with a water choice, full sets the amount to 1
        /// and the health to capacity, and empty sets both to 0.
        /// </summary>
        private static SavePrefabData Template(string key, out bool packable, out GameObject prefab)
        {
            packable = false;
            prefab = null;
            if (key == "bundle:wallhooks") { Plugin.Instance?.Warn("A box of wall hooks cannot be stowed at sea; it was left out."); return null; }
            prefab = AdditionalEquipment.ResolveKey(key, out EquipmentEntry entry);
            ShipItem item = prefab != null ? prefab.GetComponent<ShipItem>() : null;
            SaveablePrefab saved = prefab != null ? prefab.GetComponent<SaveablePrefab>() : null;
            if (item == null || saved == null) { Plugin.Instance?.Warn("Starting equipment " + key + " is unavailable and was left out."); return null; }
            float health = item.health, amount = item.amount;
            if (entry.Water.HasValue)
            {
                ShipItemBottle bottle = item as ShipItemBottle;
                if (bottle != null) { amount = entry.Water.Value ? 1f : 0f; health = entry.Water.Value ? bottle.GetCapacity() : 0f; }
            }
            packable = AdditionalEquipment.CanPackPrefab(prefab, entry);
            return new SavePrefabData(Vector3.zero, Quaternion.identity, saved.prefabIndex, true, false,
                health, amount, -1, 0, -1, 0, 0, 0);
        }

        /// <summary>
        /// Keeps only the prefab index, health and amount. Position, crate and instance id are
        /// reset so that each unit starts unplaced and unpacked.
        /// </summary>
        private static SavePrefabData Copy(SavePrefabData data)
        {
            return new SavePrefabData(Vector3.zero, Quaternion.identity, data.prefabIndex, true, false,
                data.itemHealth, data.itemAmount, -1, 0, -1, 0, 0, 0);
        }

        /// <summary>
        /// Skips ports with no parent port or boat position and returns the parent of the nearest
        /// remaining one by squared distance. Returns null when none remain.
        /// </summary>
        internal static Port NearestRecoveryPort(Vector3 position, IEnumerable<RecoveryPort> ports)
        {
            if (ports == null) return null;
            return ports
                .Where(port => port != null && port.parentPort != null && port.boatPos != null)
                .OrderBy(port => (port.transform.position - position).sqrMagnitude)
                .Select(port => port.parentPort).FirstOrDefault();
        }

        /// <summary>
        /// Waits up to 15 real-time seconds until the character controller is enabled or the game
        /// is playing. It stops if the player is already on a boat or no embarker is bound to the
        /// current observer and controller.
        /// </summary>
        internal static IEnumerator EnsurePlayerAboard(ResolvedStart selected, DeckSurvey survey)
        {
            if (selected?.Saveable == null || survey?.Space == null || survey.Space.EmbarkCollider == null) yield break;
            float deadline = Time.realtimeSinceStartup + 15f;
            while (Time.realtimeSinceStartup < deadline
                && (Refs.charController == null || !Refs.charController.enabled) && !GameState.playing)
                yield return null;
            if (selected.Saveable == null || Refs.charController == null || Refs.observerMirror == null) yield break;
            if (GameState.currentBoat != null) yield break;
            PlayerEmbarkerNew embarker = Resources.FindObjectsOfTypeAll<PlayerEmbarkerNew>().FirstOrDefault(e => e != null && e.gameObject.scene.isLoaded
                && EmbarkerObserverField?.GetValue(e) as Transform == Refs.observerMirror.transform
                && EmbarkerControllerField?.GetValue(e) as Transform == Refs.charController.transform);
            if (embarker == null || PlayerEmbarkMethod == null) yield break;
            CharacterController controller = Refs.charController;
            bool enabled = controller.enabled;
            // The controller is off while the player is moved and is restored in finally even when
            // the embark throws.
            controller.enabled = false;
            try
            {
                // Places the player 0.95 m above the boat-local player spot, converted to world
                // space.
                Vector3 world = survey.Space.BoatRoot.TransformPoint(survey.Player + Vector3.up * 0.95f);
                Vector3 forward = Vector3.ProjectOnPlane(survey.Space.BoatRoot.forward, Vector3.up);
                Quaternion rotation = forward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(forward)
                    : survey.Space.BoatRoot.rotation;
                Refs.observerMirror.transform.SetPositionAndRotation(world, rotation);
                controller.transform.SetPositionAndRotation(world, rotation);
                // Feeds the boat's embark collider to the trigger handler before calling
                // PlayerEmbark.
                embarker.ObserverTriggerEnter(survey.Space.EmbarkCollider);
                PlayerEmbarkMethod.Invoke(embarker, null);
                Plugin.Instance?.DebugLog(string.Format("At-sea start embarked player directly on {0} at boat-local {1}.", survey.Space.BoatRoot.name, survey.Player));
            }
            catch (Exception exception) { Plugin.Instance?.Warn("At-sea direct player embark failed: " + exception.Message); }
            finally { controller.enabled = enabled; }
        }
    }
}
