/*
 * Holds the tables and pure functions behind the engine voice: family and exhaust names, the eight
 * recording rpms, and the math that maps rpm to a band, a crossfade, a playback pitch and a loop
 * phase, plus cutoff and idle shaping. HybridAudioEnvelope smooths raw rpm, load and gain on each
 * Step and integrates crank cycles, which Phase turns into a loop start position. Inputs pass
 * through Clean, so NaN or infinite values fall back to a default and all others are clamped.
 */
using System;
using System.Text.RegularExpressions;

namespace ZalroNo
{
    // Engine layout families, exhaust presets and the pure math behind the hybrid engine voice.
    public static class HybridAudioCore
    {
        /// <summary>
        /// Labels is offset by one from Families: selection k picks Families[k - 1], and label 0
        /// means automatic.
        /// </summary>
        public static readonly string[] Families = {
            "i3","i4","i5","i6","v6","v8_cross","v8_flat","v10","v12","boxer4","boxer6" };
        public static readonly string[] Labels = {
            "AUTO",              // index 0: infer the family from layout and engine name
            "INLINE 3",
            "INLINE 4",
            "INLINE 5",
            "INLINE 6",
            "V6",
            "V8 CROSS-PLANE",
            "V8 FLAT-PLANE",
            "V10",
            "V12",
            "BOXER 4",
            "BOXER 6" };
        public static readonly string[] ExhaustLabels = {
            "STANDARD", "STRAIGHT PIPE", "QUIET MUFFLER", "SPORT", "DEEP TONE", "RACE" };
        public static readonly string[] ExhaustHelp = {
            "Balanced muffling and volume.",
            "Open, bright exhaust; up to 40% louder.",
            "Quieter, rounded exhaust with stronger muffling.",
            "A little louder and brighter, with controlled edges.",
            "Warmer, darker tone with a rounded upper end.",
            "Open race exhaust with more high-frequency detail."
        };
        /// <summary>
        /// Recording rpm of each bank band, in ascending order; band n blends toward band n + 1.
        /// </summary>
        public static readonly double[] Rpms = { 750, 1250, 2000, 3200, 5000, 7500, 11000, 16000 };

        /// <summary>
        /// Out-of-range exhaust modes fall back to STANDARD (0).
        /// </summary>
        public static int ExhaustIndex(int mode) { return mode < 0 || mode >= ExhaustLabels.Length ? 0 : mode; }
        public static double ExhaustGain(int mode) { return exhaustGain[ExhaustIndex(mode)]; }
        public static double ExhaustFilter(int mode) { return exhaustFilter[ExhaustIndex(mode)]; }
        public static double ExhaustQ(int mode) { return exhaustQ[ExhaustIndex(mode)]; }
        private static readonly double[] exhaustGain = { 1.00, 1.40, 0.70, 1.10, 0.95, 1.20 };
        private static readonly double[] exhaustFilter = { 1.00, 1.80, 0.18, 1.12, 0.30, 1.55 };
        private static readonly double[] exhaustQ = { 0.85, 0.75, 0.70, 0.85, 1.05, 0.75 };
        // Exhaust brightness rises with tone and throttle, scaled by the exhaust
        // preset, engine size and distance from idle.
        public static double ToneCutoff(double tone, double load, int pipe,
            double liters, double idleBlend)
        {
            tone = Clean(tone, 0.55, 0, 1);
            load = Clean(load, 0, 0, 1);
            double engineLiters = Clean(liters, 2, 0.5, 10);
            idleBlend = Clean(idleBlend, 0, 0, 1);
            // Larger engines sound slightly darker than compact ones.
            double sizeFactor = Math.Pow(engineLiters / 2.0, -0.08);
            // Example: tone 0.55, load 0, STANDARD, 2 L and idle blend 0 give 2580 × 0.62 × 0.75 ≈
            // 1200 Hz; the result is clamped to 120-8500 Hz.
            return Clean((600 + 3600 * tone) * (0.62 + 0.38 * load)
                * ExhaustFilter(pipe) * sizeFactor
                * (0.75 + 0.25 * idleBlend), 1500, 120, 8500);
        }

        // 0 at idle with a closed throttle, rising smoothly to 1 as rpm climbs
        // above idle or as throttle is applied.
        public static double IdleBlend(double rpm, double idle, double load)
        {
            double idleRpm = Clean(idle, 900, 500, 5000);
            double engineRpm = Clean(rpm, idleRpm, 300, 24000);
            double clampedLoad = Clean(load, 0, 0, 1);
            // near reaches 1 at 1.9 × idle rpm and over reaches 1 at half throttle; the larger
            // goes through smoothstep, so idle 900 at 1305 rpm gives 0.5.
            double near = Clean((engineRpm / idleRpm - 1.0) / 0.9, 0, 0, 1);
            double over = Math.Min(1.0, clampedLoad * 2.0);
            double c = Math.Max(near, over);
            return c * c * (3.0 - 2.0 * c);
        }
        public static double IdleGain(double rpm, double idle, double load)
        {
            return 0.7 + 0.3 * IdleBlend(rpm, idle, load);
        }

        public static double Clean(double value, double fallback, double lo, double hi)
        {
            // The fallback is returned without being clamped.
            if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
            return Math.Max(lo, Math.Min(hi, value));
        }

        public static string Resolve(string layout, string label, int selection)
        {
            if (selection > 0 && selection <= Families.Length) return Families[selection - 1];
            string text = (layout + " " + label).ToUpperInvariant();
            // Matches BOXER, I, V, B or F, then an optional space or hyphen, then a one- or
            // two-digit count not run into other letters or digits, so "V 8" and "B6" both match.
            Match named = Regex.Match(text, @"(?:^|[^A-Z0-9])(BOXER|I|V|B|F)[ -]?(\d{1,2})(?:[^0-9]|$)");
            if (!named.Success) return "i4";
            string type = named.Groups[1].Value;
            int count = int.Parse(named.Groups[2].Value,
                System.Globalization.CultureInfo.InvariantCulture);
            // Unsupported counts fall back to i4; a V8 always resolves to cross-plane, so
            // flat-plane needs an explicit selection.
            if (type == "B" || type == "F" || type == "BOXER")
                return count == 6 ? "boxer6" : count == 4 ? "boxer4" : "i4";
            if (type == "V")
                return count == 8 ? "v8_cross" : count == 12 ? "v12" :
                    count == 10 ? "v10" : count == 6 ? "v6" : "i4";
            return count == 6 ? "i6" : count == 5 ? "i5" :
                count == 3 ? "i3" : "i4";
        }

        // An explicit size wins. Otherwise infer liters from the engine name
        // (for example "5.8L"); without a match the size defaults to 2 L.
        public static double Displacement(string label, double explicitLiters)
        {
            // NaN is not greater than 0, so it falls through to the name search.
            if (explicitLiters > 0) return Clean(explicitLiters, 2, 0.1, 20);
            Match size = Regex.Match(label ?? "", @"(\d+(?:\.\d+)?)\s*L\b",
                RegexOptions.IgnoreCase);
            double value;
            if (!size.Success || !double.TryParse(size.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value))
                return 2;
            return Clean(value, 2, 0.1, 20);
        }
        public static int Band(double rpm)
        {
            rpm = Clean(rpm, 900, 100, 24000);
            int band = 0;
            while (band < Rpms.Length - 2 && rpm > Rpms[band + 1]) band++;
            return band;
        }
        public static double Blend(double rpm, int band)
        {
            // Linear position between this band's rpm and the next one's, clamped to 0-1.
            return Clean((rpm - Rpms[band]) / (Rpms[band + 1] - Rpms[band]), 0, 0, 1);
        }
        // Recording-speed model: one loop is this many engine cycles.
        public static int Cycles(int index)
        {
            // Index 2 (2000 rpm) gives 13 cycles; index 0 gives 4.875, which rounds to 5.
            return Math.Max(4, (int)Math.Round(0.78 * Rpms[index] / 120.0));
        }
        public static double Pitch(double rpm, int index, int samples, int rate)
        {
            // This is the rpm at which the loop, holding Cycles(index) cycles of 120 / rpm seconds
            // each, plays at its natural speed: 13 cycles in 34398 samples at 44100 Hz is 2000
            // rpm, so 2600 rpm plays at pitch 1.3.
            double recordingHertz = 120.0 * Cycles(index) * rate / Math.Max(1, samples);
            return Clean(rpm / recordingHertz, 1, 0.4, 2.0);
        }
        // 0..1 position within a loop of recorded engine cycles, taken from the
        // integrated crank cycle count.
        public static double Phase(double crankCycles, int index)
        {
            double n = Cycles(index);
            // The double modulo keeps negative cycle counts within 0..1.
            return (crankCycles % n + n) % n / n;
        }
    }

    // Slew and load response separated from the Unity components for tests.
    public sealed class HybridAudioEnvelope
    {
        public double Rpm = 900;
        public double Load;
        public double CrankCycles;
        public double Gain;

        public void Step(double dt, double rpm, double load, bool cut, bool running)
        {
            dt = HybridAudioCore.Clean(dt, 0, 0, 0.1);
            rpm = HybridAudioCore.Clean(rpm, 900, 300, 24000);
            load = HybridAudioCore.Clean(load, 0, 0, 1);
            // Crank cycles advance with the rpm from before this update, at one cycle per two
            // revolutions.
            CrankCycles += Rpm * dt / 120.0;
            // Rpm settles with a 25 ms time constant and load with 35 ms.
            Rpm += (rpm - Rpm) * (1 - Math.Exp(-dt / 0.025));
            Load += (load - Load) * (1 - Math.Exp(-dt / 0.035));
            double target = running ? (cut ? 0.52 : 1.0) : 0.0;
            // Gain drops with 12 ms and rises with 45 ms, so cuts are quick and recoveries soft;
            // cut lowers the target to 0.52.
            Gain += (target - Gain) *
                (1 - Math.Exp(-dt / (target < Gain ? 0.012 : 0.045)));
        }
    }
}
