/*
 * Plain data types for the ZalroNo driveline: per-wheel readings, an active-driveline
 * configuration of flags, offsets, rates and thresholds, and a per-wheel drive allocation with
 * shares and yaw error; none of them has behavior of its own.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZalroNo {
    /// <summary>
    /// Value types, so each assignment or argument copies every field independently.
    /// </summary>
    public struct DrivelineWheelState {
        public double Weight;
        public double Slip;
        public double ShaftSpeed;
        public double ExpectedShaftSpeed;
        public bool Grounded;
    }

    public struct ActiveDrivelineConfig {
        public bool Center;
        public bool FrontVectoring;
        public bool RearVectoring;
        public int PassiveMode;
        public double CenterOffset;
        public double CenterRate;
        public double SpeedThreshold;
        public double SpeedDifferenceThreshold;
        public double FrontOffset;
        public double RearOffset;
        public double FrontRate;
        public double RearRate;
        public double DriftRearMinimum;
        public double PoweredRearMinimum;
    }

    /// <summary>
    /// Holds only values; nothing here computes or checks the shares.
    /// </summary>
    public struct ActiveDriveAllocation {
        public double FL;
        public double FR;
        public double RL;
        public double RR;
        public double RearShare;
        public double FrontLeftShare;
        public double RearLeftShare;
        public double YawError;
    }
}
