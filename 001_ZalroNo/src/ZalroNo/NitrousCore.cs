/*
 * Tracks nitrous charge as a 0–1 fraction of bottle capacity; Step drains it into torque while
 * boost is held and otherwise refills it, faster after sustained drifting.
 */
using System;

namespace ZalroNo
{
    public sealed class NitrousCore
    {
        public static double Capacity(int bottle)
        {
            // Bottle 0 or below gives 6, bottle 1 gives 12, and any higher bottle gives 24.
            return bottle <= 0 ? 6.0 : (bottle == 1 ? 12.0 : 24.0);
        }

        public bool Active;
        /// <summary>Set while the faster drift recharge is running.</summary>
        public bool DriftRecharge;
        private double driftTime;
        public double Charge = 1.0;

        private static double Safe(double n, double fallback)
        {
            return double.IsNaN(n) || double.IsInfinity(n) ? fallback : n;
        }

        /// <summary>
        /// Advances the nitrous state by dt and returns the extra torque. Charge and
        /// inputs are clamped into range so NaN can't poison the state.
        /// </summary>
        public double Step(double dt, bool enabled, int bottle, double shot, bool held,
                           bool eligible, bool drifting, double rpm)
        {
            Active = false;
            DriftRecharge = false;
            dt = Math.Max(0, Math.Min(0.1, Safe(dt, 0)));
            Charge = Math.Max(0, Math.Min(1, Safe(Charge, 1)));
            // A zero step or disabled boost also clears the accumulated drift time.
            if (dt == 0 || !enabled) { driftTime = 0; return 0; }
            shot = Math.Max(25, Math.Min(300, Safe(shot, 100)));
            double cap = Capacity(bottle);

            driftTime = drifting ? Math.Min(1, driftTime + dt) : 0;

            if (held)
            {
                if (!eligible || Charge <= 0) return 0;
                double requested = dt * shot / 100.0;
                // With Charge 0.5, bottle 0 (cap 6), shot 100 and dt 0.1, requested is 0.1, used
                // is 0.1, and Charge falls by 0.1/6.
                double used = Math.Min(Charge * cap, requested);
                Charge = Math.Max(0, Charge - used / cap);
                Active = used > 0;
                // 745.699872 = 1 hp in W
                double watts = used / requested * shot * 745.699872;
                double flooredRpm = Math.Max(1500, Safe(rpm, 1500));
                // Torque is watts over angular speed; flooring rpm at 1500 keeps torque bounded at
                // low revs.
                return watts / flooredRpm * 60.0 / (2 * Math.PI);
            }
            DriftRecharge = driftTime >= 0.5 && Charge < 1;
            // Bottle 0 refills from empty in 30 s, or in 10 s while drift recharge is active.
            Charge = Math.Min(1, Charge + dt * 0.2 * (DriftRecharge ? 3 : 1) / cap);
            return 0;
        }
    }
}
