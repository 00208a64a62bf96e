/*
 * The new-game flow, patched around the host start menu's StartNewGame. The prefix resolves the
 * start from the menu and the settings; with a scenario it plans an at-sea berth, moves the boat
 * there, takes the nearest recovery port's port, stows the starting cargo and sets the player's
 * start point on deck. It then hands the host the port and boat and arms the ownership grant.
 * The postfix applies the companion plug-ins' options and puts the player aboard.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace NewBeginnings {
    internal static class FixedStart {
        // The selection of the new game in progress, and its deck survey when at sea.
        private static ResolvedStart active;
        private static AtSeaStart.DeckSurvey activeSurvey;

        [HarmonyPatch(typeof(StartMenu), "StartNewGame")]
        private static class NewGamePatch {
            private static void Prefix(StartMenu __instance) {
                active = null;
                activeSurvey = null;
                ResolvedStart selected = Resolve(__instance);
                if (selected.Boat == null) return;
                if (selected.Scenario != null) activeSurvey = StartAtSea(selected);
                if (selected.Port != null) __instance.startPorts[selected.Region] = selected.Port;
                __instance.starterBoats[selected.Region] = selected.Boat;
                StarterOwnership.Arm(selected);
                active = selected;
            }

            private static void Postfix() {
                ResolvedStart selected = active;
                if (selected == null) return;
                if (ModIntegrations.HasAny) {
                    ModIntegrations.ApplyClimateSeason(selected.Options);
                    ModIntegrations.ApplySailDamage(selected);
                    ModIntegrations.ApplyFurstMatePets(selected);
                }
                if (selected.Berth != null)
                    Plugin.Instance.StartCoroutine(AtSeaStart.EnsurePlayerAboard(selected, activeSurvey));
                StarterOwnership.Cancel(selected);
            }
        }

        // True when the selection is the active one and belongs to that live menu.
        internal static bool IsSelectionStillActive(StartMenu menu, ResolvedStart selected) {
            return selected != null && selected == active && menu != null && selected.Menu == menu;
        }

        private static ResolvedStart Resolve(StartMenu menu) {
            ResolvedStart selected = new ResolvedStart {
                Menu = menu,
                Region = menu.currentRegion,
                Options = new StartingOptionsSettings {
                    StartingSeason = Plugin.StartingSeason.Value,
                    StartingSailDamage = Plugin.StartingSailDamage.Value,
                    StartWithShepherd = Plugin.StartWithShepherd.Value,
                    StartWithCat = Plugin.StartWithCat.Value,
                    StartWithBooby = Plugin.StartWithBooby.Value
                }
            };
            selected.Port = Named<Port>(Plugin.DestinationPort.Value, "port", port => port.name) ?? menu.startPorts[selected.Region];
            if (selected.Port != null)
                selected.Destination = new PortChoice {
                    DockRoot = selected.Port.transform, Island = selected.Port.GetComponentInParent<IslandHorizon>()
                };
            selected.Boat = Named<PurchasableBoat>(Plugin.StartingBoat.Value, "boat", boat => BoatNames.DisplayName(boat, boat.name))
                ?? menu.starterBoats[selected.Region];
            if (selected.Boat != null) {
                selected.Saveable = selected.Boat.GetComponent<SaveableObject>();
                selected.Body = selected.Boat.GetComponent<Rigidbody>();
                CapsuleCollider hull = selected.Boat.GetComponent<CapsuleCollider>();
                if (hull != null) selected.Size = BoatSizing.FromHull(hull.height, hull.radius);
            }
            string scenario = Plugin.ScenarioName.Value.Trim();
            selected.Scenario = Scenario.BuiltIn.FirstOrDefault(item => string.Equals(item.Name, scenario, StringComparison.OrdinalIgnoreCase));
            if (selected.Scenario == null && scenario.Length > 0)
                Plugin.Instance?.Warn("No at-sea scenario is named " + scenario + "; the native start stands.");
            Plugin.Instance?.Report(string.Format("New start: {0} ({1}) at {2}, {3}.", selected.Boat != null ? selected.Boat.name : "no boat",
                selected.Size?.ToString() ?? "size unknown", selected.Port != null ? selected.Port.name : "no port",
                selected.Scenario != null ? selected.Scenario.Name + " at sea" : "native start"));
            return selected;
        }

        // The loaded object whose name matches, ignoring case; null for a blank name, and a
        // warning for an unknown one.
        private static T Named<T>(string configured, string kind, Func<T, string> name) where T : Component {
            if (string.IsNullOrWhiteSpace(configured)) return null;
            T match = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(item => item != null && item.gameObject.scene.isLoaded
                && string.Equals(name(item), configured.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match == null) Plugin.Instance?.Warn("No " + kind + " is named " + configured.Trim() + "; the native choice is kept.");
            return match;
        }

        // Returns the deck survey, or null when the berth or the scan failed.
        private static AtSeaStart.DeckSurvey StartAtSea(ResolvedStart selected) {
            if (!AtSeaStart.TryPlan(selected, selected.Scenario.Place, out StartBerthPlan plan, out string reason)) {
                Plugin.Instance?.Warn("The at-sea start failed (" + reason + "); the native start stands.");
                return null;
            }
            selected.Berth = plan;
            selected.Saveable.transform.SetPositionAndRotation(plan.Frame.TransformPoint(plan.LocalPosition),
                plan.Frame.rotation * plan.LocalRotation);
            selected.Port = AtSeaStart.NearestRecoveryPort(selected.Saveable.transform.position,
                Resources.FindObjectsOfTypeAll<RecoveryPort>().Where(port => port.gameObject.scene.isLoaded)) ?? selected.Port;
            Action restore = AtSeaStart.Snapshot(selected);
            AtSeaStart.DeckSurvey survey = AtSeaStart.SurveyDeck(selected);
            if (survey == null)
                Plugin.Instance?.Warn("The starting boat's deck could not be scanned; it carries no cargo.");
            else {
                try {
                    AtSeaStart.Stow(selected, AdditionalEquipment.Parse(Plugin.Equipment.Value), survey, Plugin.FillWithRum.Value);
                }
                catch (Exception exception) {
                    restore();
                    Plugin.Instance?.Warn("The starting cargo could not be stowed (" + exception.Message + "); the boat's items were restored.");
                }
            }
            selected.Menu.playerStartPoints[selected.Region] = AtSeaStart.MakePlayerTarget(selected, survey?.Player ?? Vector3.zero);
            return survey;
        }
    }
}
