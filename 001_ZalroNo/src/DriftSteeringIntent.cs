using System;

// Keeps Drift's wider recovery limit available for a short time (0.45 s)
// after sliding stops, instead of snapping back to ordinary authority.
public sealed class DriftSteeringIntent {
    double remaining;
    public bool Active { get { return remaining > 0; } }
    public void Reset(){remaining=0;}
    public void Step(double dt,int mode,bool sliding)
    {
        if(mode!=3){Reset();return;}
        // Sliding re-arms the full 0.45 s. Each step drains at most 0.1 s, so a long frame cannot
        // cancel the hold at once.
        remaining=sliding?.45:Math.Max(0,remaining-Math.Max(0,Math.Min(.1,dt)));
    }
    public double Limit(int mode,double ordinary,double recovery)
    {
        return mode==3&&Active?Math.Max(ordinary,recovery):ordinary;
    }
}
