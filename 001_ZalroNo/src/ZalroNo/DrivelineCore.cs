/*
 * Pure numeric cores for an all-wheel-drive vehicle: pedal ramping, left/right torque splitting,
 * drift steering trim, a handbrake clutch, drift demand, cornering steering and rear assist,
 * active torque allocation, a boost trigger and fuel use. The stateful classes keep smoothed
 * values between Step calls, and most of them reset when inputs are non-finite or their conditions
 * drop out. Their Step methods cap dt at 0.1 s and move toward targets either with rate limits or
 * with first-order filters of the form 1 − exp(−dt/τ). ActiveDrivelineCore uses
 * DrivelineCore.LeftShare for passive splits. Outside the all-zero fallbacks, its four wheel
 * shares sum to 1.
 */
using System;

namespace ZalroNo
{
    /// <summary>Pure AWD demand and differential allocation math. No Unity or KSP state.</summary>
    public static class DrivelineCore
    {
        /// <summary>
        /// Moves current toward the target by at most dt/t per call. If the two have opposite
        /// signs, the target becomes 0 first, so a reversal passes through zero. For example,
        /// current 0.2, target 1, dt 0.02 and rise 0.5 give 0.24.
        /// </summary>
        public static double Pedal(double current, double target, double dt, double rise, double release)
        {
            target = Math.Max(-1.0, Math.Min(1.0, target));
            dt = Math.Max(0.0, dt);
            if (current * target < 0.0)
                target = 0.0;
            // Uses the rise time when the magnitude grows and the release time otherwise. A time
            // of zero or less jumps straight to the target.
            double t = Math.Abs(target) > Math.Abs(current) ? rise : release;
            if (t <= 0.0) return target;
            double step = dt / t;
            return current + Math.Max(-step, Math.Min(step, target - current));
        }
        /// <summary>
        /// Left torque share. Mode 0 or below returns the weight ratio, and other modes move torque
        /// away from the side that slips more. For example, in mode 1 with equal weights and slips
        /// 0.3 and 0.1: error = 0.2 − 0.08 = 0.12, limit = min(1/6, 0.036), and the result is
        /// 0.464.
        /// </summary>
        public static double LeftShare(double leftWeight, double rightWeight, double leftSlip, double rightSlip, int mode)
        {
            double total = leftWeight + rightWeight;
            // A total weight of zero or less gives an even split.
            if (total <= 0.0) return 0.5;
            double weighted = leftWeight / total;
            if (mode <= 0) return weighted;
            double diff = leftSlip - rightSlip;
            // Mode 3 uses a smaller dead band, a higher gain and a wider range of 0.2 to 0.8. The
            // other modes keep the share between 1/3 and 2/3.
            bool drift = mode == 3;
            double error = Math.Max(0.0, Math.Abs(diff) - (drift ? 0.015 : 0.08));
            double limit = Math.Min(drift ? 0.30 : 1.0 / 6.0, error * (drift ? 1.2 : mode == 2 ? 0.55 : 0.30));
            double floor = drift ? 0.20 : 1.0 / 3.0;
            return Math.Max(floor, Math.Min(1.0 - floor, weighted - Math.Sign(diff) * limit));
        }

    }

    /// <summary>Deterministic cross-frame AWD counter-steer/yaw controller.</summary>
    public sealed class AwdDriftTrim
    {
        const double MinimumSpeed = 4.0;
        const double AuthorityTime = 0.6;
        const double ReleaseTime = 0.32;
        const double AssistTime = 0.07;
        const double BankingLimit = 15.0;

        public double Authority { get; private set; }
        public double AddedSteering { get; private set; }
        public double RotationIntent { get; private set; }

        static double Clamp(double v, double lo, double hi) { return Math.Max(lo, Math.Min(hi, v)); }

        public void Reset() { Authority = AddedSteering = RotationIntent = 0.0; }

        /// <summary>Returns the balanced, directional steering demand on the negative corrective side.</summary>
        public double Step(double dt, bool enabled, bool drifting, double input, double correction, double baseline,
            double slip, double speed, double physicalLock, double scLock)
        {
            // Any disabling condition clears all state and returns the baseline unchanged.
            if (!enabled || !drifting || speed < MinimumSpeed || physicalLock <= 0.0)
            {
                Reset();
                return baseline;
            }
            dt = Clamp(dt, 0.0, 0.1);
            input = Clamp(input, -1.0, 1.0);

            // Clearly countering the same-sign slip.
            double localDomain = Clamp((Math.Abs(slip) - 8.0) / 8.0, 0.0, 1.0) * Clamp((85.0 - Math.Abs(slip)) / 15.0, 0.0, 1.0);
            // Counter-steering here means input opposes the correction by more than the margin,
            // has the same sign as slip, and slip lies inside the window.
            bool countering = input * correction < -0.002 && input * slip > 0.0 && localDomain > 0.0;
            double targetAuthority = countering ? input : 0.0;
            // Authority ramps toward input at full scale per 0.6 s and falls back at full scale
            // per 0.32 s.
            double authorityStep = dt / (countering ? AuthorityTime : ReleaseTime);
            Authority += Clamp(targetAuthority - Authority, -authorityStep, authorityStep);

            // Only a target-side authority increment reaches the axle. Zero authority remains zero at any speed or slip.
            bool trimAssist = Authority * correction < 0.0 && Authority * slip > 0.0;
            RotationIntent = trimAssist ? Authority * localDomain : 0.0;

            double sign = Math.Sign(RotationIntent);
            // Convert KSP's internal steering clamp into this axle's normalized physical lock.
            double addition = Math.Min(6.0, scLock * 0.12) / physicalLock;
            // Baseline steering already on the same side uses up that headroom. Once the baseline
            // exceeds it, nothing is added.
            double targetAdded = sign * Math.Abs(RotationIntent) * Math.Max(0.0, addition - sign * baseline);
            // First-order filter with τ = 0.07 s. For example, dt 0.02 moves it about 24.9% of the
            // way to the target.
            AddedSteering += (targetAdded - AddedSteering) * (1.0 - Math.Exp(-dt / AssistTime));

            // For example, scLock 30 and physicalLock 30 give (30 + 15) / 30, which is capped at
            // 1.
            double magnitudeLimit = Math.Min(1.0, (scLock + BankingLimit) / physicalLock);
            return Clamp(baseline + AddedSteering, -magnitudeLimit, magnitudeLimit);
        }
    }

    /// <summary>Prevents the full-time-AWD rear axle from spinning up with throttle before traction exists.</summary>
    public sealed class AwdHandbrakeClutch
    {
        const double EngageTime = 0.28;
        double engagement = 1.0;
        public double Coupling { get; private set; }
        public AwdHandbrakeClutch() { Reset(); }
        public void Reset() { engagement = Coupling = 1.0; }
        public void Step(double dt, bool supported, bool handbrake)
        {
            // When unsupported, the axle stays fully coupled.
            if (!supported) { Reset(); return; }
            // The handbrake drops engagement to 0 at once. After release it climbs linearly to 1
            // over 0.28 s, with each dt capped at 0.1.
            engagement = handbrake ? 0.0 : Math.Min(1.0, engagement + Math.Max(0.0, Math.Min(0.1, dt)) / EngageTime);
            // Smoothstep 3e² − 2e³. For example, e = 0.25 gives 0.15625 and e = 0.5 gives 0.5.
            Coupling = engagement * engagement * (3.0 - 2.0 * engagement);
        }

        /// <summary>
        /// Weighted mean RPM in which the rear weight is scaled by coupling. For example, weights 1
        /// and 1, RPMs 100 and 200 and coupling 0.5 give 200 / 1.5 ≈ 133.3. If either axle has no
        /// weight, coupling is forced to 1.
        /// </summary>
        public static double CoupledMean(double frontWeight, double frontRpm, double rearWeight, double rearRpm, double coupling)
        {
            if (frontWeight <= 0.0 || rearWeight <= 0.0) coupling = 1.0;
            double denominator = frontWeight + rearWeight * coupling;
            // The !(x > 0) form also returns 0 for a NaN denominator.
            return !(denominator > 0.0) ? 0.0 : (frontWeight * frontRpm + rearWeight * coupling * rearRpm) / denominator;
        }

        /// <summary>
        /// Scales rear shares by coupling and moves the removed torque to the front wheels in
        /// proportion, keeping the total. For example, four shares of 0.25 with coupling 0.5 give a
        /// scale of 1.5: 0.375 for each front wheel and 0.125 for each rear. Only the wheel fields
        /// are set.
        /// </summary>
        public static ActiveDriveAllocation Gate(double fl, double fr, double rl, double rr, double coupling)
        {
            double front = fl + fr;
            double rear = rl + rr;
            if (front <= 0.0 || rear <= 0.0) coupling = 1.0;
            coupling = Math.Max(0.0, Math.Min(1.0, coupling));
            double scale = front > 0.0 ? (front + rear * (1.0 - coupling)) / front : 1.0;
            return new ActiveDriveAllocation { FL = fl * scale, FR = fr * scale, RL = rl * coupling, RR = rr * coupling };
        }
    }

    /// <summary>Rear AWD demand that cancels a deliberate drift without launching the vehicle.</summary>
    public static class AwdDriftDemand
    {
        /// <summary>
        /// Adds up to 0.15 as |slip| rises from 8 to 20, plus 0.10 × |intent|, capped at 0.85. For
        /// example, baseline 0.5, slip 14 and intent 0.5 give 0.625.
        /// </summary>
        public static double RearFloor(double baseline, double slip, double intent)
        {
            double slipFactor = Math.Max(0.0, Math.Min(1.0, (Math.Abs(slip) - 8.0) / 12.0));
            return Math.Min(0.85, baseline + 0.15 * slipFactor + 0.10 * Math.Abs(intent));
        }
        public static double YawTarget(double currentYaw, double intent, double limit)
        {
            // Near-zero intent keeps the current yaw. Otherwise the target shifts against intent
            // by 0.2 per unit and is clamped to ±limit.
            if (Math.Abs(intent) < 0.001) return currentYaw;
            return Math.Max(-limit, Math.Min(limit, currentYaw - 0.20 * intent));
        }
    }

    /// <summary>
    /// Adds steering in the input direction when yaw response lags the desired yaw while the tyres
    /// still have support. It also computes a small rear-assist value and keeps both smoothed
    /// across calls.
    /// </summary>
    public sealed class AwdCorneringCore
    {
        /// <summary>
        /// The mode and steering sign from the previous active step. A change in either clears the
        /// accumulated state.
        /// </summary>
        int lastMode = -1;
        double lastSign;
        public double AddedSteering { get; private set; }
        public double YawDeficit { get; private set; }
        public double RearAssist { get; private set; }
        public double Support { get; private set; }
        static double Clamp(double x, double lo, double hi) { return Math.Max(lo, Math.Min(hi, x)); }
        static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        static double Fade(double x, double start, double end) { return 1.0 - Clamp((x - start) / (end - start), 0.0, 1.0); }
        public void Reset() { AddedSteering = YawDeficit = RearAssist = Support = 0.0; lastMode = -1; lastSign = 0.0; }
        public double Step(double dt, bool eligible, int mode, double assist, double input, double baseline,
            double desiredYaw, double yaw, double yawRate, double speed, double wheelbase, double maxAngle,
            double slip, double slipRate, double allowedSlip, double unloading, double roll,
            double frontSideRatio, double rearSideRatio, double frontSpin, double rearSpin)
        {
            // Any non-finite argument clears state and returns the baseline, or 0 if the baseline
            // is not finite.
            if (!Finite(dt) || !Finite(assist) || !Finite(input) || !Finite(baseline) || !Finite(desiredYaw) ||
                !Finite(yaw) || !Finite(yawRate) || !Finite(speed) || !Finite(wheelbase) || !Finite(maxAngle) ||
                !Finite(slip) || !Finite(slipRate) || !Finite(allowedSlip) || !Finite(unloading) || !Finite(roll) ||
                !Finite(frontSideRatio) || !Finite(rearSideRatio) || !Finite(frontSpin) || !Finite(rearSpin))
            {
                Reset();
                return Finite(baseline) ? baseline : 0.0;
            }
            // Acts only in modes 0 to 2, from speed 12, with a wheelbase of at least 1 and |input|
            // of at least 0.05. The baseline must have the same sign as input and desiredYaw the
            // opposite sign.
            if (!eligible || mode < 0 || mode > 2 || assist <= 0.0 || speed < 12.0 || wheelbase < 1.0 ||
                maxAngle <= 0.0 || Math.Abs(input) < 0.05 || input * baseline <= 0.0 || input * desiredYaw >= 0.0)
            { Reset(); return baseline; }
            double direction = Math.Sign(input);
            if (lastMode != mode || lastSign != direction) { Reset(); lastMode = mode; lastSign = direction; }
            dt = Clamp(dt, 0.0, 0.1);
            assist = Clamp(assist, 0.0, 1.0);
            // Mode 2 has the highest gains, caps and slip allowances, and mode 0 the lowest.
            double authority = mode == 2 ? 1.25 : mode == 1 ? 0.85 : 0.50;
            double fraction = mode == 2 ? 0.85 : mode == 1 ? 0.55 : 0.30;
            double ceiling = mode == 2 ? 2.5 : mode == 1 ? 1.5 : 0.8;
            // For example, allowedSlip 2 in mode 1 gives adaptiveSlip 2 and smallSlip 0.9.
            double adaptiveSlip = Math.Min(Math.Max(0.8, allowedSlip), mode == 2 ? 5.0 : mode == 1 ? 3.0 : 1.5);
            double smallSlip = adaptiveSlip * 0.45;
            // Only slip that is growing in its own direction counts as trend.
            double trend = Math.Max(0.0, Math.Sign(slip) * slipRate);
            double growth = Math.Abs(slip) + Math.Min(3.0, trend * 0.12);
            // For example, adaptiveSlip 2, |slip| 1.45 and trend 0 give Fade(1.45, 0.9, 2) = 0.5
            // for the slip term and 1 for the trend term.
            double lift = Fade(growth, smallSlip, adaptiveSlip) *
                Fade(trend, mode == 2 ? 8 : mode == 1 ? 5 : 3, mode == 2 ? 25 : mode == 1 ? 18 : 12);
            double tyreSupport = Fade(unloading, mode == 2 ? 0.55 : mode == 1 ? 0.48 : 0.40, mode == 2 ? 0.85 : mode == 1 ? 0.78 : 0.70) *
                Fade(Math.Abs(roll), 4.0, 9.0);
            double slipLimited = Fade(frontSideRatio, 0.8, 1.2) * Fade(rearSideRatio, 0.65, 1.05);
            double spin = Fade(frontSpin, 0.15, 0.5) * Fade(rearSpin, 0.10, 0.4);
            // Spin is left out of Support and is applied separately to the steering and assist.
            Support = lift * tyreSupport * slipLimited;

            // Given the gating above, the wanted yaw has the sign opposite to input.
            double rotationSign = -direction;
            double magnitude = Math.Abs(desiredYaw);
            double achievedRotation = rotationSign * yaw;
            // Looks 0.1 s ahead but never predicts less than the rotation already achieved.
            double prediction = Math.Max(achievedRotation, achievedRotation + rotationSign * yawRate * 0.1);
            // For example, magnitude 0.3 and a prediction of 0.1 give 0.3 − 0.1 − 0.025 = 0.175.
            YawDeficit = Math.Max(0.0, magnitude - Math.Max(0.0, prediction) - 0.025);
            if (achievedRotation < -0.05) Support = 0.0; // Opposite response is never amplified.
            double shortage = Clamp(YawDeficit / Math.Max(0.1, magnitude), 0.0, 1.0);
            // Treats deficit × wheelbase / speed as radians, converts to degrees and normalises by
            // maxAngle. For example, 0.175, 2.5 and 20 give 1.253°, which over a maxAngle of 30 in
            // mode 1 gives about 0.0355.
            double target = YawDeficit * wheelbase / speed * 180.0 / Math.PI / maxAngle * authority;
            target = Math.Min(target, Math.Min(ceiling / maxAngle, Math.Abs(baseline) * fraction));
            double signedTarget = direction * target * Support * spin * assist;
            // A shrinking demand releases with τ = 0.045 s. Growth uses the slower time constant
            // of the mode.
            double tau = Math.Abs(signedTarget) < Math.Abs(AddedSteering) ? 0.045 : mode == 2 ? 0.18 : mode == 1 ? 0.23 : 0.30;
            AddedSteering += (signedTarget - AddedSteering) * (1.0 - Math.Exp(-dt / tau));
            // Re-caps the filtered value every step, so a drop in Support, spin or assist limits
            // it at once and its sign follows direction.
            AddedSteering = direction * Math.Min(Math.Abs(AddedSteering), Math.Min(ceiling / maxAngle, Math.Abs(baseline) * fraction) * Support * spin * assist);

            double rearDemand = Fade(rearSpin, 0.1, 0.4);
            // Rear assist is non-zero only when front spin exceeds rear spin by more than 0.04,
            // and it grows with the yaw shortage.
            double assistTarget = Support * rearDemand * shortage * Clamp((frontSpin - rearSpin - 0.04) / 0.20, 0.0, 1.0) *
                (mode == 2 ? 0.12 : mode == 1 ? 0.08 : 0.04) * assist;
            // Rises with τ = 0.20 s and falls with τ = 0.045 s.
            RearAssist = RearAssist + (assistTarget - RearAssist) * (1.0 - Math.Exp(-dt / (assistTarget < RearAssist ? 0.045 : 0.20)));
            RearAssist = Math.Min(RearAssist, Support * rearDemand * (mode == 2 ? 0.12 : mode == 1 ? 0.08 : 0.04) * assist);

            return Clamp(baseline + AddedSteering, -1.0, 1.0);
        }
    }

    /// <summary>
    /// Keeps smoothed rear, front-left and rear-left shares between steps. They start from the
    /// weight-neutral split on the first valid step after a reset.
    /// </summary>
    public sealed class ActiveDrivelineCore
    {
        bool initialized;
        double rear, frontLeft, rearLeft;
        static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        /// <summary>
        /// Non-finite input maps to the lower bound.
        /// </summary>
        static double Clamp(double x, double lo, double hi) { return Finite(x) ? Math.Max(lo, Math.Min(hi, x)) : lo; }
        /// <summary>
        /// Moves at most rate × dt toward the target. A negative rate is treated as 0.
        /// </summary>
        static double Move(double value, double target, double rate, double dt) { return value + Clamp(target - value, -Math.Max(0.0, rate) * dt, Math.Max(0.0, rate) * dt); }
        static bool Valid(DrivelineWheelState s) { return Finite(s.Weight) && s.Weight >= 0.0 && Finite(s.Slip) && s.Slip >= 0.0 && Finite(s.ShaftSpeed) && s.ShaftSpeed >= 0.0 && Finite(s.ExpectedShaftSpeed) && s.ExpectedShaftSpeed >= 0.0; }
        /// <summary>
        /// Gives 0, 0.5 or 1 according to how many of the two wheels are grounded.
        /// </summary>
        static double Contact(DrivelineWheelState a, DrivelineWheelState b) { return ((a.Grounded ? 1 : 0) + (b.Grounded ? 1 : 0)) * 0.5; }
        /// <summary>
        /// Mean shaft overspeed above the expected speed. Underspeed counts as 0.
        /// </summary>
        static double Excess(DrivelineWheelState a, DrivelineWheelState b) { return (Math.Max(0.0, a.ShaftSpeed - a.ExpectedShaftSpeed) + Math.Max(0.0, b.ShaftSpeed - b.ExpectedShaftSpeed)) * 0.5; }
        /// <summary>
        /// Left share from three terms: a quarter of the slip difference (at most ±0.5), ±0.5
        /// toward a grounded wheel when only one is grounded, and a yaw term when both are
        /// grounded, reduced by slip. For example, baseline 0.5, offset 0.2 and slips 0 left and
        /// 0.4 right give 0.6, inside 0.3 to 0.7.
        /// </summary>
        static double VectorTarget(DrivelineWheelState left, DrivelineWheelState right, double baseline, double offset, double yawError, bool yawAllowed)
        {
            if (!left.Grounded && !right.Grounded) return baseline;
            double slip = 0.25 * Clamp(right.Slip - left.Slip, -2.0, 2.0);
            double side = 0.5 * ((left.Grounded ? 1 : 0) - (right.Grounded ? 1 : 0));
            double yaw = (yawAllowed && left.Grounded && right.Grounded) ? 0.25 * yawError * (1.0 - Clamp((left.Slip + right.Slip) * 0.5, 0.0, 1.0)) : 0.0;
            return Clamp(baseline + slip + side + yaw, Math.Max(0.05, baseline - offset), Math.Min(0.95, baseline + offset));
        }
        public void Reset() { initialized = false; }
        public ActiveDriveAllocation Step(double dt, ActiveDrivelineConfig c, DrivelineWheelState fl, DrivelineWheelState fr,
            DrivelineWheelState rl, DrivelineWheelState rr, double desiredYaw, double actualYaw, bool powered, bool yawAllowed)
        {
            // Invalid input resets and returns the static weight split, or an all-zero allocation
            // when no weight is positive.
            if (!(Valid(fl) && Valid(fr) && Valid(rl) && Valid(rr) && Finite(desiredYaw) && Finite(actualYaw) && Finite(dt) && dt >= 0.0))
            {
                Reset();
                double flWeight = Finite(fl.Weight) && fl.Weight > 0 ? fl.Weight : 0;
                double frWeight = Finite(fr.Weight) && fr.Weight > 0 ? fr.Weight : 0;
                double rlWeight = Finite(rl.Weight) && rl.Weight > 0 ? rl.Weight : 0;
                double rrWeight = Finite(rr.Weight) && rr.Weight > 0 ? rr.Weight : 0;
                double total = flWeight + frWeight + rlWeight + rrWeight;
                if (!(total > 0)) return new ActiveDriveAllocation();
                return new ActiveDriveAllocation { FL = flWeight / total, FR = frWeight / total, RL = rlWeight / total, RR = rrWeight / total,
                    RearShare = (rlWeight + rrWeight) / total, FrontLeftShare = flWeight + frWeight > 0 ? flWeight / (flWeight + frWeight) : .5, RearLeftShare = rlWeight + rrWeight > 0 ? rlWeight / (rlWeight + rrWeight) : .5 };
            }
            dt = Clamp(dt, 0.0, 0.1);
            double front = fl.Weight + fr.Weight, rearWeight = rl.Weight + rr.Weight, totalWeight = front + rearWeight;
            if (totalWeight <= 0.0) { Reset(); return new ActiveDriveAllocation(); }
            double neutralRear = rearWeight / totalWeight;
            double neutralFrontLeft = front > 0.0 ? fl.Weight / front : 0.5, neutralRearLeft = rearWeight > 0.0 ? rl.Weight / rearWeight : 0.5;
            // The first step starts at neutral with no ramp.
            if (!initialized) { rear = neutralRear; frontLeft = neutralFrontLeft; rearLeft = neutralRearLeft; initialized = true; }
            double targetRear = neutralRear;
            if (c.Center && front > 0.0 && rearWeight > 0.0 && powered && (Contact(fl, fr) + Contact(rl, rr)) > 0.0)
            {
                double cf = Contact(fl, fr), cr = Contact(rl, rr);
                double frontSpeed = (fl.ShaftSpeed + fr.ShaftSpeed) * 0.5, rearSpeed = (rl.ShaftSpeed + rr.ShaftSpeed) * 0.5;
                double frontExcess = Excess(fl, fr), rearExcess = Excess(rl, rr), limit = Clamp(c.CenterOffset, 0.0, 0.95);
                double difference = 0.0;
                // For example, excesses 30 and 0 with mean speed 185 give 0.5 × 30 / 185 ≈ 0.081
                // more to the rear. The minimum divisor of 10 tames low speeds.
                if (frontSpeed + rearSpeed > Clamp(c.SpeedThreshold, 0.0, 100000.0) && Math.Abs(frontExcess - rearExcess) > Clamp(c.SpeedDifferenceThreshold, 0.0, 100000.0)) difference = 0.5 * (frontExcess - rearExcess) / Math.Max(10.0, (frontSpeed + rearSpeed) * 0.5);
                // Shifts toward the axle with more wheels grounded, up to ±0.5.
                difference += 0.5 * (cr - cf);
                targetRear = Clamp(neutralRear + difference, Math.Max(0.05, neutralRear - limit), Math.Min(0.95, neutralRear + limit));
                // A positive DriftRearMinimum raises the floor, but still inside the center
                // limits.
                if (Finite(c.DriftRearMinimum) && c.DriftRearMinimum > 0.0)
                    targetRear = Math.Max(targetRear, Clamp(c.DriftRearMinimum, Math.Max(0.05, neutralRear - limit), Math.Min(0.95, neutralRear + limit)));
            }
            // With all four wheels grounded under power, hold at least the configured rear share.
            if (c.Center && front > 0.0 && rearWeight > 0.0 && powered && Finite(c.PoweredRearMinimum) && c.PoweredRearMinimum > 0.0 && Contact(fl, fr) == 1.0 && Contact(rl, rr) == 1.0)
                targetRear = Math.Max(targetRear, Clamp(c.PoweredRearMinimum, Math.Max(0.05, neutralRear - Clamp(c.CenterOffset, 0.0, 0.95)), Math.Min(0.95, neutralRear + Clamp(c.CenterOffset, 0.0, 0.95))));
            // Without a center differential, or with one axle unweighted, the rear share follows
            // neutral at once. Otherwise it moves by up to CenterRate per second.
            rear = c.Center && front > 0.0 && rearWeight > 0.0 ? Move(rear, targetRear, Clamp(c.CenterRate, 0.0, 20.0), dt) : neutralRear;
            double yawError = Clamp(desiredYaw - actualYaw, -1.0, 1.0);
            // Passive splits come from LeftShare in PassiveMode and are used unless vectoring
            // overrides them.
            double frontLeftBaseline = DrivelineCore.LeftShare(fl.Weight, fr.Weight, fl.Slip, fr.Slip, c.PassiveMode);
            double rearLeftBaseline = DrivelineCore.LeftShare(rl.Weight, rr.Weight, rl.Slip, rr.Slip, c.PassiveMode);
            double frontLeftTarget = frontLeftBaseline, rearLeftTarget = rearLeftBaseline;
            // Vectoring without power targets the neutral weight split.
            if (c.FrontVectoring) frontLeftTarget = powered ? VectorTarget(fl, fr, neutralFrontLeft, Clamp(c.FrontOffset, 0.0, 0.95), yawError, yawAllowed) : neutralFrontLeft;
            if (c.RearVectoring) rearLeftTarget = powered ? VectorTarget(rl, rr, neutralRearLeft, Clamp(c.RearOffset, 0.0, 0.95), yawError, yawAllowed) : neutralRearLeft;
            // Passive splits move at 12.5 per second in mode 3 and at 5 per second otherwise.
            frontLeft = Move(frontLeft, frontLeftTarget, c.FrontVectoring ? Clamp(c.FrontRate, 0.0, 20.0) : (c.PassiveMode == 3 ? 12.5 : 5.0), dt);
            rearLeft = Move(rearLeft, rearLeftTarget, c.RearVectoring ? Clamp(c.RearRate, 0.0, 20.0) : (c.PassiveMode == 3 ? 12.5 : 5.0), dt);
            // A vehicle with only one weighted axle sends all drive to that axle.
            if (front <= 0.0) rear = 1.0;
            if (rearWeight <= 0.0) rear = 0.0;
            double frontShare = 1.0 - rear;
            return new ActiveDriveAllocation { FL = frontShare * frontLeft, FR = frontShare * (1.0 - frontLeft),
                RL = rear * rearLeft, RR = rear * (1.0 - rearLeft), RearShare = rear, FrontLeftShare = frontLeft, RearLeftShare = rearLeft, YawError = yawAllowed ? yawError : 0.0 };
        }
    }

    /// <summary>
    /// Short throttle-release boost pulse. Deliberately restarts only on release/shift-up.
    /// </summary>
    public sealed class BoostReleaseTrigger
    {
        double previousInput;
        bool previousShift;
        /// <summary>
        /// Returns true for one call when input drops from above 0.15 to 0.15 or below, or on a
        /// rising shift edge. The previous values are stored even when turbo is off.
        /// </summary>
        public bool Step(double input, bool shifting, bool turbo, double pressure)
        {
            bool released = (previousInput > 0.15 && input <= 0.15) || (shifting && !previousShift);
            previousInput = input;
            previousShift = shifting;
            return turbo && pressure > 0.08 && released;
        }
    }

    /// <summary>Small-engine fuel model: throttle-dependent efficiency and RPM characteristic.</summary>
    public static class FuelConsumptionCore
    {
        static double Clamp(double value, double lo, double hi)
        {
            return Math.Max(lo, Math.Min(hi, value));
        }
        static double Finite(double value, double fallback)
        {
            return (!double.IsNaN(value) && !double.IsInfinity(value)) ? value : fallback;
        }
        /// <summary>
        /// A non-finite value becomes 1, and the result is clamped to between 0.1 and 3.
        /// </summary>
        public static double Multiplier(double value)
        {
            return Clamp(Finite(value, 1.0), 0.1, 3.0);
        }
        public static double UnitsPerSecond(bool running, bool cut, double rpm, double torqueNm, double throttle,
            double load, bool neutral, double multiplier)
        {
            if (!running || cut) return 0.0;
            rpm = Math.Max(0.0, Finite(rpm, 0.0));
            torqueNm = Math.Max(0.0, Finite(torqueNm, 0.0));
            throttle = Clamp(Finite(throttle, 0.0), 0.0, 1.0);
            // Neutral uses a 3% load. A non-finite load counts as full load.
            double fuelLoad = neutral ? 0.03 : Clamp(Finite(load, 1.0), 0.03, 1.0);
            // Torque × RPM × π/30 converts to watts, which are then scaled by load.
            double brakePower = torqueNm * rpm * Math.PI / 30.0 * fuelLoad;
            // Efficiency runs from 0.18 at closed throttle to 0.30 at full.
            double thermal = 0.18 + 0.12 * Math.Sqrt(throttle);
            // Idle flow is 1/4500 kg/s up to 900 RPM and rises by half per further 900 RPM, at
            // most 4×. For example, 2700 RPM gives 2/4500.
            double fuelFlowKgSec = (1.0 / 4500.0) * Clamp(1.0 + 0.5 * (rpm / 900.0 - 1.0), 1.0, 4.0);
            // For example, 100 Nm at 3000 RPM at full load and throttle gives 31416 W. That adds
            // 31416 / (46,400,000 × 0.30) ≈ 0.00226 kg/s.
            double massKg = fuelFlowKgSec + brakePower / (46400000.0 * thermal);
            // Dividing by 5 turns mass into units before the multiplier is applied.
            return massKg / 5.0 * Multiplier(multiplier);
        }

    }
}
