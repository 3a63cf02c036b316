/*
 * Models visual and audio effects driven by wheel and engine state: burnout detection, tire smoke
 * strength, tire heat, per-particle smoke motion and exhaust pop triggers. Stateful classes clamp
 * dt to 0–0.1 and must be stepped each frame; TireSmokeEnvelope carries Strength and TrailBuild
 * between frames, while GroundSmokeMotion is stateless and gets each particle's height, velocity
 * and age passed in. ExhaustCore compares each call with the previous one, so its first call only
 * records inputs and returns false.
 */
using System;

namespace ZalroNo {
public sealed class BurnoutCore {
    public bool Active { get; private set; }
    public bool Step(bool both, bool available, bool running, bool drive, bool grounded, double speed) {
        // Entry needs speed under 1.5 but an active burnout holds until 3, so speed noise near the
        // threshold does not toggle it.
        Active = both && available && running && drive && grounded && Math.Abs(speed) < (Active ? 3 : 1.5);
        return Active;
    }
}

public static class TireSmokeCore {
    public static double Strength(bool grounded,double tread,double forward,double lateral) {
        // Below 4 on tread, forward and lateral speeds alike, no smoke is produced.
        if(!grounded || Math.Max(Math.Abs(tread),Math.Max(Math.Abs(forward),Math.Abs(lateral)))<4) return 0;
        double slip=Math.Abs(tread-forward)+.6*Math.Abs(lateral);
        // Example: slip 8 gives (8-2)/12=0.5.
        return EngineCore.Clamp((slip-2)/12,0,1);
    }
}

public sealed class TireHeatCore {
    public double Temperature=25;
    public void Step(double dt,double slip) {
        dt=EngineCore.Clamp(dt,0,.1);
        // Heating toward 180 scales with slip over 12, cooling toward 25 over 45; at full slip
        // these balance near 147.
        Temperature+=((180-Temperature)*EngineCore.Clamp(slip,0,1)/12-(Temperature-25)/45)*dt;
        Temperature=EngineCore.Clamp(Temperature,25,180);
    }
    /// <summary>
    /// 1 at 40 degrees or below, rising linearly to 3.5 at 160.
    /// </summary>
    public double SmokeMultiplier=>1+2.5*EngineCore.Clamp((Temperature-40)/120,0,1);
}

public sealed class TireSmokeEnvelope {
    public double Strength,TrailBuild;
    public bool Burnout,RollingBurnout;
    public void Step(double dt,bool grounded,double tread,double forward,double lateral) {
        dt=EngineCore.Clamp(dt,0,.1);
        if(!grounded) {
            // Leaving the ground clears all smoke state immediately rather than fading it.
            Strength=TrailBuild=0; Burnout=RollingBurnout=false; return;
        }
        double wheelRoad=Math.Sqrt(forward*forward+lateral*lateral);
        double burnoutSlip=Math.Abs(Math.Abs(tread)-Math.Abs(forward));
        // Below a road speed of 6 a spinning wheel counts as a standing burnout; at or above 6 it
        // needs nearly straight travel to count as rolling.
        Burnout=wheelRoad<6 && Math.Abs(tread)>7 && burnoutSlip>5;
        RollingBurnout=wheelRoad>=6 && Math.Abs(tread)>Math.Abs(forward)+7 &&
            Math.Abs(lateral)<Math.Max(2.5,Math.Abs(forward)*.22);
        // Forward speed is floored at 2 so a near-stationary wheel does not report a large slip
        // angle; the result is in degrees.
        double slipAngle=Math.Atan2(Math.Abs(lateral),Math.Max(2,Math.Abs(forward)))*180/Math.PI;
        double lateralTarget=EngineCore.Clamp((slipAngle-4)/12,0,1)*EngineCore.Clamp((Math.Abs(lateral)-2)/8,0,1);
        double slipTarget=EngineCore.Clamp((burnoutSlip-3)/15,0,1);
        double target=Math.Max(lateralTarget,slipTarget);
        // TrailBuild grows at 1.1 per second while the target exceeds 0.2, so a full trail takes
        // about 0.9 s, and collapses at 2 per second.
        TrailBuild=EngineCore.Clamp(TrailBuild+dt*(target>.2?1.1:-2),0,1);
        // Outside a standing burnout, smoke starts at 8% of the target and reaches full only as
        // the trail builds.
        double requested=target*(Burnout?.85:(.08+.92*TrailBuild));
        // Exponential approach that falls twice as fast (rate 10) as it rises (rate 5).
        Strength+=(requested-Strength)*(1-Math.Exp(-dt*((requested>Strength)?5:10)));
    }
}

public static class GroundSmokeMotion {
    public static double RearwardSpeed(double roadSpeed,bool nearWheel) {
        // Far particles drift rearward at 1.15 plus 12% of road speed, capped at 3.25 total;
        // near-wheel ones move at a fixed 0.18.
        if(!nearWheel) return 1.15+Math.Min(2.1,Math.Abs(roadSpeed)*.12);
        return .18;
    }
    public static double RearwardTarget(double initial,double age,bool nearWheel) {
        // Decays with a 0.65 s time constant near the wheel and 2.5 s elsewhere.
        return initial*Math.Exp(-Math.Max(0,age)/(nearWheel?.65:2.5));
    }
    public static double WakeCarry(double roadSpeed) { return Math.Min(5,Math.Abs(roadSpeed)*.32); }
    public static double HeatLift(double temperature) {
        return EngineCore.Clamp((temperature-70)/75,0,1);
    }
    public static double TireWindSpeed(double ambientSpeed) {
        return Math.Min(.45,Math.Abs(ambientSpeed)*.12);
    }
    public static double Vertical(double height,double velocity,double age,bool burnout,double dt) {
        return Vertical(height,velocity,age,burnout,dt,0);
    }
    public static double Vertical(double height,double velocity,double age,bool burnout,double dt,double heatLift) {
        return Vertical(height,velocity,age,burnout,dt,heatLift,false);
    }
    public static double Vertical(double height,double velocity,double age,bool burnout,double dt,double heatLift,bool nearWheel) {
        dt=EngineCore.Clamp(dt,0,.05);
        // Heat lift only shapes burnout smoke; ordinary smoke ignores it.
        heatLift=burnout?EngineCore.Clamp(heatLift,0,1):0;
        double ceiling=burnout
            ? nearWheel?.70+.45*heatLift:2.3+2.5*heatLift
            : .65;
        double target=burnout
            ? nearWheel?.07+.12*heatLift:(age<.8 ? .2+.35*heatLift : .29+.55*heatLift)
            : .035;
        double free=burnout?nearWheel?.25+.25*heatLift:.7+2.5*heatLift:.18;
        // Above the free height the target speed is pulled down in proportion to the excess,
        // turning the cloud over.
        target-=Math.Max(0,height-free)*(burnout?(nearWheel?1.1:.55):1.4);
        velocity+=(target-velocity)*(1-Math.Exp(-dt*4));
        // At the ceiling the particle is forced to sink at least 0.08; at 0.065 or below it cannot
        // fall further.
        if(height>=ceiling) velocity=Math.Min(velocity,-.08);
        if(height<=.065) velocity=Math.Max(velocity,0);
        return EngineCore.Clamp(velocity,-.45,burnout?.5+.65*heatLift:.12);
    }
}

public sealed class ExhaustCore {
    double previousThrottle; double window, cooldown; int previousSerial, previousGear;
    bool initialized;
    public bool Step(double dt,bool running,double throttle,double rpm,int serial,int gear,bool bigTurbo,double boost,double chance,double multiplier=1,int tune=0) {
        // A NaN multiplier would pass through Clamp unchanged, so it is replaced with 1 first.
        if(double.IsNaN(multiplier)) multiplier=1;
        multiplier=EngineCore.Clamp(multiplier,0,3);
        tune=Math.Max(0,Math.Min(2,tune));
        dt=EngineCore.Clamp(dt,0,.1); cooldown=Math.Max(0,cooldown-dt); window=Math.Max(0,window-dt);
        if(!initialized) {
            // The first call only seeds previous values, so a preexisting gear or serial is not
            // mistaken for a shift.
            previousSerial=serial; previousGear=gear; previousThrottle=throttle; initialized=true; return false;
        }
        bool shifted=serial!=previousSerial;
        bool downshift=gear<previousGear;
        // A lift needs the previous throttle above 30% and the current one below 10%.
        bool lift=previousThrottle>.30 && throttle<.10;
        // Previous values are stored before the early return so a stopped engine still tracks
        // shifts.
        previousSerial=serial; previousGear=gear; previousThrottle=throttle;
        if(!running || multiplier<=0) { window=0; return false; }
        // A lift at high rpm opens an overrun window of 1.8 s, or 3 s for tuned settings.
        if(lift && rpm>3500) window=tune==0 ? 1.8 : 3.0;
        bool shift=shifted && rpm>3000 && (downshift || (bigTurbo && boost>.5));
        bool overrun=window>0 && throttle<.1 && rpm>3000;
        if(cooldown>0 || (!shift && !overrun)) return false;
        // Example: a shift with multiplier 1 and tune 0 sets a 0.30 s cooldown and fires when
        // chance is below 0.75.
        cooldown=(shift?.30:.45)/Math.Max(.25,multiplier)*(tune==0?1:.8);
        // With a tune above 0 the shift probability becomes 1.0125, which is capped at 0.98.
        return chance<Math.Min(.98,(shift?.75:.45)*(tune==0?1:1.35)*Math.Min(1,multiplier));
    }
}
}
