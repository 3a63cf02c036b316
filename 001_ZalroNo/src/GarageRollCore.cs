/*
 * Finds the steady roll angle of a two-axle car under a load for the editor, and reports whether
 * that state is usable. Estimate rejects bad geometry, then bisects over 0 to 15 degrees. At each
 * angle it compares the restoring moment of springs and anti-roll bars, the bar forces coming from
 * Bar, with the overturning moment of the sprung mass about the roll axis. Stiffness gives the
 * spring roll stiffness per axle. The result also carries the bar forces at the solution and a
 * Valid flag, which needs the angle inside the search range, no inner wheel unloading and no side
 * exceeding its travel.
 */
using System;
using ZalroNo;

// Editor-only two-axle roll bar equilibrium. External load per side is the
// static load on each wheel; vehicle geometry and spring stiffness come from
// the current table.
public static class GarageRollCore
{
    public struct Input
    {
        public double Mass, SprungMass, Height, RollAxis, FrontShare;
        public double FrontTrack, RearTrack, FrontSpring, RearSpring;
        public double FrontBar, RearBar, Gravity;
        public double FrontTravel, RearTravel, FrontBumpStart, RearBumpStart;
        public bool FrontLong, RearLong;
    }

    public struct Point
    {
        public double Degrees;
        public double FrontBarForce, RearBarForce;
        public bool Valid;
    }

    /// <summary>
    /// Roll stiffness per axle in N·m/rad; for example spring 30000, bar 0 and track 1.5 give 15000
    /// × 2.25 = 33750.
    /// </summary>
    public static double Stiffness(double spring, double bar, double track)
    {
        return (0.5 * spring + bar) * track * track;
    }

    public static double Bar(double phi, double rate, double spring, double track,
        double load, double travel = 0.16, bool longKit = false)
    {
        // Static sag is 10% of travel plus the load deflection; the spring is floored at 1 to
        // avoid division by zero.
        double sag = 0.1 * travel + load / Math.Max(1.0, spring);
        // Rolling by phi moves each side by half the track times sin phi, one side compressed and
        // the other extended from sag.
        double droop = 0.5 * track * Math.Sin(phi);
        double force = SuspensionCore.CoupledBar(sag + droop, sag - droop, rate, spring, spring, travel);
        // With the long kit, do not let bar force alone reach the full static load.
        return longKit ? Math.Min(force, load * 0.45) : force;
    }

    public static Point Estimate(Input p, double longitudinalG)
    {
        Point result = default(Point);
        // Any failed check returns the default point, with Valid false and zero degrees.
        if (p.Mass <= 0.0 || p.SprungMass <= 0.0 || p.Height <= 0.0 ||
            p.FrontTrack < 0.2 || p.RearTrack < 0.2 || p.FrontSpring <= 0.0 ||
            p.RearSpring <= 0.0 || p.Gravity <= 0.0 || p.RollAxis < 0.0 ||
            p.RollAxis >= p.Height || longitudinalG < 0.0) return result;
        // Moment arm of the sprung mass above the roll axis, which must be positive because
        // RollAxis < Height is required above.
        double leverArm = p.Height - p.RollAxis;
        double weight = p.Mass * p.Gravity;
        // Half of each axle's share of weight per wheel; for example 1000 kg, 9.81 and share 0.55
        // give about 2698 N per front wheel.
        double frontLoad = weight * p.FrontShare / 2.0;
        double rearLoad = weight * (1.0 - p.FrontShare) / 2.0;
        // Nominal travel when an old table has no explicit travel.
        double frontTravel = p.FrontTravel > 0.0 ? p.FrontTravel : 0.16;
        double rearTravel = p.RearTravel > 0.0 ? p.RearTravel : 0.16;
        double stiffness = Stiffness(p.FrontSpring, 0.0, p.FrontTrack) +
            Stiffness(p.RearSpring, 0.0, p.RearTrack);
        // Linear roll stiffness minus the gravity moment gradient; if it is not positive, gravity
        // outgrows the stiffness from zero angle and no stable angle is sought.
        double slope = stiffness + p.FrontBar * p.FrontTrack * p.FrontTrack +
            p.RearBar * p.RearTrack * p.RearTrack - p.SprungMass * p.Gravity * leverArm;
        if (slope <= 0.0) return result;
        double low = 0.0, high = 15.0 * Math.PI / 180.0;
        // Fifty-five halvings of a 15 degree interval shrink it to about the limit of double
        // precision.
        for (int i = 0; i < 55; i++)
        {
            double phi = (low + high) / 2.0, cos = Math.Cos(phi), sin = Math.Sin(phi);
            double frontBar = Bar(phi, p.FrontBar, p.FrontSpring, p.FrontTrack, frontLoad, frontTravel, p.FrontLong);
            double rearBar = Bar(phi, p.RearBar, p.RearSpring, p.RearTrack, rearLoad, rearTravel, p.RearLong);
            double supplied = stiffness * sin * cos +
                (frontBar * p.FrontTrack + rearBar * p.RearTrack) * cos;
            double demand = p.SprungMass * p.Gravity * leverArm * (longitudinalG * cos + sin);
            // Excess restoring moment means equilibrium lies at a smaller angle, so the upper
            // bound moves down; this assumes supplied minus demand rises with angle.
            if (supplied > demand) high = phi; else low = phi;
        }
        double solution = (low + high) / 2.0;
        result.FrontBarForce = Bar(solution, p.FrontBar, p.FrontSpring, p.FrontTrack, frontLoad, frontTravel, p.FrontLong);
        result.RearBarForce = Bar(solution, p.RearBar, p.RearSpring, p.RearTrack, rearLoad, rearTravel, p.RearLong);
        double frontDroop = 0.5 * p.FrontTrack * Math.Sin(solution);
        double rearDroop = 0.5 * p.RearTrack * Math.Sin(solution);
        // A solution pinned at the 15 degree bound means no equilibrium was found. Each side must
        // keep spring plus bar force below its static load, so no wheel lifts. Each side must also
        // keep compressed sag within its travel, or within BumpStart percent of travel for a long
        // kit.
        result.Valid = solution < 14.99 * Math.PI / 180.0 &&
            p.FrontSpring * frontDroop + result.FrontBarForce < frontLoad &&
            p.RearSpring * rearDroop + result.RearBarForce < rearLoad &&
            0.1 * frontTravel + frontLoad / p.FrontSpring + frontDroop <
                frontTravel * (p.FrontLong ? p.FrontBumpStart * 0.01 : 1.0) &&
            0.1 * rearTravel + rearLoad / p.RearSpring + rearDroop <
                rearTravel * (p.RearLong ? p.RearBumpStart * 0.01 : 1.0);
        result.Degrees = solution * 180.0 / Math.PI;
        return result;
    }
}
