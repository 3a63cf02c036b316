using System;

// A pure, testable half-life filter and hysteretic arbitration state machine.
// Entry requires a disturbance sustained for 0.1 s or a large angular excess;
// exit requires a sustained quiet interval.
public sealed class StabilityObserver {
    /// <summary>
    /// Slip and Yaw are filtered with a 0.08 s time constant. Active is public and can be set from
    /// outside.
    /// </summary>
    public double Slip, Yaw;
    public double SlipRate { get; private set; }
    public double YawRate { get; private set; }
    public bool Active;
    double evidence,quiet;
    double previousRawSlip,previousRawYaw;
    bool initialized;

    public void Reset(){
        Slip=Yaw=evidence=quiet=SlipRate=YawRate=previousRawSlip=previousRawYaw=0;
        Active=initialized=false;
    }

    public void Step(double dt,double slip,double yaw,double desiredYaw,double tolerance)
    {
        // A non-finite sample resets everything, so the next finite one re-seeds the state.
        if(double.IsNaN(slip)||double.IsInfinity(slip)||double.IsNaN(yaw)||double.IsInfinity(yaw)){Reset();return;}
        dt=Math.Max(0,Math.Min(.1,dt));
        if(!initialized){ initialized=true;Slip=Yaw=0;
            // A newly entered controlled slide is stable, not a huge spin derivative.
            previousRawSlip=slip;previousRawYaw=yaw; }
        // For example, dt 0.1 gives alpha ≈ 0.71. Zero dt leaves the filters unchanged.
        double alpha=1-Math.Exp(-dt/.08);
        Slip+=(slip-Slip)*alpha;Yaw+=(yaw-Yaw)*alpha;
        // Short-half-life derivatives of the raw slip and yaw.
        double dSlip=slip-previousRawSlip;
        while(dSlip>180)dSlip-=360;while(dSlip<-180)dSlip+=360;
        // Rates are clamped to ±180 per second for slip and ±20 for yaw, then filtered with 0.04
        // s. With zero dt the rate is not updated, but the previous sample still advances.
        if(dt>0)SlipRate+=(Math.Max(-180,Math.Min(180,dSlip/dt))-SlipRate)*(1-Math.Exp(-dt/.04));
        previousRawSlip=slip;
        if(dt>0)YawRate+=(Math.Max(-20,Math.Min(20,(yaw-previousRawYaw)/dt))-YawRate)*(1-Math.Exp(-dt/.04));
        previousRawYaw=yaw;
        // Tolerance is at least 1.
        tolerance=Math.Max(1,tolerance);
        double yawExcess=Math.Abs(Yaw)-Math.Abs(desiredYaw);
        bool yawOpposed=Yaw*desiredYaw<0&&Math.Abs(Yaw)>.1;
        bool disturbed=Math.Abs(Slip)>tolerance+.7||yawExcess>.1||yawOpposed;
        // Either of these conditions activates at once, without waiting for accumulated evidence.
        bool angular=Math.Abs(Slip)>tolerance+4||yawExcess>.35;

        if(!Active){
            // Any undisturbed step clears the evidence, so the 0.1 s must be continuous.
            evidence=disturbed?evidence+dt:0;
            if(angular||evidence>=.1){Active=true;quiet=0;}
        } else {
            // The exit thresholds lie inside the entry thresholds. For example, with tolerance 3,
            // slip enters above 3.7 and counts as calm below 2.5.
            bool calm=Math.Abs(Slip)<Math.Max(.5,tolerance-.5)&&yawExcess<.04&&!yawOpposed;
            quiet=calm?quiet+dt:0;
            // Deactivates after 0.2 s of continuous calm.
            if(quiet>=.2){Active=false;evidence=quiet=0;}
        }
    }
}

// Release-keyed neutralization weight for Advanced recovery.
public sealed class RaceNeutralSettling {
    public double Weight { get; private set; }
    double released, quiet;
    bool engaged;
    public void Reset(){ Weight=released=quiet=0;engaged=false; }

    public double Step(double dt,bool eligible,double input,double slip,double yaw,bool recovery)
    {
        if(!eligible||double.IsNaN(slip)||double.IsInfinity(slip)||double.IsNaN(yaw)||double.IsInfinity(yaw)){
            Reset();return 0;
        }
        dt=Math.Max(0,Math.Min(.1,dt));
        // Any input above 0.02 disarms settling and decays the weight with a 0.035 s time
        // constant.
        if(Math.Abs(input)>.02){ released=quiet=0;engaged=false;
            Weight*=Math.Exp(-dt/.035);return Weight; }

        released+=dt;
        // Engages only after 0.18 s of released input while recovery, slip or yaw still remain.
        if(released>=.18&&(recovery||Math.Abs(slip)>3||Math.Abs(yaw)>.18)) engaged=true;
        bool calm=Math.Abs(slip)<1&&Math.Abs(yaw)<.035;
        quiet=calm?quiet+dt:0;
        // Disengages after 0.25 s of continuous calm.
        if(quiet>=.25) engaged=false;
        // The weight rises with a 0.28 s time constant and falls with 0.12 s.
        Weight+=((engaged?1:0)-Weight)*(1-Math.Exp(-dt/(engaged?.28:.12)));
        return Weight;
    }
}

// Scales only excessive positive-recovery throttle; riding the boundary keeps power.
public sealed class RaceCorneringGuard {
    public double Scale { get; private set; }
    public RaceCorneringGuard(){Reset();}
    public void Reset(){Scale=1;}
    public double Step(double dt,bool eligible,double input,double slip,double rate,double allowed)
    {
        if(!eligible||double.IsNaN(slip)||double.IsInfinity(slip)||double.IsNaN(input)||double.IsInfinity(input)
            ||double.IsNaN(allowed)||double.IsInfinity(allowed)||Math.Abs(input)<.02||input*slip<=0){Reset();return Scale;}
        dt=Math.Max(0,Math.Min(.1,dt));allowed=Math.Max(0,Math.Min(18,allowed));
        // A growing slide adds 0.12 s of rate, at most 3 degrees.
        double predicted=Math.Abs(slip)+Math.Min(3,(double.IsNaN(rate)||double.IsInfinity(rate)?0:Math.Max(0,Math.Sign(slip)*rate))*.12);
        // For example, with allowed 10 the reduction starts at 5 degrees and is full at 11.
        double excess=Math.Max(0,Math.Min(1,(predicted-Math.Max(.75,allowed*.5))/Math.Max(1.5,allowed*.6)));
        excess=excess*excess*(3-2*excess);
        // Throttle never drops below 10 percent.
        double target=1-.9*excess;
        // Cuts use a 0.05 s time constant and restores use 0.25 s.
        Scale+=(target-Scale)*(1-Math.Exp(-dt/(target<Scale?.05:.25)));
        return Scale;
    }
}

// Equal-arc handoff. Input is unchanged; K is the handoff and B is a bounded,
// decaying pathway bias allowed by already-announced excess angular error.
public sealed class RaceRecoveryBlend {
    double balance,output;
    bool released;
    public double Bias { get; private set; }
    public bool Blending { get; private set; }
    static double Clamp(double v,double cap){return Math.Max(-cap,Math.Min(cap,v));}
    static double Approach(double v,double target,double dt,double tau){return v+(target-v)*(1-Math.Exp(-dt/tau));}
    public void Reset(){Bias=balance=output=0;Blending=released=false;}

    // Corrective directions: with a clear slip, countersteer opposes the slip;
    // otherwise input must follow the angular error.
    public static bool Corrective(double input,double slip,double yaw,double desired)
    {
        if(double.IsNaN(slip)||double.IsInfinity(slip)||double.IsNaN(yaw)||double.IsInfinity(yaw))return false;
        // At 1.5 degrees of slip or more, only opposing the slip counts.
        if(Math.Abs(slip)>=1.5)return input*slip<0;
        double error=yaw-desired;return Math.Abs(error)>.1&&input*error>0;
    }

    public double Step(double dt,bool active,double input,double correction,double ordinary,double previous,double maxAngle,
        double cap,double slip,double yaw,double desired)
    {
        dt=Math.Max(0,Math.Min(.1,dt));input=Clamp(input,1);
        maxAngle=Math.Max(1,maxAngle);cap=Math.Max(0,Math.Min(1,cap));
        if(active)
        {
            // Balance is stored relative to ordinary steering, so the first output equals the
            // previous one, also when recovery returns during a blend-out.
            if(!Blending||released){ balance=previous-ordinary;Bias=0;Blending=true;released=false; }
            // A shrinking or reversed correction is followed faster than a growing one.
            bool shrinking=Math.Abs(correction)<Math.Abs(balance)||balance*correction<0;
            balance=Approach(balance,correction,dt,shrinking?.015:.03);
            bool sameDirection=Corrective(input,slip,yaw,desired);
            // A bias that no longer points in a corrective direction decays with a 0.04 s time
            // constant.
            bool stale=Math.Abs(Bias)>.0001&&!Corrective(Bias,slip,yaw,desired);
            if(stale)Bias=Approach(Bias,0,dt,.04);
            if(Math.Abs(input)>.02&&sameDirection)
            {
                // The rate is in degrees per second and is divided by the lock to give a fraction.
                // For example, 60 at maxAngle 30 is 2 per second.
                double rate=input*Bias<0?90:60;
                // The bias is bounded to 12 degrees of lock.
                Bias=Clamp(Bias+input*rate/maxAngle*dt,Math.Min(cap,12/maxAngle));
            }
            else if(!stale)Bias=Approach(Bias,0,dt,.12);
            output=Clamp(balance+ordinary+Bias,cap);
        }
        else if(Blending)
        {
            released=true;
            Bias=Approach(Bias,0,dt,.12);output=Approach(output,ordinary,dt,.08);
            if(Math.Abs(output-ordinary)<.002&&Math.Abs(Bias)<.002){Reset();output=ordinary;}
        }
        else output=ordinary;
        return output;
    }
}
