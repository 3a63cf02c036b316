using System;
using UnityEngine;

// Targeted turning-ceiling behavior for imported Drive/Advanced
// at extreme speed. Kept deliberately pure and independent of Unity's wheel
// implementation so its transfer function can be tested directly.
public static class ExtremeSpeedGovernor {
    static double Clamp(double v,double lo,double hi){return Math.Max(lo,Math.Min(hi,v));}

    /// <summary>
    /// This applies only to imported vehicles in modes 1 and 2, outside intentional slides, with
    /// positive assist.
    /// </summary>
    public static bool Applies(bool imported,int mode,bool intentional,double assist)
    {
        if(!imported||(mode!=1&&mode!=2)||intentional||assist<=0)return false;
        return true;
    }

    public static double Weight(double speed)
    {
        if(double.IsNaN(speed)||double.IsInfinity(speed))return 0;
        // This is a smoothstep from speed 65 to 80. For example, 72.5 gives 0.5.
        double t=Clamp((speed-65)/15,0,1);
        return t*t*(3-2*t);
    }

    public static double VectorOffset(double source,double speed)
    {
        // Sources above 0.03 are pulled toward 0.03 by the weight. Sources at or below 0.03 are
        // unchanged.
        return source+(Math.Min(source,.03)-source)*Weight(speed);
    }

    // Fraction of the vehicle's already-configured lock whose turn stays
    // within the given grip budget.
    public static double Limit(double speed,double maxAngle,double wheelbase,double gravity,double budget)
    {
        // Checking the sum catches a non-finite value in any argument with one test.
        if(double.IsNaN(speed+maxAngle+wheelbase+gravity+budget)||double.IsInfinity(speed+maxAngle+wheelbase+gravity+budget))return 0;
        double ideal=Math.Atan(Math.Max(.15,budget)*Math.Max(.1,gravity)*Math.Max(1,wheelbase)
            /Math.Max(1,speed*speed));
        return Clamp(ideal/(Math.Max(1,maxAngle)*Math.PI/180),.003,1);
    }

    // Blends the driver's clamped command with a bounded correction of excess
    // yaw, led by an opposing yaw-rate term, in proportion to the speed weight.
    public static double Command(double previousPath,double driver,double speed,double maxAngle,
        double wheelbase,double turnLimit,double yaw,double desired,double yawRate,double assist)
    {
        // Below speed 65 the previous path is returned before any input is validated.
        double w=Weight(speed);if(w<=0)return previousPath;
        if(double.IsNaN(driver+maxAngle+wheelbase+turnLimit+yaw+desired+assist)||double.IsInfinity(driver+maxAngle+wheelbase+turnLimit+yaw+desired+assist))return 0;
        double limit=Clamp(turnLimit,.003,1);
        double error=yaw-desired;
        bool overshot=Math.Abs(yaw)>Math.Abs(desired)+.08||(yaw*desired<0&&Math.Abs(yaw)>.08);
        if(!overshot)error=0;
        if(!double.IsNaN(yawRate)&&!double.IsInfinity(yawRate)&&error*yawRate<0)
        {
            // The opposing rate leads by 0.08 s, and the error never crosses zero.
            double adjusted=error+Clamp(yawRate,-20,20)*.08;
            error=adjusted*error>0?adjusted:0;
        }
        double yawError=error*Math.Min(.06,.35*Math.Max(1,wheelbase)/Math.Max(1,speed))
            /(Math.Max(1,maxAngle)*Math.PI/180)*Clamp(assist,0,1);
        // The correction is at most half the limit, and the total path at most 1.5 times the
        // limit.
        yawError=Clamp(yawError,-.5*limit,.5*limit);
        double desiredPath=Clamp(Clamp(driver,-limit,limit)+yawError,-1.5*limit,1.5*limit);
        return previousPath+(desiredPath-previousPath)*w;
    }
}
