/*
 * Maps daylight and golden-hour levels, each clamped to 0..1, to post-processing values from a
 * day-cycle config. Bloom and vignette follow daylight alone. Saturation and the colour filter
 * blend from night toward a day value, which itself leans toward a dusk value by the dusk weight.
 * Threshold, scatter and exposure pass through from the config unchanged.
 */
using UnityEngine;

namespace MineRex.World
{
    // Чистый расчёт пост-обработки по времени суток: ночь, день и закат.
    public static class PostFxMath
    {
        public static PostFxState Evaluate(DayCycleConfig config, float daylight, float golden)
        {
            daylight = Mathf.Clamp01(daylight);
            golden = Mathf.Clamp01(golden);

            // Dusk is zero without golden and grows as daylight rises to 0.5; with golden=1 and
            // daylight=0 it is already at full strength 1.
            float dusk = golden * Smooth(Mathf.Clamp01((daylight + golden * 0.5f) * 2f));
            // Reaches 1 once daylight is about 0.556; for example, daylight 0.3 scales to 0.54 and
            // smooths to about 0.56.
            float day = Smooth(Mathf.Clamp01(daylight * 1.8f));

            float bloom = Mathf.Lerp(config.BloomNight, config.BloomDay, Smooth(daylight));
            float vignette = Mathf.Lerp(config.VignetteNight, config.VignetteDay, Smooth(daylight));
            // With day 1 and dusk 0 the result is the day value, with day 0 it is the night value
            // whatever dusk is.
            float saturation = Mathf.Lerp(config.SaturationNight,
                Mathf.Lerp(config.SaturationDay, config.SaturationDusk, dusk), day);
            Color filter = Color.Lerp(config.FilterNight,
                Color.Lerp(config.FilterDay, config.FilterDusk, dusk), day);

            return new PostFxState(
                config.BloomThreshold, bloom, config.BloomScatter,
                vignette, saturation, filter, config.PostExposure);
        }

        /// <summary>
        /// Smoothstep: 0, 0.5 and 1 map to themselves, with zero slope at both ends.
        /// </summary>
        private static float Smooth(float t)
        {
            return t * t * (3f - 2f * t);
        }
    }

    public readonly struct PostFxState
    {
        public PostFxState(float bloomThreshold, float bloomIntensity, float bloomScatter,
            float vignette, float saturation, Color colorFilter, float exposure)
        {
            BloomThreshold = bloomThreshold;
            BloomIntensity = bloomIntensity;
            BloomScatter = bloomScatter;
            Vignette = vignette;
            Saturation = saturation;
            ColorFilter = colorFilter;
            Exposure = exposure;
        }

        public float BloomThreshold { get; }
        public float BloomIntensity { get; }
        public float BloomScatter { get; }
        public float Vignette { get; }
        public float Saturation { get; }
        public Color ColorFilter { get; }
        public float Exposure { get; }
    }
}
