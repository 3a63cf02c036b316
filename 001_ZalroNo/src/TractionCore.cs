/*
 * Per-frame smoothers for driver-aid outputs; each Step clamps dt to 0–0.1 and moves stored state
 * toward a target at a limited rate, so Step must run every frame for the state to stay current.
 * TractionCore follows DriverAidsCore.Traction, and AntiLockCore toggles brake release with
 * hysteresis.
 */
using System;

public sealed class TractionCore {
    public double Scale=1;
    public double Step(double dt,bool enabled,double slip,bool grounded,int mode) {
        if(!enabled || mode==3) { Scale=1; return Scale; }
        double targetScale=DriverAidsCore.Traction(slip,grounded,mode);
        dt=Math.Max(0,Math.Min(.1,dt));
        // Power is cut faster than it is restored, except in mode 2 where the cut is slowed to 0.5
        // per second.
        double rate=targetScale<Scale ? (mode==2?.5:1.0) : .8;
        Scale+=Math.Max(-dt*rate,Math.Min(dt*rate,targetScale-Scale));
        return Scale;
    }
}
// Combines traction-control and stability brake requests; the larger one wins.
public sealed class AidBrakeCore {
    double traction,yaw;
    public void Reset() { traction=yaw=0; }
    static double Advance(double value,double target,double dt) {
        target=Math.Max(0,Math.Min(1,target));
        // Requests build at 0.4 per second and drop at 1.2 per second.
        return value+Math.Max(-dt*1.2,Math.Min(dt*.4,target-value));
    }
    public double Step(double dt,bool tractionEnabled,bool stabilityEnabled,double tractionTarget,double yawTarget) {
        dt=Math.Max(0,Math.Min(.1,dt));
        traction=tractionEnabled ? Advance(traction,tractionTarget,dt) : 0;
        yaw=stabilityEnabled ? Advance(yaw,yawTarget,dt) : 0;
        return Math.Max(traction,yaw);
    }
}
public sealed class AntiLockCore {
    public double Scale=1; bool releasing;
    public double Step(double dt,bool enabled,bool grounded,double road,double tread,double requested) {
        if(!enabled || !grounded || Math.Abs(road)<3 || requested<=0) { Scale=1; releasing=false; return Scale; }
        double slip=Math.Abs(road)-Math.Abs(tread);
        // Example: at road speed 10 release starts above 1.4 slip and ends below 0.7; in between
        // the previous state holds.
        double threshold=Math.Min(Math.Abs(road)*.14,2.2), hysteresis=Math.Min(Math.Abs(road)*.07,1.1);
        if(slip>threshold) releasing=true;
        else if(slip<hysteresis) releasing=false;
        dt=Math.Max(0,Math.Min(.1,dt));
        // Pressure drops at 24 per second while releasing and returns at 5 per second.
        Scale=Math.Max(0,Math.Min(1,Scale+dt*(releasing?-24:5)));
        return Scale;
    }
}
