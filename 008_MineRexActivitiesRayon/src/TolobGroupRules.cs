using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Чистые решения группового боя толобов.
    /// </summary>
    public static class TolobGroupRules
    {
        /// <summary>Как толоб в кольце отвечает на удар по соседу: драться, помочь или испугаться.</summary>
        public static TolobGroupReaction Decide(float distance, float radius, float fightChance, float cowardice, float rollJoin, float rollFlee)
        {
            if (radius <= 0f || distance > radius)
            {
                return TolobGroupReaction.Ignore;
            }

            // Join chance falls linearly with distance down to half at the edge; e.g. fightChance
            // 0.8 at half the radius gives 0.6.
            float join = Mathf.Clamp01(fightChance) * (1f - 0.5f * Mathf.Clamp01(distance / radius));
            if (rollJoin < join)
            {
                return TolobGroupReaction.Join;
            }

            // Flee is rolled only after joining failed, and with an independent roll.
            return rollFlee < Mathf.Clamp01(cowardice) ? TolobGroupReaction.Flee : TolobGroupReaction.Ignore;
        }

        /// <summary>Идёт ли толоб помочь упавшему: близко и не слишком труслив.</summary>
        public static bool CanHelp(float distance, float radius, float cowardice, float cowardiceLimit)
        {
            // Radius is inclusive and the cowardice limit exclusive.
            return distance <= radius && cowardice < cowardiceLimit;
        }

        /// <summary>
        /// Ближайший к упавшему незанятый толоб — помощник.
        /// </summary>
        public static int PickHelper(float[] distances, bool[] skip)
        {
            int best = -1;
            for (int i = 0; i < distances.Length; i++)
            {
                // Strict less-than keeps the lowest index on ties; returns -1 when every entry is
                // skipped or the array is empty.
                if (!skip[i] && (best < 0 || distances[i] < distances[best]))
                {
                    best = i;
                }
            }

            return best;
        }

        /// <summary>Точка i-го толоба из count вокруг упавшего игрока.</summary>
        public static Vector3 SurroundSpot(Vector3 center, int slot, int count, float radius)
        {
            // Slots are spread evenly round a full circle starting on +X; e.g. slot 1 of 4 is at
            // 90°. A count of zero or less puts everyone at angle 0.
            float angle = ((count <= 0 ? 0f : slot / (float)count) * Mathf.PI) * 2f;
            return center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        }

        /// <summary>Точка рядом с упавшим на стороне помощника — чтобы помогать встав.</summary>
        public static Vector3 HelpSpot(Vector3 downed, Vector3 helper, float distance)
        {
            Vector3 direction = helper - downed;
            direction.y = 0f;
            // When the helper stands on the downed spot, forward is used so normalizing never
            // divides by zero.
            Vector3 side = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
            // The spot keeps the helper's height rather than the downed body's, so a body lying
            // lower does not pull the target down.
            return new Vector3(downed.x, helper.y, downed.z) + side * distance;
        }
    }
}
