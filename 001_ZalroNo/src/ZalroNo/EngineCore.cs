/*
 * Advances an engine by one frame: Step smooths throttle, chases a target rpm, runs the limiter,
 * spools the rotor, derives boost, then torque and fuel, and each stage reads what the previous
 * one just wrote. Configuration is held in public fields, which InductionCore.Configure sets from
 * a preset number, and results are left in public fields for callers. WheelTorqueKnM reads the
 * torque from the last Step, so it reflects the previous frame's state. Torque and boost curves
 * are paired arrays read by linear interpolation.
 */
using System;

namespace ZalroNo {
// Unity-free engine, boost and fuel model.
public sealed class EngineCore {
    public double IdleRpm = 900, LimitRpm = 6500, LaunchRpm = 2400, GearRatio = .95, FinalDrive = 3.89;
    public double Efficiency = .9, MaxBoost = .8;
    public double BoostStartRpm = 1800, BoostFullRpm = 3600;
    public double SpoolSeconds = 1.1, ReleaseSeconds = .28, BoostTorqueGain = .75;
    public double RpmResponseSeconds = .22;
    public double IdleFuelRate = .0015, FullFuelRate = .024;
    public double FuelConsumptionMultiplier = 1;
    public double TransmissionScale = 1, ShiftBoostRetention = .4, ShiftReleaseSeconds = .12, SpoolExponent = 1;
    public double ParasiticFactor = 1, TorqueRpmScale = 1, EngineLoad = 1, RotorDecaySeconds = 1.15;
    public double FlowTaperStartRpm = 9000, FlowTaperEndRpm = 10000;
    public double HighRpmBoostFraction = 1, ThresholdShape = 1;
    public double[] BoostRpm = new double[0], BoostGauge = new double[0];
    public double[] CurveRpm = { 900, 1500, 2500, 3500, 4500, 5500, 6500 };
    public double[] CurveTorque = { 110, 150, 180, 190, 185, 170, 135 };
    public double Rpm, Boost, Throttle, AvailableTorqueNm, OutputTorqueNm, FuelRate;
    public bool Shifting, MechanicalBoost, RaceLimiter;
    public double Rotor, MechanicalMaxBoost, MechanicalEngageRpm, MechanicalDisengageRpm, ImportedPeakBoost;
    public bool ImportedBoostMap, TwinCharged, LimiterActive, Limiter;
    double limiterPhase;
    public static double ConfiguredIdle(double rpm, bool imported) {
        // Non-finite input falls back to 900 before clamping to 500–1500, or 500–5000 for imported
        // settings.
        return Clamp(double.IsNaN(rpm) || double.IsInfinity(rpm) ? 900 : rpm, 500, imported ? 5000 : 1500);
    }
    public double EvaluateBoost(double rpm) {
        // BoostRpm and BoostGauge are read as parallel arrays with rpm ascending; beyond either
        // end the edge value holds.
        if (BoostRpm.Length == 0) return 0;
        if (rpm <= BoostRpm[0]) return BoostGauge[0];
        for (int i = 1; i < BoostRpm.Length; i++) if (rpm <= BoostRpm[i]) {
            return BoostGauge[i - 1] + (BoostGauge[i] - BoostGauge[i - 1]) * (rpm - BoostRpm[i - 1]) / (BoostRpm[i] - BoostRpm[i - 1]);
        }
        return BoostGauge[BoostGauge.Length - 1];
    }
    public static double Clamp(double x, double lo, double hi) { return Math.Max(lo, Math.Min(hi, x)); }
    static double Approach(double value, double target, double dt, double seconds) {
        // Frame-rate independent exponential approach; the 0.01 floor avoids dividing by zero.
        return value + (target - value) * (1 - Math.Exp(-dt / Math.Max(.01, seconds)));
    }
    public double EvaluateTorque(double rpm) {
        // Requires non-empty curves; example: 3000 rpm lies halfway from 2500 to 3500, giving 185.
        if (rpm <= CurveRpm[0]) return CurveTorque[0];
        for (int i = 1; i < CurveRpm.Length; i++) if (rpm <= CurveRpm[i]) {
            double p = (rpm - CurveRpm[i - 1]) / (CurveRpm[i] - CurveRpm[i - 1]);
            return CurveTorque[i - 1] + (CurveTorque[i] - CurveTorque[i - 1]) * p;
        }
        return CurveTorque[CurveTorque.Length - 1];
    }
    public void Step(double dt, bool running, double throttle, double drivenWheelRpm) {
        dt = Clamp(dt, 0, .1);
        throttle = Clamp(Math.Abs(throttle), 0, 1);
        Throttle = Approach(Throttle, running ? throttle : 0, dt, .12);
        double gearedWheelRpm = Math.Abs(drivenWheelRpm) * GearRatio * FinalDrive;
        double launchTarget = IdleRpm + (LaunchRpm - IdleRpm) * Throttle;
        // In neutral (GearRatio 0) rpm follows throttle toward the limit; in gear it is the higher
        // of the launch target and geared wheel speed, e.g. idle 900, launch 2400, throttle 0.5
        // gives at least 1650.
        double target = running ? (GearRatio == 0 ? IdleRpm + (LimitRpm - IdleRpm + (RaceLimiter ? 60 : -100)) * Throttle : Math.Max(launchTarget, gearedWheelRpm)) : 0;
        // While the race limiter is cutting, the target is held 100 below the limit unless the
        // wheels drive rpm more than 300 past it.
        if (RaceLimiter && Limiter && target < LimitRpm + 300) target = Math.Min(target, LimitRpm - 100);
        Rpm = Approach(Rpm, target, dt, running ? RpmResponseSeconds : .35);
        // The race limiter watches geared wheel speed too, so being dragged over the limit still
        // trips it.
        double limiterRpm=RaceLimiter ? Math.Max(Rpm,gearedWheelRpm) : Rpm;
        if (limiterRpm >= LimitRpm && running) {
            if (!LimiterActive) limiterPhase = 0;
            LimiterActive = true;
        } else if (limiterRpm < LimitRpm - (RaceLimiter ? 80 : 250) || !running) LimiterActive = false;
        // The race limiter cuts only the first 0.04 s of each 0.12 s cycle, or continuously beyond
        // 300 over the limit.
        Limiter = LimiterActive && (!RaceLimiter || limiterPhase < .04 || limiterRpm > LimitRpm + 300);
        if (LimiterActive) limiterPhase = (limiterPhase + dt) % .12; else limiterPhase = 0;
        double spool = Clamp((Rpm - BoostStartRpm) / Math.Max(100, BoostFullRpm - BoostStartRpm), 0, 1);
        // Smoothstep ramp between start and full boost rpm, sharpened by an exponent clamped to
        // 1–3.
        spool = Math.Pow(spool * spool * (3 - 2 * spool), Clamp(SpoolExponent * ThresholdShape, 1, 3));
        // Throttle below 15% asks for no boost.
        double load01 = Clamp((Throttle - .15) / .85, 0, 1);
        double gearedLoad = GearRatio == 0 ? 0 : Clamp(EngineLoad, 0, 1) * load01;
        double driveFlow = running ? gearedLoad * (Shifting ? .2 : 1) * (Limiter ? (RaceLimiter ? .9 : .25) : 1) : 0;
        double airflow = Clamp((Rpm - IdleRpm) / Math.Max(100, BoostFullRpm - IdleRpm), 0, 1) * driveFlow;
        // The rotor spools up over SpoolSeconds and winds down over RotorDecaySeconds; with a
        // mechanical charger it is driven to zero.
        Rotor = Approach(Rotor, MechanicalBoost ? 0 : airflow, dt, airflow > Rotor ? SpoolSeconds : RotorDecaySeconds);
        double flow = 1 - (1 - Clamp(HighRpmBoostFraction, 0, 1)) * Clamp((Rpm - FlowTaperStartRpm) / Math.Max(100, FlowTaperEndRpm - FlowTaperStartRpm), 0, 1);
        double boostTarget = running ? MaxBoost * flow * spool * (MechanicalBoost ? load01 : Rotor * load01) : 0;
        if (ImportedBoostMap && BoostRpm.Length > 1)
            boostTarget = running ? EvaluateBoost(Rpm * TorqueRpmScale) * MaxBoost / Math.Max(.001, ImportedPeakBoost) * (MechanicalBoost ? load01 : Rotor * load01) : 0;
        if (ImportedBoostMap && TwinCharged && BoostRpm.Length > 1) {
            double engineRpm = Rpm * TorqueRpmScale;
            double scale = MaxBoost / Math.Max(.001, ImportedPeakBoost);
            double turbo = EvaluateBoost(engineRpm) * scale;
            // The mechanical part ramps in over 10% of its engage rpm (at least 100) and out
            // likewise before its disengage rpm; a zero or negative setting disables that ramp.
            double engage = MechanicalEngageRpm <= 0 ? 1 : Clamp((engineRpm - MechanicalEngageRpm) / Math.Max(100, MechanicalEngageRpm * .1), 0, 1);
            double disengage = MechanicalDisengageRpm <= 0 ? 1 : Clamp((MechanicalDisengageRpm - engineRpm) / Math.Max(100, MechanicalDisengageRpm * .1), 0, 1);
            double mech = Math.Min(turbo, Math.Max(0, MechanicalMaxBoost) * scale) * engage * disengage;
            // The mechanical charger supplies its share at once, and the turbo fills the remainder
            // in proportion to Rotor.
            boostTarget = running ? (mech + (turbo - mech) * Rotor) * load01 : 0;
        }
        if (Shifting) boostTarget *= Clamp(ShiftBoostRetention, 0, 1);
        if (Limiter) boostTarget *= RaceLimiter ? .95 : 0;
        // Boost rises with a 0.08 s time constant and falls with the slower shift or release time.
        Boost = Approach(Boost, boostTarget, dt, boostTarget > Boost ? .08 : (Shifting ? ShiftReleaseSeconds : ReleaseSeconds));
        AvailableTorqueNm = running && !Limiter ? EvaluateTorque(Rpm * TorqueRpmScale) * (1 + Boost * BoostTorqueGain) * Clamp(ParasiticFactor, .5, 1) : 0;
        // Torque fades to zero as limiter rpm climbs from 20 below to 80 above the limit.
        if (RaceLimiter && LimiterActive) AvailableTorqueNm *= Clamp((LimitRpm + 80 - limiterRpm) / 100, 0, 1);
        OutputTorqueNm = AvailableTorqueNm * Throttle;
        // Coasting in gear at high wheel speed with throttle closed is passed to the fuel model
        // like a limiter cut.
        bool coast = GearRatio != 0 && !Shifting && throttle < .01 && Throttle < .02 && gearedWheelRpm > IdleRpm * 1.5;
        FuelRate = FuelConsumptionCore.UnitsPerSecond(running, Limiter || coast, Rpm, OutputTorqueNm, Throttle, EngineLoad, GearRatio == 0, FuelConsumptionMultiplier);
    }
    public double WheelTorqueKnM(int drivenWheels) {
        // Divided by 1000 and by the driven wheel count; zero or fewer wheels return 0.
        return drivenWheels <= 0 ? 0 : AvailableTorqueNm * GearRatio * FinalDrive * Efficiency * TransmissionScale / (1000 * drivenWheels);
    }
}

public static class InductionCore {
    /// <summary>
    /// Preset 4 is mechanical boost, 3 has a sharper threshold and slow decay, presets 0–2 taper
    /// boost at high rpm, and any other value leaves the taper at 9000–10000 with full flow.
    /// </summary>
    public static void Configure(EngineCore e, int preset) { e.MechanicalBoost = preset == 4; e.ThresholdShape = preset == 3 ? 1.45 : 1; e.RotorDecaySeconds = preset == 3 ? 1.50 : preset == 1 ? .80 : 1.15; e.FlowTaperStartRpm = preset == 2 ? 6000 : preset == 1 ? 4500 : preset == 0 ? 5500 : 9000; e.FlowTaperEndRpm = preset == 2 ? 9000 : preset == 1 ? 8000 : preset == 0 ? 9000 : 10000; e.HighRpmBoostFraction = preset == 2 ? .88 : preset == 1 ? .65 : preset == 0 ? .85 : 1; }
}
}
