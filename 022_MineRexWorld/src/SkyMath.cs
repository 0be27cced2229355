/*
 * Computes sky tint, exposure, atmosphere, sun size, fog and star opacity from clamped daylight
 * and golden-hour levels, using the same dusk and day weights as the post-processing math. Tint,
 * atmosphere and fog blend from night toward a day value that leans toward dusk by the dusk
 * weight. NightFactor separately gives a night level driven by the lamp thresholds.
 */
using UnityEngine;

namespace MineRex.World
{
    // Чистый расчёт параметров неба, тумана и звёзд по времени суток.
    public static class SkyMath
    {
        public static SkyState Evaluate(DayCycleConfig config, float daylight, float golden)
        {
            daylight = Mathf.Clamp01(daylight);
            golden = Mathf.Clamp01(golden);

            // Example: golden 0.5 and daylight 0.1 give (0.1 + 0.25) × 2 = 0.7, smoothed to 0.784,
            // times 0.5 for a dusk weight of about 0.39.
            float dusk = golden * Smooth(Mathf.Clamp01((daylight + golden * 0.5f) * 2f));
            float day = Smooth(Mathf.Clamp01(daylight * 1.8f));

            Color tint = Color.Lerp(config.SkyNightTint,
                Color.Lerp(config.SkyDayTint, config.SkyDuskTint, dusk), day);
            float exposure = Mathf.Lerp(config.NightExposure, config.DayExposure, Smooth(daylight));
            float atmosphere = Mathf.Lerp(config.NightAtmosphere,
                Mathf.Lerp(config.DayAtmosphere, config.DuskAtmosphere, dusk), day);
            // The sun disc shrinks to zero size at daylight 0.
            float sunSize = config.DaySunSize * Smooth(daylight);
            Color fog = Color.Lerp(config.NightFog,
                Color.Lerp(config.DayFog, config.DuskFog, dusk), day);
            float fogDensity = Mathf.Lerp(config.NightFogDensity,
                Mathf.Lerp(config.DayFogDensity, config.DuskFogDensity, dusk), day);
            // Stars fade in below the config's daylight threshold. With threshold 0.2, daylight
            // 0.05 gives 0.75, and daylight 0.2 or more gives 0. The 0.01 floor avoids dividing by
            // zero.
            float starAlpha = Mathf.Clamp01(
                (config.StarsBelowDaylight - daylight) / Mathf.Max(0.01f, config.StarsBelowDaylight));

            return new SkyState(tint, exposure, atmosphere, sunSize, fog, fogDensity, starAlpha);
        }

        // 0 — светло, 1 — глубокая ночь; пороги задаются включением ламп.
        public static float NightFactor(DayCycleConfig config, float daylight)
        {
            // The start point is kept at least 0.01 above the full-night point, so the range is
            // never empty or reversed. For example, lamps on at 0.3, full at 0.1 and daylight 0.2
            // give 0.5 before smoothing.
            return Smooth(Mathf.InverseLerp(
                Mathf.Max(config.LampsOnBelowDaylight, config.LampsFullBelowDaylight + 0.01f),
                config.LampsFullBelowDaylight,
                Mathf.Clamp01(daylight)));
        }

        private static float Smooth(float t)
        {
            return t * t * (3f - 2f * t);
        }
    }

    public readonly struct SkyState
    {
        public SkyState(Color skyTint, float exposure, float atmosphere, float sunSize,
            Color horizon, float fogDensity, float starAlpha)
        {
            SkyTint = skyTint;
            Exposure = exposure;
            Atmosphere = atmosphere;
            SunSize = sunSize;
            Horizon = horizon;
            FogDensity = fogDensity;
            StarAlpha = starAlpha;
        }

        public Color SkyTint { get; }
        public float Exposure { get; }
        public float Atmosphere { get; }
        public float SunSize { get; }
        public Color Horizon { get; }
        public float FogDensity { get; }
        public float StarAlpha { get; }
    }
}
