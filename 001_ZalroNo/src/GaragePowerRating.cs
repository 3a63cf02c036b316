/*
 * Computes a garage power rating for an engine without changing it. AtRpm derives boost at one
 * rpm, either from an imported boost map rescaled to MaxBoost or from a shaped spool curve with a
 * high-rpm taper. It then scales base torque by boost gain and parasitic loss and converts the
 * result to kW. Calculate samples AtRpm at every curve rpm, plus every boost map rpm when a map is
 * imported, and keeps the largest torque and the largest power separately, so the two peaks may
 * come from different rpm.
 */
using System;
using System.Collections.Generic;
using ZalroNo;

// Expert-only editor calibration. This evaluates the engine's torque with its
// boost contribution, then calculates kW from the resulting torque curve. No
// engine state is altered by this read-only editor calculation.
public static class GaragePowerRating
{
    public struct Result { public double TorqueNm; public double PowerKw; }

    public static Result AtRpm(EngineCore source, double rpm)
    {
        // A null engine or an rpm outside 0 to LimitRpm yields zero torque and zero power.
        if (source == null || rpm < 0.0 || rpm > source.LimitRpm) return default(Result);
        double boost;
        if (source.ImportedBoostMap && source.BoostRpm.Length > 1)
        {
            // The map is divided by its own peak, so only its shape is kept and MaxBoost sets the
            // height; for example a map value of 0.6 with peak 1.2 and MaxBoost 1.0 gives 0.5, and
            // the 0.001 floor prevents division by zero.
            boost = source.EvaluateBoost(rpm) * source.MaxBoost / Math.Max(0.001, source.ImportedPeakBoost);
        }
        else
        {
            // The 100 rpm floor keeps the span positive when full and start rpm coincide or are
            // reversed.
            double progress = EngineCore.Clamp((rpm - source.BoostStartRpm) /
                Math.Max(100.0, source.BoostFullRpm - source.BoostStartRpm), 0.0, 1.0);
            // Smoothstep followed by a power clamped to 1..3 delays the spool; progress 0.5
            // smoothsteps to 0.5, and an exponent of 2 turns that into 0.25.
            progress = Math.Pow(progress * progress * (3.0 - 2.0 * progress),
                EngineCore.Clamp(source.SpoolExponent * source.ThresholdShape, 1.0, 3.0));
            // Taper falls linearly from 1 to HighRpmBoostFraction across the flow taper span and
            // holds that value beyond it.
            double taper = 1.0 - (1.0 - EngineCore.Clamp(source.HighRpmBoostFraction, 0.0, 1.0)) *
                EngineCore.Clamp((rpm - source.FlowTaperStartRpm) /
                Math.Max(100.0, source.FlowTaperEndRpm - source.FlowTaperStartRpm), 0.0, 1.0);
            boost = source.MaxBoost * taper * progress;
        }
        // Negative boost counts as zero, so boost never lowers torque below base torque times the
        // parasitic factor.
        double torque = source.EvaluateTorque(rpm) *
            (1.0 + Math.Max(0.0, boost) * EngineCore.Clamp(source.BoostTorqueGain, 0.0, 2.0)) *
            EngineCore.Clamp(source.ParasiticFactor, 0.5, 1.0);
        // kW = Nm × rpm × 2π / 60 / 1000; for example 300 Nm at 5000 rpm gives about 157 kW.
        return new Result { TorqueNm = torque, PowerKw = torque * rpm * Math.PI / 30000.0 };
    }

    public static Result Calculate(EngineCore source)
    {
        // Both fields start at zero, so an engine with no in-range probe points rates as zero.
        Result result = default(Result);
        // A sorted set merges rpm values shared by the torque curve and the boost map, so each is
        // evaluated once.
        var probes = new SortedSet<double>();
        // Probe every torque curve point and, for an imported map, every
        // boost map point.
        foreach (double rpm in source.CurveRpm)
        {
            probes.Add(rpm);
        }
        if (source.ImportedBoostMap)
            foreach (double rpm in source.BoostRpm)
            {
                probes.Add(rpm);
            }
        foreach (double probe in probes)
        {
            if (probe < 0.0 || probe > source.LimitRpm) continue;
            Result point = AtRpm(source, probe);
            result.TorqueNm = Math.Max(result.TorqueNm, point.TorqueNm);
            result.PowerKw = Math.Max(result.PowerKw, point.PowerKw);
        }
        return result;
    }
}
