/*
 * Tracks selector, gear and shift timers for an automatic or manual gearbox. Step counts the
 * timers down, then runs any queued manual shift, then the automatic policy, so callers request
 * shifts between Steps. A manual request arriving within 0.25 s of the box being free is queued
 * instead of dropped, and in automatic mode it suspends automatic shifting for 8 seconds.
 * ShiftSerial increases on every shift, so observers can detect a shift by a change in it.
 */
using System;

namespace ZalroNo {
// Unity-free policy model. Real colliders still supply actual wheel speed.
public sealed class GearboxCore {
    public double[] Ratios = { 3.5, 2.25, 1.65, 1.25, .95 };
    public double ReverseRatio = 3.4, FinalDrive = 3.89;
    public double ShiftSeconds = .30, MinimumShiftInterval = .85;
    public int Gear = 1, Selector = 1; // -1 reverse, 0 neutral, 1 drive
    public bool Automatic = true;
    public bool ManualOverride { get { return Automatic && manualHold > 0; } }
    public void ResumeAutomatic() { manualHold=0; pendingManual=0; }
    public bool RequestManualShift(int change,double wheelRpm,double limit) {
        change=Math.Sign(change);
        if(!SafeNext(change,wheelRpm,limit)) return false;
        if(Shifting || manualCooldown>0) {
            // Requests arriving more than 0.25 s before the box frees up are rejected outright.
            if(Math.Max(remaining,manualCooldown)>.25) return false;
            pendingManual=change; pendingSeconds=.25;
        } else StartShift(change);
        if(Automatic) manualHold=8; return true;
    }
    double remaining, cooldown, manualCooldown, pendingSeconds;
    int pendingManual;
    double manualHold;
    public bool Shifting => remaining > 0;
    public double Ratio => Selector < 0 ? ReverseRatio : (Selector == 0 ? 0 : Ratios[Gear - 1]);
    /// <summary>
    /// Torque returns over the last min(0.1, ShiftSeconds/3) of a shift: with 0.3 s shifts,
    /// remaining 0.05 gives 0.5 and anything over 0.1 gives 0.
    /// </summary>
    public double TorqueFactor => Selector == 0 ? 0 : (remaining <= 0 ? 1 : EngineCore.Clamp(1 - remaining / Math.Min(.1, ShiftSeconds / 3), 0, 1));
    public int ShiftSerial { get; private set; }
    public string Display => Selector < 0 ? "R" : (Selector == 0 ? "N" : Gear.ToString());
    public bool Select(int selector, double speed) {
        selector = Math.Sign(selector);
        if (selector == Selector) return true;
        // Neutral is always reachable; drive and reverse can only be swapped below speed 1.
        if (selector != 0 && selector != Selector && speed > 1) return false;
        Selector = selector; remaining = 0; cooldown = MinimumShiftInterval;
        manualHold=0; manualCooldown=0; pendingManual=0;
        // Entering drive always restarts from first gear.
        if (selector == 1) Gear = 1;
        return true;
    }
    public bool RequestShift(int change, double wheelRpm, double limit) {
        if (Selector != 1 || Shifting || cooldown > 0) return false;
        if(!SafeNext(change,wheelRpm,limit)) return false;
        StartShift(change);
        return true;
    }
    bool SafeNext(int change,double wheelRpm,double limit) {
        if(Selector!=1 || change==0) return false;
        int next=Math.Max(1,Math.Min(Ratios.Length,Gear+Math.Sign(change)));
        if(next==Gear) return false;
        // Example: wheel rpm 500 into second gear (2.25, drive 3.89) gives about 4376, allowed
        // under a 6500 limit.
        if(change<0 && Math.Abs(wheelRpm)*Ratios[next-1]*FinalDrive>limit-250) return false;
        return true;
    }
    void StartShift(int change) {
        // Shift time is at least 0.02 so Shifting is true for at least one frame.
        Gear += Math.Sign(change); remaining = Math.Max(.02, ShiftSeconds); cooldown = Math.Max(ShiftSeconds, MinimumShiftInterval);
        manualCooldown=Math.Max(remaining,Math.Min(.12,MinimumShiftInterval)); pendingManual=0; ShiftSerial++;
    }
    public void Step(double dt, bool running, double throttle, double wheelRpm, double engineRpm, double limit) {
        dt = EngineCore.Clamp(dt, 0, .1);
        remaining = Math.Max(0, remaining - dt);
        cooldown = Math.Max(0, cooldown - dt);
        manualCooldown=Math.Max(0,manualCooldown-dt);
        pendingSeconds=Math.Max(0,pendingSeconds-dt);
        manualHold=Math.Max(0,manualHold-dt);
        // Keeps Gear valid if Ratios was replaced with a shorter array.
        Gear = Math.Max(1, Math.Min(Ratios.Length, Gear));
        if(pendingManual!=0) {
            // A queued shift is dropped when the engine stops, drive is left or its 0.25 s window
            // expires.
            if(!running || Selector!=1 || pendingSeconds<=0) pendingManual=0;
            else if(!Shifting && manualCooldown<=0) {
                int change=pendingManual; pendingManual=0;
                if(SafeNext(change,wheelRpm,limit)) {
                    StartShift(change);
                    if(Automatic) manualHold=8;
                }
            }
        }
        if (!running || !Automatic || Selector != 1 || Shifting || cooldown > 0) return;
        // During manual override the automatic only acts within 100 rpm of the limit.
        if(ManualOverride && engineRpm<limit-100) return;
        double t = EngineCore.Clamp(Math.Abs(throttle), 0, 1);
        // Example, limit 6500: the upshift point runs from 3500 at closed throttle to 6000 at
        // full, never above 6150.
        double upRpm = limit * (.53846+.38462*t); upRpm=Math.Min(upRpm,limit-350);
        if (engineRpm > upRpm && Gear < Ratios.Length) { RequestShift(1, wheelRpm, limit); return; }
        // Heavy throttle raises the downshift point from 1700 to 2600 rpm.
        double kickdown = Math.Abs(throttle) > .75 ? 2600 : 1700;
        if (engineRpm < kickdown && Gear > 1) RequestShift(-1, wheelRpm, limit);
    }
}

}
