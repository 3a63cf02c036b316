using System;

namespace ZalroNo
{
    // Pure check whether a local point (right/outward/height) lies within the
    // garage entrance zone.
    public static class GarageEntranceCore
    {
        public static bool Contains(double right, double outward,
            double height, double doorHalfWidth)
        {
            // Infinite inputs fail the range checks. The zone is 0.25 to 18 outward, within 6
            // vertically, and at least 3 to each side. Example: a half-width of 2.5 allows 5.5.
            return !double.IsNaN(right) && !double.IsNaN(outward) &&
                !double.IsNaN(height) && outward >= .25 && outward <= 18 &&
                Math.Abs(right) <= Math.Max(3, doorHalfWidth + 3) &&
                Math.Abs(height) < 6;
        }
    }
}
