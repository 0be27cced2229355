using UnityEngine;

namespace MineRex.Activities.Shamans
{
    // The sanity a shaman carries through the game, as pure functions.

    public static class ShamanSanityRules
    {
        public const float Full = 100f;

        // Sanity drains at a constant rate per minute.
        public static float Drain(float sanity, float deltaTime, float perMinute)
        {
            // perMinute is per minute and deltaTime in seconds, so 12 per minute over 0.5 s drains
            // 0.1.
            return Mathf.Clamp(sanity - perMinute * deltaTime / 60f, 0f, Full);
        }

        // Whoever is within the radius takes a fright, harder the closer they stand.
        // `loss` is the hit at the epicentre; at the radius's edge the hit is half of it.
        public static float Scare(float sanity, float distance, float radius, float loss)
        {
            // Exactly at the radius still counts as inside.
            if (distance > radius) return sanity;

            const float EdgeFactor = 0.5f;
            // With radius 10 and loss 20, a shaman 5 away has factor 0.75 and loses 15; one at the
            // edge loses 10.
            var factor = Mathf.Lerp(1f, EdgeFactor, Mathf.Clamp01(distance / radius));
            return Mathf.Clamp(sanity - loss * factor, 0f, Full);
        }

        // Tea restores sanity, up to full.
        public static float Tea(float sanity, float gain)
        {
            // A negative gain can lower sanity, but never below zero.
            return Mathf.Clamp(sanity + gain, 0f, Full);
        }

        // A shaman at zero sanity is hunted.
        public static bool IsHunted(float sanity)
        {
            // Drain, Scare and Tea clamp at zero, so this only ever matches exactly zero.
            return sanity <= 0f;
        }
    }
}
