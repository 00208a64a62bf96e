/*
 * Chooses an open-water spawn point near an anchor by random sampling, scoring each candidate by
 * its distance to the nearest island. Band supplies the distance ring and the required clearance
 * for each place, and TryPick samples, keeps the farthest candidate that the openWater check
 * accepts, and stops early once the clearance is met.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace NewBeginnings
{
    internal static class OpenWaterPicker
    {
        internal const int Attempts = 200;
        internal const float UnitsPerDegree = 9000f;
        internal const float OpenOceanClearance = 27000f;
        internal const float OpenOceanMargin = 45000f;

        /// <summary>
        /// Any place other than NearLand or OpenOcean falls through to the middle ring of 2500 to
        /// 6000 with clearance 2000.
        /// </summary>
        internal static void Band(ScenarioPlace place, out float minimum, out float maximum, out float clearance)
        {
            if (place == ScenarioPlace.NearLand)
            {
                minimum = 600f;
                maximum = 1500f;
                clearance = 500f;
            }
            else if (place == ScenarioPlace.OpenOcean)
            {
                minimum = OpenOceanClearance;
                maximum = 72000f;
                clearance = OpenOceanClearance;
            }
            else
            {
                minimum = 2500f;
                maximum = 6000f;
                clearance = 2000f;
            }
        }

        internal static bool TryPick(Vector2 anchor, IList<Vector2> islands, ScenarioPlace place, Func<Vector2, bool> openWater, System.Random random, out Vector2 point, out bool keptClearance)
        {
            Band(place, out float minimum, out float maximum, out float clearance);
            point = default(Vector2);
            keptClearance = false;
            float best = float.NegativeInfinity;
            // Without islands, OpenOcean samples a square of 45000 on each side of the anchor; the
            // ring places never use this box.
            float minX = anchor.x - OpenOceanMargin, maxX = anchor.x + OpenOceanMargin, minY = anchor.y - OpenOceanMargin, maxY = anchor.y + OpenOceanMargin;
            if (place == ScenarioPlace.OpenOcean && islands != null && islands.Count > 0)
            {
                minX = islands.Min(i => i.x); maxX = islands.Max(i => i.x); minY = islands.Min(i => i.y); maxY = islands.Max(i => i.y);
            }
            // OpenOcean gets 400 tries and the ring places get Attempts.
            for (int attempt = 0; attempt < (place == ScenarioPlace.OpenOcean ? 400 : Attempts); attempt++)
            {
                Vector2 candidate;
                if (place == ScenarioPlace.OpenOcean) candidate = new Vector2(minX + (float)random.NextDouble() * (maxX - minX), minY + (float)random.NextDouble() * (maxY - minY));
                else
                {
                    // Uniform angle and uniform distance, so NearLand candidates lie 600 to 1500
                    // from the anchor.
                    double angle = random.NextDouble() * Math.PI * 2.0; float distance = minimum + (float)random.NextDouble() * (maximum - minimum);
                    candidate = anchor + new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * distance;
                }
                // With no islands the distance is infinite, so the first candidate that passes
                // openWater meets any clearance.
                float nearest = islands == null || islands.Count == 0 ? float.PositiveInfinity : islands.Min(island => (island - candidate).magnitude);
                if (nearest <= best || !openWater(candidate)) continue;
                best = nearest; point = candidate;
                if (nearest >= clearance) { keptClearance = true; return true; }
            }
            // True whenever some candidate passed openWater, even if the clearance was never
            // reached.
            return !float.IsNegativeInfinity(best);
        }
    }
}
