/*
 * Maps the horror threat state and listener distances to audio settings: ambient loudness per
 * threat, heartbeat period and loudness, the delay and audible range of roaming cues, and a sting
 * id for threat changes. Every method depends only on its arguments, so callers can query them
 * each frame in any order.
 */
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    public static class HorrorAudioRules
    {
        public const float StepInterval = 0.42f;

        public static float AmbientLevel(HorrorThreat threat)
        {
            return threat switch
            {
                HorrorThreat.Warning => 0.55f,
                HorrorThreat.Hunting => 0.95f,
                HorrorThreat.Recovering => 0.35f,
                _ => 0.22f,
            };
        }

        /// <summary>
        /// A result of 0 means no heartbeat. The lair term applies outside Hunting within 9 units,
        /// and the spirit term during Hunting or Warning within 14. When both apply, the shorter
        /// (faster) period wins. Mathf.Lerp clamps t, so distances of 3 or less give 0.6 and 0.38.
        /// Example: Warning with lair 6 and spirit 8 gives a lair period of 0.875 and a spirit
        /// period of 0.38+0.57*(5/11)≈0.639, so the result is 0.639.
        /// </summary>
        public static float HeartbeatInterval(HorrorThreat threat, float lairDistance, float spiritDistance)
        {
            var lairBeat = 0f;
            if (threat != HorrorThreat.Hunting && lairDistance < 9f)
            {
                lairBeat = Mathf.Lerp(0.6f, 1.15f, (lairDistance - 3f) / 6f);
            }

            if (threat is HorrorThreat.Hunting or HorrorThreat.Warning && spiritDistance < 14f)
            {
                var spiritBeat = Mathf.Lerp(0.38f, 0.95f, (spiritDistance - 3f) / 11f);
                lairBeat = lairBeat <= 0f ? spiritBeat : Mathf.Min(lairBeat, spiritBeat);
            }

            return lairBeat;
        }

        /// <summary>
        /// Closer is louder. A distance of 3 or less gives 1, 14 or more gives 0.35, and 8.5 gives
        /// t=0.5 and so 0.675.
        /// </summary>
        public static float HeartbeatVolume(float distance)
        {
            return Lerp(1f, 0.35f, (distance - 3f) / 11f);
        }

        /// <summary>
        /// random01 is clamped, so the delay stays between 3.5 and 7.5 seconds.
        /// </summary>
        public static float RoamCueDelay(float random01)
        {
            return 3.5f + 4f * Clamp01(random01);
        }

        public static bool RoamAudible(float distance)
        {
            return distance < 24f;
        }

        /// <summary>
        /// 255 means no sting. It is returned both when the threat did not change and when the new
        /// threat is Watching or any unlisted value.
        /// </summary>
        public static byte StingFor(HorrorThreat from, HorrorThreat to)
        {
            if (from == to)
            {
                return 255;
            }

            return to switch
            {
                HorrorThreat.Warning => 11,
                HorrorThreat.Hunting => 12,
                HorrorThreat.Recovering => 13,
                _ => 255,
            };
        }

        private static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
        private static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
    }
}
