using System;
using UnityEngine;

public static class KDACore {
    /// <summary>
    /// Steering and Throttle are the outputs; Limit and RecoveryLimit are fractions of the
    /// vehicle's lock (0 to 1). Evaluate starts every field at a pass-through value.
    /// </summary>
    public struct Result { public double Steering, Throttle, Correction, Limit, RecoveryLimit; }
    public struct Setup { public double FrontSpring, RearSpring, Height, FrontBar, RearBar, Grip, Bump, Rebound, FastBump, FastRebound; }
    static double Clamp(double v, double a, double b) { return Math.Max(a, Math.Min(b, v)); }
    static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    /// <summary>
    /// Springs and anti-roll bars scale linearly, and Height and Grip are left as they are. For
    /// example, factor 1.25 scales the dampers by about 1.118.
    /// </summary>
    public static Setup Stiffen(Setup s, double factor) {
        s.FrontSpring *= factor; s.RearSpring *= factor; s.FrontBar *= factor; s.RearBar *= factor;
        // Square root preserves useful damper factors inside physical ranges.
        double damper = Math.Sqrt(factor); s.Bump *= damper; s.Rebound *= damper; s.FastBump *= damper; s.FastRebound *= damper;
        return s;
    }
    public static Setup Preset(int mode) {
        // Mode 3 is returned unscaled. Any mode other than 1, 2 or 3, including negative values,
        // gets the softest preset.
        if (mode == 3) {
            return new Setup { FrontSpring = 190, RearSpring = 155, Height = -8, FrontBar = 45, RearBar = 30, Grip = 1.15, Bump = .85, Rebound = 1.3, FastBump = .55, FastRebound = .85 };
        }
        if (mode == 2) return Stiffen(new Setup { FrontSpring = 202.5, RearSpring = 180, Height = -12, FrontBar = 63, RearBar = 42, Grip = 2, Bump = .975, Rebound = 1.425, FastBump = .6, FastRebound = .975 }, 1.3);
        if (mode == 1) return Stiffen(new Setup { FrontSpring = 135, RearSpring = 120, Height = 0, FrontBar = 39, RearBar = 27, Grip = 1.15, Bump = .75, Rebound = 1.2, FastBump = .525, FastRebound = .825 }, 1.25);
        return Stiffen(new Setup { FrontSpring = 90, RearSpring = 82.5, Height = 14, FrontBar = 24, RearBar = 15, Grip = .75, Bump = .6, Rebound = .975, FastBump = .375, FastRebound = .675 }, 1.25);
    }

    // The driver gets the wider recovery limit only while countersteering
    // an active slide; otherwise the ordinary limit applies.
    public static double DriverLimit(double input, double slip, double yaw, bool active, Result r) {
        // Zero input never qualifies. Below 1 degree of slip, steering into the yaw also counts as
        // recovery.
        bool recovery = active && ((input * slip < 0d) || (Math.Abs(slip) < 1d && input * yaw > 0d));
        return recovery ? Math.Max(r.RecoveryLimit, r.Limit) : r.Limit;
    }

    public static double SteeringTau(double current, double demand, double smoothing, int mode) {
        // A sign reversal is checked first, so steering through centre is never treated as
        // unwinding.
        if (current * demand < 0) return mode == 3 ? .035 : .045;
        if (Math.Abs(demand) < Math.Abs(current)) return .06;
        if (mode < 2) return Clamp(smoothing, .05, .35);
        return Math.Min(mode == 3 ? .09 : .1, Clamp(smoothing, .05, .35));
    }

    // Downforce is converted to a grip factor relative to mass × gravity.
    public static double ImportedCapacity(double frontPeak, double downforce, double mass, double gravity) {
        if (!Finite(frontPeak) || !Finite(downforce) || !Finite(mass) || !Finite(gravity)) return 1;
        // A front peak of 1.15 maps to friction 1. For example, peak 2.3 with downforce equal to
        // weight gives 2 × 2 = 4, which is clamped to 3.
        double friction = Clamp(frontPeak / 1.15, .65, 2.5);
        double aero = 1 + Clamp(downforce / Math.Max(1, mass * gravity), 0, 1.5);
        return Clamp(friction * aero, .65, 3);
    }

    // Drift mode's recovery lock is configurable; unreadable values
    // keep the observed 50 d behavior.
    public static double DriftLock(double degrees) {
        return Finite(degrees) ? Clamp(degrees, 25d, 75d) : 50d;
    }

    // Recovery's steering lock as a fraction of the vehicle's own maxSteeringAngle.
    public static double RecoveryLock(int mode, double maxAngle, double strength, double driftLockDegrees = 50) {
        // The lock is floored at 0.001 degrees to avoid dividing by zero. For example, with
        // maxAngle 40, Drift's 50 gives 1.25 (clamped to 1) and Race's 32 gives 0.8.
        double recoveryFraction = (mode == 3 ? DriftLock(driftLockDegrees) : mode == 2 ? 32 : 25) / Math.Max(.001, maxAngle);
        return Clamp(recoveryFraction * Clamp(strength,0,1), 0, 1);
    }

    // Compound Cornering × Handling adjustment. Imported vehicles get a
    // mode-dependent factor on top of their capacity.
    public static double CorneringScale(bool imported, int mode, double capacity, double adjustmentPercent) {
        // Unreadable handling data stays neutral.
        if (!Finite(capacity)) capacity = 1;
        if (!Finite(adjustmentPercent)) adjustmentPercent = 0;
        double aero = imported
            ? mode == 2 ? 1.25 : mode == 1 ? 1.1 : 1
            : 1;
        // The adjustment is limited to −40..+60 percent. For example, an imported vehicle in mode
        // 2 with capacity 1.2 and +20 percent gives 1.2 × 1.25 × 1.2 = 1.8.
        return Clamp(capacity * aero * (1 + Clamp(adjustmentPercent, -40, 60) / 100), .3, 6);
    }

    public static Result Evaluate(int mode, double strength, double allowedSlip, double speed, double steer,
        double maxAngle, double wheelbase, double gravity, double slipDegrees, double yaw, double rollDegrees,
        double unloading, bool grounded, bool intentionalSlip, double capacityScale = 1, double driftLockDegrees = 50,
        double slipRate = 0, double currentYaw = double.NaN, double yawRate = 0, double neutralSettling = 0)
    {
        // Non-finite steering becomes 0; no correction, no limit and full throttle are the
        // defaults.
        var r = new Result { Steering = Finite(steer) ? Clamp(steer, -1, 1) : 0, Throttle = 1, Limit = 1, RecoveryLimit = 1 };
        if (!Finite(speed) || !Finite(maxAngle) || !Finite(wheelbase) || !Finite(gravity) || !Finite(slipDegrees)
            || !Finite(yaw) || !Finite(rollDegrees) || !Finite(unloading) || !Finite(strength) || !Finite(allowedSlip) || !Finite(steer)) return r;
        strength = Clamp(strength, 0, 1);
        // When airborne, below speed 4, or at zero strength, the pass-through result is returned.
        if (!grounded || speed < 4 || strength == 0) return r;
        double @lock = Math.Max(.001, maxAngle * Math.PI / 180.0), g = Math.Max(.1, gravity);
        double peak = (mode >= 2 ? .95 : mode == 1 ? .7 : .48) * (Finite(capacityScale) ? Clamp(capacityScale, .3, 6) : 1);
        // This is the steady-state angle for a lateral grip of peak·g: tan δ = peak·g·L/v². For
        // example, 0.95 × 9.81 × 2.7 / 30² ≈ 0.028 rad, about 1.6 degrees.
        double ideal = Math.Atan(peak * g * Math.Max(1, wheelbase) / (speed * speed));
        // Roll counts from 5 degrees and is full at 19. Unloading counts from 0.35 and is full at
        // 0.9. The larger of the two is used.
        double weight = Math.Max(Clamp((Math.Abs(rollDegrees) - 5) / 14, 0, 1), Clamp((unloading - .35) / .55, 0, 1));
        double authority = Clamp(ideal / @lock, .003, 1) * (1 - .65 * weight);
        // The limit runs from 1 at strength 0 to authority at strength 1. For example, authority
        // 0.2 at strength 0.5 gives 0.6.
        r.Limit = 1 - strength * (1 - authority);
        r.RecoveryLimit = r.Limit;
        double programmed = Clamp(steer, -r.Limit, r.Limit);

        if (!intentionalSlip) {
            double overshoot = Math.Max(0, Math.Abs(slipDegrees) - Math.Max(0, allowedSlip));
            // Once past the allowed angle, the whole slip angle drives the correction, not just
            // the excess.
            double err = (overshoot > 0 ? slipDegrees : 0) * Math.PI / 180.0;

            // Race predicts the slip from its derivative: a returning slide is
            // eased off (less so while neutral settling is engaged), a growing
            // slide near the allowed angle is anticipated.
            if (mode == 2) {
                double rate = Finite(slipRate) ? Clamp(slipRate, -180, 180) : 0;
                double settling = Finite(neutralSettling) ? Clamp(neutralSettling, 0, 1) : 0;
                // A returning slide is pulled toward zero by 0.18 s of rate, or by 0.10 s at full
                // settling.
                double predicted = slipDegrees + (rate * slipDegrees < 0 ? rate * (.18 - .08 * settling) : 0);
                // The lead for a growing slide is at most 3 degrees. It applies fully up to 1
                // degree past the allowed angle and fades out by 4 degrees past it.
                if (rate * slipDegrees > 0)
                    predicted += Math.Sign(slipDegrees) * Math.Min(3, Math.Abs(rate) * .1)
                        * Clamp((Math.Max(0, allowedSlip) + 4 - Math.Abs(slipDegrees)) / 3, 0, 1);
                if (predicted * slipDegrees < 0) predicted = 0;
                double corrective = Clamp(Math.Max(0, Math.Abs(predicted) - Math.Max(0, allowedSlip)) / 1.5, 0, 1);
                // This is a smoothstep over 1.5 degrees of excess. For example, 0.75 degrees gives
                // 0.5, which stays 0.5.
                corrective *= corrective * (3 - 2 * corrective);
                err = predicted * Math.PI / 180 * corrective;
            }

            // Yaw the programmed steering would produce on its arc.
            double desiredYaw = -(mode == 3 ? Math.Tan(programmed * @lock) : programmed * Math.Tan(@lock)) * speed / Math.Max(1, wheelbase);

            // Recovery yaw reference: Drift and Race filter the current yaw
            // against the arc; other modes use the given yaw.
            double yawReference = yaw;
            if (Finite(currentYaw)) yawReference = mode == 3
                ? DriftControlYaw(yaw, currentYaw, desiredYaw, yawRate)
                : mode == 2 ? RaceControlYaw(yaw, currentYaw, desiredYaw, yawRate) : yaw;

            // Excess yaw beyond the arc, outside a dead zone that Race's neutral
            // settling narrows.
            double settlingWeight = mode == 2 && Finite(neutralSettling) ? Clamp(neutralSettling, 0, 1) : 0;
            double deadzone = .1 - .06 * settlingWeight;
            bool overshot = Math.Abs(yawReference) > Math.Abs(desiredYaw) + deadzone
                || (yawReference * desiredYaw < 0 && Math.Abs(yawReference) > deadzone);
            double turnError = overshot ? yawReference - desiredYaw : 0;
            // A second threshold is removed from the error: 0.035 for Race (0.025 at full
            // settling) or 0.08 for other modes.
            turnError = Math.Sign(turnError) * Math.Max(0, Math.Abs(turnError) - (mode == 2 ? .035 - .01 * settlingWeight : .08));

            double recoveryLock = mode == 3 ? RecoveryLock(mode, maxAngle, 1, driftLockDegrees) : .8;
            double gain = mode == 3 ? 1.25 : .9;
            double turnGain = mode == 3 ? .2 : mode == 2 ? .18 + .02 * settlingWeight : .14;
            // Both terms are converted to steering fractions by dividing by the lock. The clamp is
            // applied before strength scales the result.
            r.Correction = Clamp(-err * gain / @lock + turnError * turnGain / @lock, -recoveryLock, recoveryLock) * strength;

            // The wider recovery limit opens only while there is slip overshoot,
            // excess yaw, or (Race) a remaining slip error.
            double excess = Math.Max(0, Math.Abs(yaw) - Math.Abs(desiredYaw) - .15);
            double recoveryDegrees = overshoot <= 0 && excess <= 0 && (mode != 2 || Math.Abs(err) <= 1e-6)
                ? 0
                : (mode == 3 ? DriftLock(driftLockDegrees) : mode == 2 ? 32 : 25);
            r.RecoveryLimit = Math.Max(r.Limit, Clamp(recoveryDegrees * Math.PI / 180 / @lock * strength, 0, 1));
            r.Steering = Clamp(programmed + r.Correction, -r.RecoveryLimit, r.RecoveryLimit);
            // For example, 4 degrees of overshoot at strength 1 halves the throttle.
            r.Throttle = 1 - strength * Math.Max(weight, Clamp(overshoot / 8, 0, 1));
        } else r.Steering = programmed;
        return r;
    }

    // Race yaw reference relative to the desired arc, built from the current
    // and the filtered yaw and a bounded yaw-rate lead.
    public static double RaceControlYaw(double filtered, double current, double desired, double rate) {
        // A non-finite rate only skips the lead.
        if (!Finite(current) || !Finite(filtered) || !Finite(desired)) return filtered;
        double motion = current - desired;
        double lag = filtered - desired;

        // Clamp a same-sign raw deviation to the filtered deviation.
        if (motion * lag > 0) motion = Math.Sign(motion) * Math.Min(Math.Abs(motion), Math.Abs(lag));

        // An opposing yaw rate leads the reference by a short time (0.06 s),
        // but never past the arc.
        if (Finite(rate) && motion * rate < 0) {
            // For example, motion 0.3 with rate −2 gives 0.18. With rate −10 the result would
            // cross the arc, so it becomes 0.
            double reference = motion + Clamp(rate, -20, 20) * .06;
            motion = reference * motion > 0 ? reference : 0;
        }
        return desired + motion;
    }

    // Drift yaw reference: the current yaw plus a bounded yaw-rate lead. A lead
    // in the direction of the deviation fades in only beyond a small margin,
    // and the reference never crosses to the other side of the arc.
    public static double DriftControlYaw(double filtered, double current, double desired, double rate) {
        if (!Finite(current) || !Finite(desired)) return filtered;
        double motion = current - desired;
        // Within 0.1 of the arc, the raw current yaw is used without any lead.
        if (Math.Abs(motion) <= .1 || !Finite(rate)) return current;
        double lag = Clamp(rate * .05, -.18, .18);
        // For example, at a deviation of 0.2 only 40 percent of a same-direction lead is applied.
        if (motion * rate > 0) lag *= Clamp((Math.Abs(motion) - .1) / .25, 0, 1);
        double reference = motion + lag;
        if (reference * motion < 0) reference = 0;
        return desired + reference;
    }
}
