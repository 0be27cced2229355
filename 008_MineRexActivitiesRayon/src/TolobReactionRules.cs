using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Реакции зрителей на то, что толоб упал. Чистое ядро без сцены и пиров, ролл приходит числом с сервера.
    /// </summary>
    public static class TolobReactionRules
    {
        private const float GoldenAngle = 137.5f;

        /// <summary>
        /// Traits move the base chance by up to 0.2 either way; e.g. base 0.3, chatty 1 gives 0.5.
        /// </summary>
        public static float DanceChance(float baseChance, TolobTraits traits) =>
            Mathf.Clamp01(baseChance + (traits.Chatty - 0.5f) * 0.4f);

        public static float LaughChance(float baseChance, TolobTraits traits) =>
            Mathf.Clamp01(baseChance + (0.5f - traits.Cowardice) * 0.4f);

        /// <summary>
        /// True only when the fall counter grew, so a reset counter is not a fall.
        /// </summary>
        public static bool HasFallen(int previousFalls, int falls) => falls > previousFalls;

        /// <summary>Кто смеётся над упавшим: в радиусе, не пропущен и прошёл по шансу; ближние первыми. Не больше max.</summary>
        public static List<int> PickLaughers(float[] distances, bool[] skip, float[] chances, float[] rolls, float radius, int max)
        {
            var laughers = new List<int>();
            for (var index = 0; index < distances.Length; index++)
            {
                if (!skip[index] && distances[index] <= radius && rolls[index] < chances[index])
                    laughers.Add(index);
            }
            // Filtered first, sorted after, so the cut keeps the nearest ones.
            laughers.Sort((a, b) => distances[a].CompareTo(distances[b]));
            if (laughers.Count > max)
                laughers.RemoveRange(max, laughers.Count - max);
            return laughers;
        }

        /// <summary>
        /// Кружат не вплотную, а по ободу: иначе стадо лезет в одну точку под ноги.
        /// </summary>
        public static Vector3 RingSpot(Vector3 center, int index, float minRadius, float maxRadius)
        {
            var angle = index * GoldenAngle * Mathf.Deg2Rad;
            // Radius also spreads by index; a max below min gives a fixed min radius.
            var distance = Mathf.Lerp(minRadius, Mathf.Max(minRadius, maxRadius), Mathf.Repeat(index * 0.618f, 1f));
            return center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
        }

        public static int DanceActivity(float roll) => roll < 0.65f ? 13 : 12;
    }
}
