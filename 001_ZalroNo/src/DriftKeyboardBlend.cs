using System;

// Blends keyboard steering into Drift's correction while drifting, using
// time-based rates so the result does not depend on the frame rate, and
// hands back to ordinary steering smoothly afterwards.
public sealed class DriftKeyboardBlend {
    public double Bias { get; private set; }
    public double Output { get; private set; }
    public bool Blending { get; private set; }
    double balance;

    static double Approach(double current,double target,double dt,double seconds) {
        // When dt equals seconds, about 63 percent of the gap closes. Two half steps give the same
        // result as one full step.
        return current + (target - current) * (1 - Math.Exp(-dt / seconds));
    }
    static double Clamp(double x,double cap){ return Math.Max(-cap,Math.Min(cap,x)); }

    public void Reset(){ Bias=Output=balance=0; Blending=false; }

    // Symmetric bias bound: a larger share of the cap at low speed, never
    // below the keyboard extra.
    public static double BiasLimit(double cap,double keyboardExtra,double speed){
        double speedBlend = double.IsNaN(speed) || double.IsInfinity(speed)
            ? 0 : 1 - Math.Max(0, Math.Min(1, (Math.Abs(speed) - 8) / 17));
        // For example, cap 0.8 gives 0.44 at speed 8 or below and 0.28 at speed 25 or above.
        return Math.Max(keyboardExtra, cap * (.35 + .2 * speedBlend));
    }

    // cap = total fraction of the original locked angle deliberately deviated
    // from the corrected wheel angle.
    public double Step(double dt,bool drifting,double input,double correction,double cap,
        double ordinary,double previous,double keyboardExtra=0,double speed=25)
    {
        dt=Math.Max(0,Math.Min(.1,dt));cap=Math.Max(0,Math.Min(1,cap));
        input=Clamp(input,1);keyboardExtra=Math.Max(0,Math.Min(1,keyboardExtra));
        double maxBias=BiasLimit(cap,keyboardExtra,speed);
        double decay=keyboardExtra>0?.32:.26,maxOutput=Math.Min(1,cap+keyboardExtra);

        if(drifting)
        {
            if(!Blending)
            {
                // Blending starts from the previous output, so entering a drift causes no jump.
                balance=Clamp(previous,cap);Bias=0;Blending=true;
            }
            balance=Approach(balance,Clamp(correction,cap),dt,.08);
            if(Math.Abs(input)>.02)
            {
                // A bias being reversed moves at 1.4 × cap per second; one being extended moves at
                // 0.9 × cap.
                double rate=input*Bias<0?1.4:.9;
                Bias=Clamp(Bias+input*cap*rate*dt,maxBias);
            }
            else Bias=Approach(Bias,0,dt,decay);
            Bias=Clamp(Bias,maxBias);
            // Keeps balance + Bias within ±maxOutput, so the final clamp does not hide bias
            // windup.
            Bias=Math.Max(-maxOutput-balance,Math.Min(maxOutput-balance,Bias));
            Output=Clamp(balance+Bias,maxOutput);
        }
        else if(Blending)
        {
            Bias=Approach(Bias,0,dt,decay);
            Output=Approach(Output,ordinary,dt,.12);
            balance=Output-Bias;
            // Below 0.002 on both values, the state resets and the output snaps exactly to
            // ordinary steering.
            if(Math.Abs(Output-ordinary)<.002&&Math.Abs(Bias)<.002){Reset();Output=ordinary;}
        }
        else Output=ordinary;
        return Output;
    }
}
