/*
 * Defines per-spirit horror modifiers read from JSON and the immutable tuning a session runs with.
 * For combines a spirit's Horror block with a dread level: pressure and hunt scales are multiplied
 * by dread factors, and noise and chase speed pass through. JSON fields that are absent keep their
 * default of 1. A null spirit or Horror block falls back to the dread factors alone.
 */
using Newtonsoft.Json;

namespace MineRex.Activities.Shamans
{
    public sealed class HorrorTraits
    {
        [JsonProperty("trait")]
        public string Trait { get; set; }

        [JsonProperty("chaseSpeedScale")]
        public float ChaseSpeedScale { get; set; } = 1f;

        [JsonProperty("noiseScale")]
        public float NoiseScale { get; set; } = 1f;

        [JsonProperty("pressureScale")]
        public float PressureScale { get; set; } = 1f;

        [JsonProperty("huntScale")]
        public float HuntScale { get; set; } = 1f;

        public const float MinScale = 0.5f;
        public const float MaxScale = 2f;

        public const float MinChase = 0.9f;
        public const float MaxChase = 1.25f;
    }

    public readonly struct HorrorTuning
    {
        public readonly float PressureScale;
        public readonly float NoiseScale;
        public readonly float HuntScale;
        public readonly float ChaseSpeedScale;

        public HorrorTuning(float pressureScale, float noiseScale, float huntScale, float chaseSpeedScale)
        {
            PressureScale = pressureScale;
            NoiseScale = noiseScale;
            HuntScale = huntScale;
            ChaseSpeedScale = chaseSpeedScale;
        }

        /// <summary>
        /// All ones, so a session built with no arguments runs at unscaled rates.
        /// </summary>
        public static HorrorTuning Neutral
        {
            get { return new HorrorTuning(1f, 1f, 1f, 1f); }
        }

        /// <summary>
        /// Dread 1 or less gives 0.85, 2 gives 1, and 3 or more gives 1.2. DreadHunt uses the same
        /// bands with 0.9, 1 and 1.15.
        /// </summary>
        public static float DreadPressure(int dread)
        {
            return dread <= 1 ? 0.85f : (dread < 3 ? 1f : 1.2f);
        }

        public static float DreadHunt(int dread)
        {
            return dread <= 1 ? 0.9f : (dread < 3 ? 1f : 1.15f);
        }

        /// <summary>
        /// Example: a Horror PressureScale of 1.5 and HuntScale of 1 at dread 3 give a pressure
        /// scale of 1.8 and a hunt scale of 1.15.
        /// </summary>
        public static HorrorTuning For(SpiritDefinition spirit, int dread)
        {
            var stat = spirit?.Horror;
            if (stat == null)
            {
                return new HorrorTuning(DreadPressure(dread), 1f, DreadHunt(dread), 1f);
            }

            return new HorrorTuning(
                stat.PressureScale * DreadPressure(dread),
                stat.NoiseScale,
                stat.HuntScale * DreadHunt(dread),
                stat.ChaseSpeedScale);
        }
    }
}
