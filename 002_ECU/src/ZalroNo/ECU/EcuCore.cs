/*
 * Pure math helpers for the ECU: sanitising values, choosing a front steering pair from wheel
 * positions, and computing a lateral grip budget from track and CG height.
 */
using System;

namespace ZalroNo.ECU
{
    public static class EcuCore
    {
        /// <summary>
        /// NaN or infinity returns the fallback unclamped; any other value is clamped to [min,
        /// max].
        /// </summary>
        public static double Clean(double x, double fallback, double min, double max)
        { return double.IsNaN(x) || double.IsInfinity(x) ? fallback : Math.Max(min, Math.Min(max, x)); }
        /// Selects at most one steering-capable left and one right wheel.
        public static int[] FrontPair(WheelPoint[] wheels)
        {
            double minX = double.MaxValue, maxX = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            // Excluded wheels (group 3) do not widen the bounds used to find the centre.
            foreach (WheelPoint w in wheels) if (w.Group != 3) { minX = Math.Min(minX, w.X); maxX = Math.Max(maxX, w.X); minZ = Math.Min(minZ, w.Z); maxZ = Math.Max(maxZ, w.Z); }
            double centreX = (minX + maxX) * .5, centreZ = (minZ + maxZ) * .5;
            int left = -1, right = -1;
            for (int i = 0; i < wheels.Length; i++)
            {
                WheelPoint w = wheels[i];
                // Skips wheels that cannot steer, REAR and EXCLUDE wheels, and AUTO wheels behind
                // the centre; FRONT wheels qualify wherever they sit.
                if (!w.CanSteer || w.Group == 2 || w.Group == 3 || w.Group == 0 && w.Z < centreZ) continue;
                // On each side the most forward wheel wins, and on a tie the earlier index stays.
                // A wheel exactly at centreX goes to the right.
                if (w.X < centreX) { if (left < 0 || w.Z > wheels[left].Z) left = i; }
                else if (right < 0 || w.Z > wheels[right].Z) right = i;
            }
            return new[] { left, right };
        }
        public static double Budget(double percent, double track, double cgHeight)
        {
            // Grip is 0.72·track/(2·cgHeight), clamped to 0.15–0.65. Track 1 and CG 1 give 0.36,
            // and at 120% the budget is 0.432.
            double grip = Math.Min(.65, Math.Max(.15, .72 * Clean(track, 1, .1, 100) / (2 * Clean(cgHeight, .5, .15, 100))));
            return grip * Clean(percent, 100, 60, 160) / 100;
        }
    }
}
