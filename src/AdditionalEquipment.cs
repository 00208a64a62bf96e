/*
 * The starting equipment chosen in the settings, as "key=count" pairs separated by ';'. Keys name
 * host prefabs as native:<prefab index>:<label>, with an optional :full or :empty water choice for
 * a bottle, and are looked up in the host's prefab directory. Small loose items are packed into
 * crates of the directory's crate prefab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
namespace NewBeginnings {
    // How one equipment key asks for its item; Water is null when the key makes no water choice.
    internal struct EquipmentEntry {
        internal bool? Water;
    }

    internal static class AdditionalEquipment {
        // Small items packed into one crate.
        private const int CrateCapacity = 6;

        // The host's prefabs by prefab index; null before the host made its directory.
        private static GameObject[] Directory => PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;

        // Counts of the same key add up; a pair that is not key=count with a positive count warns
        // and is skipped.
        internal static Dictionary<string, int> Parse(string text) {
            Dictionary<string, int> equipment = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string pair in (text ?? "").Split(';').Select(item => item.Trim()).Where(item => item.Length > 0)) {
                string[] parts = pair.Split('=');
                if (parts.Length != 2 || parts[0].Trim().Length == 0 ||
                    !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) || count <= 0) {
                    Plugin.Instance?.Warn("Starting equipment entry '" + pair + "' is not key=count and was skipped.");
                    continue;
                }
                string key = parts[0].Trim();
                equipment[key] = equipment.TryGetValue(key, out int earlier) ? earlier + count : count;
            }
            return equipment;
        }

        // Null when the key is not a native key or names no prefab in the directory.
        internal static GameObject ResolveKey(string key, out EquipmentEntry entry) {
            entry = default;
            string[] parts = (key ?? "").Split(':');
            if (parts.Length < 3 || parts[0] != "native" ||
                !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int index)) return null;
            if (parts.Length > 3 && (parts[^1] == "full" || parts[^1] == "empty")) entry.Water = parts[^1] == "full";
            GameObject[] directory = Directory;
            return directory != null && index < directory.Length ? directory[index] : null;
        }

        // The directory's first crate prefab, and how many small items it holds; none gives 0.
        internal static GameObject CarrierPrefab(out int crateCount) {
            GameObject crate = Directory?.FirstOrDefault(prefab => prefab != null && prefab.GetComponent<ShipItemCrate>() != null);
            crateCount = crate != null ? CrateCapacity : 0;
            return crate;
        }

        // Small loose items only: not big and not a crate.
        internal static bool CanPackPrefab(GameObject prefab, EquipmentEntry entry) {
            ShipItem item = prefab != null ? prefab.GetComponent<ShipItem>() : null;
            return item != null && !item.big && !(item is ShipItemCrate);
        }
    }
}
