/*
 * Produces pop sample data and afterfire gain. Samples renders a seeded, normalized noise burst at
 * 22050 Hz, and TuneGain maps a tune number to a level. FlamePlumeCore turns throttle, rpm and
 * shift input into a smoothed flame intensity on each Step.
 */
using System;
using UnityEngine;
using ZalroNo;

namespace ZalroNo
{
    // Seeded afterfire pop synthesis: filtered noise burst with decaying
    // reflections, soft clipping and peak normalization.
    public static class AfterfireSoundCore
    {
        public const int Rate = 22050;
        public static float[] Samples(bool bang, int variation)
        {
            // A bang lasts 0.32 s (7056 samples), otherwise 0.16 s (3528); the seed depends only
            // on bang and variation, so equal inputs give identical samples.
            int count = (int)(Rate * (bang ? .32 : .16));
            float[] sample = new float[count];
            double[] body = new double[count];
            System.Random random = new System.Random((bang ? 7429 : 3951) + variation * 193);
            double n1 = 0, n2 = 0, low = 0, peak = 0;
            // Reflection spacing varies with variation % 3: variation 1 gives (int)(22050 ×
            // 0.0052) = 114 samples.
            int echo = (int)(Rate * (.0045 + .0007 * (variation % 3)));
            for (int i = 0; i < count; i++)
            {
                double t = i / (double)Rate;
                double raw = random.NextDouble() * 2 - 1;
                // Two one-pole low-passes of the same noise, one brighter and one duller, are
                // mixed and decay over 28 ms or 12 ms.
                n1 += (.24 * (raw - n1));
                n2 += (.055 * (raw - n2));
                body[i] = (.72 * n1 + .46 * n2) * Math.Exp(-t / (bang ? .028 : .012));
                double s = body[i];
                for (int j = 1; j <= 4; j++)
                { int p = i - echo * j; if (p >= 0) s += body[p] * Math.Pow(-.48, j); }
                // Subtracting the slow running average removes low-frequency drift before the tanh
                // soft clip.
                low += .012 * (s - low);
                s = Math.Tanh((s - low) * (bang ? 3.3 : 2.5));
                // Fades in over 0.6 ms and out over the final 264.6 samples (12 ms), so the burst
                // starts and ends without clicks.
                double attack = Math.Min(1, t / .0006), release = Math.Min(1, (count - 1 - i) / 264.6);
                sample[i] = (float)(s * attack * release); peak = Math.Max(peak, Math.Abs(sample[i]));
            }
            // Normalizes the peak to 0.52 or 0.42; the 0.001 floor avoids dividing by zero on
            // silent output.
            double gain = (bang ? .52 : .42) / Math.Max(.001, peak);
            for (int i = 0; i < count; i++) sample[i] *= (float)gain;
            return sample;
        }

        public static double TuneGain(int tune)
        {
            // Tune 1 gives 0.65, tune 2 gives 0.05, and any other value gives 0.75.
            return tune == 1 ? .65 : tune == 2 ? .05 : .75;
        }
    }

    // Exhaust flame intensity, active only for tune 2: strong under high-rpm
    // throttle, with a short tail after lift-off or a shift.
    // This core is deliberately Unity-free so boundary behavior is unit tested.
    public sealed class FlamePlumeCore
    {
        private double intensity, tail, previousThrottle;
        public double Step(double dt, bool running, int tune, double throttle,
            double rpm, bool shifting, double amount, double duration)
        {
            dt = Clean(dt, 0, 0, .1);
            throttle = Clean(throttle, 0, 0, 1);
            rpm = Clean(rpm, 0, 0, 30000);
            amount = Clean(amount, 0, 0, 3);
            duration = Clean(duration, 1, 0.5, 3);
            // Being off, on another tune or at zero amount clears intensity and tail, so nothing
            // lingers into the next active period.
            if (!running || tune != 2 || amount == 0) { intensity = tail = 0; previousThrottle = throttle; return 0; }
            tail = Math.Max(0, tail - dt);
            // Lifting off from above 0.4 to below 0.15 throttle over 3000 rpm starts a tail of
            // 0.65 × duration.
            if (previousThrottle > .4 && throttle < .15 && rpm > 3000) tail = .65 * duration;
            if (shifting && rpm > 3000) tail = Math.Max(tail, .2 * duration);
            previousThrottle = throttle;
            // At 5000 rpm, full throttle and amount 1 the target is 1.0; during a tail it is 0.75,
            // fading out over the last 0.2 s.
            double target = rpm > 2800 && throttle > .45 ? (.45 + .55 * throttle) * Math.Min(1, amount) :
                rpm > 2200 && tail > 0 ? .75 * Math.Min(1, amount) * Math.Min(1, tail / .2) : 0;
            // Rises with a 0.08 s and falls with a 0.18 s response; the ratio is capped at 1, so a
            // large dt lands on the target.
            intensity += (target - intensity) * Math.Min(1, dt / (target > intensity ? .08 : .18));
            return intensity < .001 ? 0 : intensity;
        }
        private static double Clean(double x, double fallback, double lo, double hi)
        { return double.IsNaN(x) || double.IsInfinity(x) ? fallback : Math.Max(lo, Math.Min(hi, x)); }
    }
}
