/*
 * Maps a light name and vehicle state to 1 (lit) or 0 (dark); unknown names give 0.
 */
using System;

namespace ZalroNo
{
    public static class LightingCore
    {
        public static double Signal(
            string name, bool headlights, bool high, bool brake, bool reverse,
            int indicator, double time, bool ignition)
        {
            // 0.8 s blink period, lit for the first 0.44 s of each cycle.
            bool blink = time - Math.Floor(time / 0.8) * 0.8 < 0.44;
            switch (name)
            {
                case "lowbeam": case "lowhighbeam":
                case "running": case "runninglights":
                    return headlights ? 1 : 0;
                case "highbeam":
                    return headlights && high ? 1 : 0;
                case "brake": case "brakelights":
                    return brake ? 1 : 0;
                case "reverse":
                    return reverse ? 1 : 0;
                // Indicator 1 lights only the left signal, 2 only the right, and 3 lights both
                // plus hazard.
                case "signal_L":
                    return blink && (indicator == 1 || indicator == 3) ? 1 : 0;
                case "signal_R":
                    return blink && (indicator == 2 || indicator == 3) ? 1 : 0;
                case "hazard":
                    return blink && indicator == 3 ? 1 : 0;
                case "ignitionLevel":
                    return ignition ? 1 : 0;
                default:
                    return 0;
            }
        }
    }
}
