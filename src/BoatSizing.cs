/*
 * Sorts a hull into size tiers by length and beam (twice the radius), returning null for
 * non-finite or non-positive input.
 */
namespace NewBeginnings {
    internal static class BoatSizing {
        internal static BoatSize? FromHull(float length, float radius) {
            float beam = 2f * radius;
            if (float.IsNaN(length) || float.IsInfinity(length) || length <= 0f ||
                float.IsNaN(beam) || float.IsInfinity(beam) || beam <= 0f) return null;

            // Both limits must hold: length 12 with radius 2.5 (beam 5) misses Small's 4.4 beam
            // and is Medium.
            if (length <= 13f && beam <= 4.4f) return BoatSize.Small;
            if (length <= 26f && beam <= 6.8f) return BoatSize.Medium;
            return BoatSize.Large;
        }
    }

}
