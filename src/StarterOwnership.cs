/*
 * A Harmony postfix on PurchasableBoat.LoadAsPurchased acts only on the boat whose selection was
 * armed with Arm. During a new game, once the selection is still active and the boat is
 * unpurchased, it sets the saveable's extraSetting when no purchaseUI object exists.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace NewBeginnings
{
    internal static class StarterOwnership
    {
        [HarmonyPatch(typeof(PurchasableBoat), "LoadAsPurchased")]
        private static class GrantPatch
        {
            private static void Postfix(PurchasableBoat __instance)
            {
                ResolvedStart selected = pending;
                if (selected == null || selected.Boat != __instance) return;
                // Clears the armed selection before any check, so each Arm can grant at most once.
                Cancel();
                if (GameState.currentlyLoading || selected.Saveable == null ||
                    selected.Boat == null ||
                    !FixedStart.IsSelectionStillActive(selected.Menu, selected) ||
                    selected.Boat.isPurchased()) return;
                // If the field lookup failed, this yields null and is treated as a missing prompt.
                GameObject prompt = PurchaseUiField?.GetValue(__instance) as GameObject;
                if (prompt != null) return;
                selected.Saveable.extraSetting = true;
                Plugin.Instance?.Warn(
                    "The selected starter's purchase prompt disappeared. Its native new-game ownership grant was completed.");
            }
        }

        private static readonly FieldInfo PurchaseUiField =
            AccessTools.Field(typeof(PurchasableBoat), "purchaseUI");

        private static ResolvedStart pending;

        internal static void Arm(ResolvedStart selected) { pending = selected; }
        internal static void Cancel() { pending = null; }
        internal static void Cancel(ResolvedStart selected)
        {
            // Only clears the selection it was given, so a newer Arm is not undone.
            if (pending == selected) pending = null;
        }
    }
}
