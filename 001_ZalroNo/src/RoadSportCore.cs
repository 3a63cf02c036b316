using System;

// Road and Sport variants of the shared assists. It intentionally has no
// Unity API dependency.
public static class RoadSportCore {
    public static bool Applies(int mode){ return mode==0||mode==1; }
    static double Clamp(double x,double lo,double hi){return Math.Max(lo,Math.Min(hi,x));}

    public static double Tolerance(int mode,double configured){
        // Road uses 30 percent of the configured value (at most 3) and Sport 60 percent (at most
        // 6). For example, 8 gives 2.4 and 4.8.
        return Clamp(configured*(mode==0?.3:.6),0,mode==0?3:6);
    }

    // Shared steering ceiling: Race's recovery lock.
    public static double RecoveryLock(double maxAngle,double assistance) {
        return KDACore.RecoveryLock(2, maxAngle, assistance, 50);
    }

    // Road/Sport cap the configured smoothing; a reversal uses the shared
    // prompt-countersteer path.
    public static double SteeringTau(int mode,double current,double target,double configured) {
        // Smoothing is capped at 0.14 for Road and 0.12 for Sport before the shared 0.05–0.35
        // clamp.
        return KDACore.SteeringTau(current,target,Math.Min(configured,mode==0?.14:.12),mode);
    }

    public static KDACore.Result Evaluate(int mode,double strength,double allowed,double speed,double steer,double maxAngle,
        double wheelbase,double gravity,double slip,double yaw,double roll,double unloading,bool grounded,bool intentional,
        double capacity,double slipRate=0,double currentYaw=double.NaN,double yawRate=0,double settling=0)
    {
        // This runs Race's math. The rescaled capacity makes Race's 0.95 peak become 0.48 for Road
        // and 0.7 for Sport.
        return KDACore.Evaluate(2,strength,allowed,speed,steer,maxAngle,wheelbase,gravity,slip,yaw,roll,unloading,grounded,
            intentional,capacity*(mode==0?.48:.7)/.95,50,slipRate,currentYaw,yawRate,settling);
    }

    public static double ThrottleRise(int mode,bool enabled,double configured){
        if(!enabled||!Applies(mode))return configured;
        // Throttle rise is at least 0.55 for Road and 0.35 for Sport.
        return Math.Max(configured,mode==0?.55:.35);
    }

    public static double PowerCap(int mode,bool enabled,bool tcs){
        return mode==0&&enabled&&tcs?.6:1;
    }

    public static double PedalInput(double input,double pedal,int mode,bool enabled){
        // The pedal magnitude caps the input magnitude, and the input keeps its sign.
        return !enabled||!Applies(mode)?input:Math.Sign(input)*Math.Min(Math.Abs(input),Clamp(Math.Abs(pedal),0,1));
    }

    public static double TractionTarget(double slip,bool grounded,int mode){
        if(!Applies(mode))return DriverAidsCore.Traction(slip,grounded,mode);
        // Road cuts from 0.025 slip at a gain of 10 down to 0.03. Sport cuts from 0.12 at a gain
        // of 2.5 down to 0.5. Airborne wheels get the floor. For example, Road at slip 0.1 gives
        // 0.25.
        return grounded?Clamp(1-Math.Max(0,slip-(mode==0?.025:.12))*(mode==0?10:2.5),mode==0?.03:.5,1):(mode!=0?.5:.03);
    }

    // Road brakes measured wheel spin beyond a small margin; other modes use
    // the shared traction brake.
    public static double TractionBrake(double road,double tread,bool grounded,int mode)
    {
        if(mode!=0)return DriverAidsCore.TractionBrake(road,tread,grounded,mode);
        if(!grounded)return 0;
        // The spin margin is the larger of 0.15 and 2 percent of road speed. For example, road 20
        // with tread 21 gives 0.6, which brakes 0.036.
        double spin=Math.Abs(tread)-Math.Abs(road)-Math.Max(.15,Math.Abs(road)*.02);
        return Clamp(spin*.06,0,.18);
    }
}

// Time-based progressive traction scale for Road/Sport: it moves toward the
// traction target at a bounded rate, faster when cutting than when
// restoring. Other modes keep the scale at 1.
public sealed class RoadSportTraction {
    public double Scale=1;
    public void Reset(){Scale=1;}
    public double Step(double dt,bool enabled,double slip,bool grounded,int mode)
    {
        if(!enabled||!RoadSportCore.Applies(mode)){Reset();return Scale;}
        dt=Math.Max(0,Math.Min(.1,dt));
        double target=RoadSportCore.TractionTarget(slip,grounded,mode);
        // Road cuts at 3 per second and restores at 0.45. Sport uses 1.25 and 0.75. Each step
        // moves at most rate × dt.
        double rate=(target<Scale?(mode==0?3:1.25):(mode==0?.45:.75));
        Scale+=Math.Max(-dt*rate,Math.Min(dt*rate,target-Scale));
        return Scale;
    }
}
