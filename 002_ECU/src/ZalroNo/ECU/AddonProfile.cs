/*
 * Turns a two-value driving profile into driver-aid settings and runs two per-frame controllers on
 * it. AddonProfile clamps the profile and derives a mode, a slip tolerance and brake calls into
 * DriverAidsCore. AddonPitchGuard eases Scale down while nose-down pitch under braking triggers
 * it. AddonSteering limits and smooths raw steering, feeds the expected yaw to an observer and
 * adds a yaw correction. Its Step resets state and passes input through when its preconditions
 * fail.
 */
using System;
namespace ZalroNo.ECU {
 public static class AddonProfile {
  public const double NormalSlipDegrees=5;
  /// <summary>
  /// Any profile ends up as 0 or 1; for example, 5 becomes 1 and -3 becomes 0.
  /// </summary>
  public static int Normalize(int profile){return Math.Max(0,Math.Min(1,profile));}
  public static int Mode(int profile){return Normalize(profile)==1?2:0;}
  public static double Tolerance(int profile){return Normalize(profile)==1?NormalSlipDegrees:4;}
  public static double YawBrake(int profile,double error,double side,bool front){return DriverAidsCore.YawBrake(error,side,front,Mode(profile));}
  public static double TractionBrake(int profile,double road,double tread,bool grounded){return DriverAidsCore.TractionBrake(road,tread,grounded,Normalize(profile)==0?0:1);}
 }
 public sealed class AddonPitchGuard {
  public bool Triggered{get;private set;}
  double hold;
  public double Scale=1;
  public void Reset(){Scale=1;hold=0;Triggered=false;}
  public double Step(double dt,int profile,double brake,double speed,double noseDownDegrees,double noseDownRate,double rearFraction,double baselineRearFraction,bool rearFullyUnloaded,bool frontContact){
   profile=AddonProfile.Normalize(profile); dt=EcuCore.Clean(dt,0,0,0.1); brake=EcuCore.Clean(brake,0,0,1);
   // Under 2% brake, under speed 2, without front contact or with NaN inputs, the guard resets and
   // returns Scale 1.
   if(brake<0.02||speed<2||!frontContact||double.IsNaN(noseDownDegrees+noseDownRate+rearFraction)){Reset(); return Scale;}
   // This is rear load relative to baseline: a rear fraction of 0.3 over a baseline of 0.5 gives
   // 0.6, which is under the 0.65 threshold.
   var frac=EcuCore.Clean(rearFraction,1,0,1)/Math.Max(0.05,EcuCore.Clean(baselineRearFraction,0.5,0.05,0.95));
   bool pitch=noseDownDegrees>3||noseDownRate>0.08;
   // Normal triggers only on a fully unloaded rear with strong pitch; Unstable also triggers on
   // rear unloading with mild pitch, or on deep and fast pitch.
   bool trigger=profile==1?rearFullyUnloaded&&pitch:(frac<0.65&&(noseDownDegrees>1.5||noseDownRate>0.04)||noseDownDegrees>2&&noseDownRate>0.18||rearFullyUnloaded&&pitch);
   Triggered=trigger;
   // Easing stays on for 0.12 s (Normal) or 0.20 s (Unstable) after the trigger clears.
   if(trigger) hold=profile==1?0.12:0.20; else hold=Math.Max(0,hold-dt);
   double target=1;
   if(hold>0){
    // A nose-down of 5.5° gives (5.5-1.5)/8=0.5, and a rate of 0.35 also gives 0.5.
    double severity=Math.Max(EcuCore.Clean((noseDownDegrees-1.5)/8,0,0,1),EcuCore.Clean(noseDownRate/0.7,0,0,1));
    // The Normal target stays between 0.60 and 0.72, while the Unstable target can fall to 0.12.
    target=profile==1?0.72-0.12*severity:Math.Max(0.12,0.6-0.48*Math.Max(severity,1-frac));
   }
   // The time constant is 0.025 s when falling and 0.4 s when rising, so easing applies fast and
   // releases slowly.
   Scale+=(target-Scale)*(1-Math.Exp(-dt/(target<Scale?0.025:0.4)));
   return Scale;
  }
 }
 public sealed class AddonSteering {
  public double Limit=1,YawError,Correction;
  double driver,output;
  readonly StabilityObserver observer=new StabilityObserver();
  readonly RaceRecoveryBlend race=new RaceRecoveryBlend();
  public void Reset(){driver=output=YawError=Correction=0;Limit=1;observer.Reset();race.Reset();}
  public double Step(double dt,int profile,bool adaptive,bool yawAid,double strength,double raw,double speed,double angle,double wheelbase,double gravity,double slip,double yaw,double roll,double unloading,double budget,bool grounded){
   profile=AddonProfile.Normalize(profile); dt=EcuCore.Clean(dt,0,0,0.1); raw=EcuCore.Clean(raw,0,-1,1); strength=EcuCore.Clean(strength,1,0,1);
   int mode=AddonProfile.Mode(profile); double tol=AddonProfile.Tolerance(profile);
   // Off the ground, under speed 4, at zero strength, with both aids off or with non-finite
   // inputs, raw steering passes through.
   if(!grounded||speed<4||strength<=0||!adaptive&&!yawAid||double.IsNaN(speed+slip+yaw+angle)||double.IsInfinity(speed+slip+yaw+angle)){Reset(); driver=output=raw; return raw;}
   double frictionMargin=EcuCore.Clean(budget,.65,.05,2)/(mode>=2?.95:.48);
   // The Normal profile ignores slip within ±5°.
   var observed=profile==1&&Math.Abs(slip)<=AddonProfile.NormalSlipDegrees?0:slip;
   var unlimited=KDACore.Evaluate(mode,strength,tol,speed,raw,angle,wheelbase,gravity,observed,yaw,roll,unloading,true,false,frictionMargin,50,0,double.NaN,0,0);
   // This is the steer angle where speed²·tan/wheelbase equals budget·gravity, as a fraction of
   // full lock; budget 1, gravity 9.81, wheelbase 2.5, speed 20 and angle 30° give about 0.117.
   double budgetLimit=Math.Atan(EcuCore.Clean(budget,.65,.05,2)*Math.Max(.1,gravity)*Math.Max(.2,wheelbase)/(speed*speed))/Math.Max(.001,angle*Math.PI/180);
   // At strength 0.5, Limit moves halfway from 1 toward the budget fraction.
   Limit=adaptive?Math.Min(unlimited.Limit,1-strength*(1-Math.Min(1,budgetLimit))):1;
   double limited=Math.Max(-Limit,Math.Min(Limit,raw));
   driver+=(limited-driver)*(1-Math.Exp(-dt/KDACore.SteeringTau(driver,limited,0.16,mode)));
   // This is the kinematic yaw rate expected from the smoothed steering, with its sign negated.
   double speedYaw=-(driver*Math.Tan(angle*Math.PI/180))*speed/Math.Max(0.2,wheelbase);
   observer.Step(dt,slip,yaw,speedYaw,tol);
   var observedOutput=profile==1&&Math.Abs(slip)<=AddonProfile.NormalSlipDegrees?0:observer.Slip;
   var driven=KDACore.Evaluate(mode,strength,tol,speed,driver,angle,wheelbase,gravity,observedOutput,observer.Yaw,roll,unloading,true,false,frictionMargin,50,observedOutput==0?0:observer.SlipRate,yaw,observer.YawRate,0);
   Correction=yawAid&&observer.Active?driven.Correction:0;
   YawError=yawAid?DriverAidsCore.ExcessYaw(observer.Yaw,speedYaw):0;
   // An active yaw aid can widen the clamp but never narrows it below Limit.
   double recoveryLimit=yawAid&&observer.Active?Math.Max(Limit,driven.RecoveryLimit):Limit;
   double clamped=Math.Max(-recoveryLimit,Math.Min(recoveryLimit,driver+Correction));
   if(profile==1&&yawAid) output=race.Step(dt,observer.Active,raw,Correction,driver,output,angle,recoveryLimit,slip,yaw,speedYaw);
   else {race.Reset(); output=clamped;}
   return Math.Max(-1,Math.Min(1,output));
  }
 }
}
