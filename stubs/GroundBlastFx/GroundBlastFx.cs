// Stand-in for the GroundBlastFx mod: its wind field (a steady wind set by the settings, with
// gusts that vary over time and position) and its renderer settings (effect brightness).
using UnityEngine;

namespace GroundBlastFx.Config
{
    public sealed class RendererSettings { public float EffectBrightness = 1f; }
    public sealed class WindSettings { public float Speed = 4f, HeadingDegrees = 90f, Gust = 0.25f; }
    public static class GeSettings
    {
        public static RendererSettings Renderer = new RendererSettings();
        public static WindSettings Wind = new WindSettings();
    }
}

namespace GroundBlastFx.Core
{
    public static class WindField
    {
        // The horizontal wind at a point near a body: heading and speed from the settings, scaled
        // by a gust factor from smooth noise over time and position.
        public static Vector3 At(CelestialBody body, Vector3 point)
        {
            var wind = Config.GeSettings.Wind;
            if (body == null) return Vector3.zero;
            float gust = 1f + wind.Gust * (2f * Mathf.PerlinNoise(Time.time * 0.3f + point.x * 0.01f, point.z * 0.01f) - 1f);
            return Quaternion.AngleAxis(wind.HeadingDegrees, Vector3.up) * Vector3.forward * (wind.Speed * gust);
        }
    }
}
