/*
 * Stateless helpers that turn suspension travel, spring and mode values into damping, anti-roll
 * and ride-height figures, and that turn slip, yaw and roll into driver-aid brake and power
 * factors. In DriverAidsCore, mode 3 zeroes the rear service brake, leaves traction and roll power
 * at full and disables yaw braking, and traction braking is active only in modes 0 and 1.
 */
using System;

public static class SuspensionCore {
    public static double Clamp(double x,double lo,double hi) { return Math.Max(lo,Math.Min(hi,x)); }
    // velocity>=0 is bump/compression; velocity<0 rebound.
    // High-speed values apply from 0.05 to 0.25 m/s after smoothstep interpolation.
    public static double Damper(double spring,double mass,double velocity,double bump,double rebound,double highBump,double highRebound) {
        // Example: velocity 0.15 gives t=0.5, and smoothstep keeps 0.5, so the ratio lands halfway
        // between the low-speed and high-speed values.
        double t=Clamp((Math.Abs(velocity)-.05)/.2,0,1);
        t=t*t*(3-2*t);
        double low=velocity>=0 ? bump : rebound;
        double high=velocity>=0 ? highBump : highRebound;
        // 2√(k·m) is the critical damping coefficient, scaled here by the blended ratio; the .001
        // floor keeps the square root real when spring or mass is zero or negative.
        return 2*Math.Sqrt(Math.Max(.001,spring*mass))*(low+(high-low)*t);
    }
    public static double BarCapacity(double leftSpring,double rightSpring,double travel) {
        // The softer spring sets the limit, so a zero or negative spring or travel yields no bar
        // force.
        return Math.Max(0,Math.Min(leftSpring,rightSpring))*Math.Max(0,travel)*.25;
    }
    public static double CoupledBar(double leftDepth,double rightDepth,double rate,double leftSpring,double rightSpring,double travel) {
        double force=BarCapacity(leftSpring,rightSpring,travel);
        // Example: depths 0.1 and 0.02 at rate 100 give 8, well inside a 1500 cap from 30000
        // springs and 0.2 travel.
        return Clamp((Clamp(leftDepth,0,travel)-Clamp(rightDepth,0,travel))*Clamp(rate,0,120),-force,force);
    }
    public static double Anchor(double travel,double heightMm) {
        // Example: 20 mm height with 0.2 travel gives 0.06/0.2=0.3.
        return Clamp((.040+heightMm*.001)/travel,.05,.95);
    }
    public static double ReferenceOffset(double heightMm,double staticLoad,double spring) {
        return heightMm*.001+staticLoad/spring+.016-.04;
    }
}
public static class DriverAidsCore {
    public static double ServiceBrake(double pressure,int mode,bool front) {
        return mode==3 && !front ? 0 : Math.Max(0,Math.Min(1,pressure));
    }
    public static double Traction(double slip,bool grounded) {
        // Example: slip 0.2 gives 1-0.14·3.5=0.51; airborne wheels get zero.
        return !grounded ? 0 : Math.Max(.02,Math.Min(1,1-Math.Max(0,slip-.06)*3.5));
    }
    public static double Traction(double slip,bool grounded,int mode) {
        if(mode==3) return 1;
        // Unlike the two-argument overload, an airborne wheel keeps the mode's minimum instead of
        // zero.
        double minimum=mode==2?.7:(mode==1?.45:.35);
        if(!grounded) return minimum;
        double slackLimit=mode==2?.16:(mode==1?.10:.075);
        double reduction=mode==2?1.2:2.5;
        // Example, mode 0 with slip 0.2: 1-(0.2-0.075)·2.5=0.6875.
        return Math.Max(minimum,Math.Min(1,1-Math.Max(0,slip-slackLimit)*reduction));
    }
    public static double RollPower(double roll,int mode) {
        // Roll beyond 12 starts cutting power, reaching the full cut of 30%, 22% or 10% at 27.
        return mode==3 ? 1 : 1-SuspensionCore.Clamp((Math.Abs(roll)-12)/15,0,1)*(mode==2?.1:(mode==1?.22:.3));
    }
    public static double ExcessYaw(double yaw,double desired) {
        // When yaw and desired share a sign, rotation up to the desired amount is allowed; when
        // they oppose, none is.
        double dry=yaw*desired<0?0:Math.Abs(desired);
        // Example: yaw 0.5 with desired 0.3 gives 0.08, but with desired -0.3 it gives 0.38.
        return Math.Sign(yaw)*Math.Max(0,Math.Abs(yaw)-dry-.12);
    }
    // Front-corner braking against yaw over-rotation.
    public static double YawBrake(double error,double side,bool front,int mode) {
        if(!front || mode==3 || error*side>=0) return 0;
        return Math.Min(mode==2 ? .04 : (mode==1 ? .08 : .12),Math.Abs(error)*.22);
    }
    public static double TractionBrake(double road,double tread,bool grounded,int mode) {
        if(!grounded || mode>=2) return 0;
        // Tread must outrun road speed by at least 0.2, or by 3% (mode 0) or 5% (mode 1) of road
        // speed.
        double excess=Math.Abs(tread)-Math.Abs(road)-Math.Max(.2,Math.Abs(road)*(mode==0?.03:.05));
        return Math.Max(0,Math.Min(mode==0?.12:.08,excess*.04));
    }
}
