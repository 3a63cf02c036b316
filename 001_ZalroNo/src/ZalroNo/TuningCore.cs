/*
 * Derives gear ratios from a target top speed and computes a per-wheel drag term for coasting.
 * Ratios sets top gear so the limit rpm matches the top speed through the wheel radius and final
 * drive, then spaces the gears geometrically so first is top times spacing.
 */
using System;

namespace ZalroNo {
public static class TuningCore {
    public static double[] Ratios(int count,double spacing,double topKmh,double limit,double radius,double finalDrive) {
        count=Math.Max(4,Math.Min(6,count));
        spacing=EngineCore.Clamp(spacing,2,6);
        // Converts top speed in km/h to wheel rpm, clamped to 140–420 km/h.
        double top=limit*2*Math.PI*radius*3.6/(60*EngineCore.Clamp(topKmh,140,420)*finalDrive);
        double[] r=new double[count];
        for(int g=0;g<count;g++) r[g]=top*Math.Pow(spacing,1-(double)g/(count-1));
        return r;
    }
    public static double Drag(double wheelRpm,double ratio,double finalDrive,double limit,double idle,double throttle,bool connected,int drivenWheels,double engineScale=1) {
        wheelRpm=Math.Abs(wheelRpm);
        double rolling = 8*EngineCore.Clamp(wheelRpm/30,0,1),ratioAbs=Math.Abs(ratio*finalDrive),rpm=wheelRpm*ratioAbs;
        double throttleCut=EngineCore.Clamp((0.12-throttle)/0.12,0,1);
        // Engine braking grows with rpm but applies only above idle, under 12% throttle and with a
        // driven, connected drivetrain.
        double engine = connected && drivenWheels>0 ? (18+175*Math.Pow(EngineCore.Clamp(rpm/Math.Max(1,limit),0,1),1.6))*EngineCore.Clamp((rpm-idle)/1200,0,1)*throttleCut*EngineCore.Clamp(engineScale,0,4)*ratioAbs*.9/drivenWheels : 0;
        return (rolling+engine)/1000;
    }
}
}
