/*
 * Keeps boat-to-name pairs so a purchasable boat can show a custom name. Register adds or updates
 * an entry, and DisplayName reads it back with a caller-given fallback. Both first prune entries
 * whose boat compares equal to null, as destroyed Unity objects do.
 */
using System.Collections.Generic;
namespace NewBeginnings {
    // Custom display names registered for purchasable boats.
    public static class BoatNames {
        // One registration per boat.
        private sealed class Registration {
            internal PurchasableBoat Boat;
            internal string DisplayName;
        }

        private static readonly List<Registration> Registrations = new List<Registration>();

        // Registers or replaces the trimmed display name for a boat.
        public static bool Register(PurchasableBoat boat, string displayName) {
            // Null boats and blank names are rejected with false.
            if (boat == null || string.IsNullOrWhiteSpace(displayName)) return false;
            Prune();
            string trimmedName = displayName.Trim();
            // Matching by boat keeps at most one entry per boat.
            Registration existing = Registrations.Find(item => item.Boat == boat);
            if (existing != null) {
                existing.DisplayName = trimmedName;
                return true;
            }
            Registrations.Add(new Registration { Boat = boat, DisplayName = trimmedName });
            return true;
        }

        internal static string DisplayName(PurchasableBoat boat, string fallback) {
            Prune();
            Registration registration = boat == null ? null : Registrations.Find(item => item.Boat == boat);
            // Returns the fallback for a null or unregistered boat.
            return registration == null ? fallback : registration.DisplayName;
        }

        private static void Prune() {
            Registrations.RemoveAll(item => item.Boat == null);
        }

    }
}
