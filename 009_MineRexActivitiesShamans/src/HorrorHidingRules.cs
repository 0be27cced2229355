/*
 * Decides whether a player counts as hidden and how hiding shortens the range at which they are
 * seen and scales down their noise. A player is hidden only while crouching, moving at QuietSpeed
 * or slower, and with at least CoverNeeded of the CoverRays probes blocked.
 */
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    public static class HorrorHidingRules
    {
        public const float HiddenSightRange = 2.2f;
        public const float NoiseScale = 0.25f;
        public const float QuietSpeed = 0.6f;
        public const int CoverRays = 8;
        public const int CoverNeeded = 5;
        public const float CoverReach = 1.1f;

        public static bool IsHidden(bool crouching, float speed, int coveredRays)
        {
            return crouching && speed <= QuietSpeed && coveredRays >= CoverNeeded;
        }

        /// <summary>Yalnızca <paramref name="normal"/> ile karşılaştırarak daraltıyor — asla genişletmiyor.</summary>
        public static float SightRange(bool hidden, float normal)
        {
            return hidden ? Mathf.Min(HiddenSightRange, normal) : normal;
        }

        /// <summary>
        /// Hidden noise is quartered, so 8 becomes 2.
        /// </summary>
        public static float NoiseStrength(bool hidden, float strength)
        {
            return hidden ? strength * NoiseScale : strength;
        }
    }
}
