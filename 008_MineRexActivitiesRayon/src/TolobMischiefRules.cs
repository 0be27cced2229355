/*
 * Picks participants for tolob mischief from rolls the caller passes in: a delay until the next
 * outbreak, a free index chosen evenly, and an aggressor–victim pair kept within a horizontal
 * range. Both brawl pickers choose the aggressor first. They then block every busy entry, the
 * aggressor himself and anyone farther than range on the XZ plane, and pick the victim from
 * whoever is left. The weighted variant hands both picks to TolobRoleRules.PickWeighted. No
 * randomness is drawn here, so equal inputs always give equal results.
 */
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    public static class TolobMischiefRules
    {
        /// <summary>
        /// The roll is clamped to 0..1 and max is lifted to min when it is smaller, so the result
        /// stays inside the range; min 2, max 6, roll 0.5 gives 4.
        /// </summary>
        public static float NextDelay(float min, float max, float roll) => Mathf.Lerp(min, Mathf.Max(min, max), Mathf.Clamp01(roll));

        public static int PickFree(bool[] busy, float roll)
        {
            var free = 0;
            foreach (var isBusy in busy)
                free += isBusy ? 0 : 1;
            if (free == 0)
                return -1;
            // Rank is the position among free entries only, and Min keeps a roll of 1 from giving
            // rank == free. With busy {true, false, false} and roll 0.6: free is 2, floor(1.2) is
            // 1, so the second free entry, index 2, is chosen.
            var rank = Mathf.Min(free - 1, Mathf.FloorToInt(Mathf.Clamp01(roll) * free));
            for (var index = 0; index < busy.Length; index++)
            {
                // The post-decrement compares before it decreases, so the free entry met while
                // rank is still zero is the one returned.
                if (!busy[index] && rank-- == 0)
                    return index;
            }
            return -1;
        }

        /// <param name="busy">кто уже занят и в пару не годится</param>
        public static bool TryPickBrawl(Vector3[] positions, bool[] busy, float range, float rollAggressor, float rollVictim, out int aggressor, out int victim)
        {
            victim = -1;
            aggressor = PickFree(busy, rollAggressor);
            if (aggressor < 0)
                return false;
            // Positions and busy are read at the same indices, so both arrays are expected to have
            // the same length.
            var blocked = new bool[positions.Length];
            for (var index = 0; index < positions.Length; index++)
            {
                var offset = positions[index] - positions[aggressor];
                // Only x and z count toward the distance, so a height difference never keeps two
                // tolobs apart.
                blocked[index] = busy[index] || index == aggressor || new Vector2(offset.x, offset.z).magnitude > range;
            }
            // Returns false when no one within range is free; the aggressor out value stays set
            // even then.
            victim = PickFree(blocked, rollVictim);
            return victim >= 0;
        }

        /// <summary>
        /// Та же пара, но по весам: горячий чаще лезет, робкого берут чаще — у одного набора свои буяны и свои жертвы.
        /// </summary>
        public static bool TryPickBrawlWeighted(Vector3[] positions, bool[] busy, float range, float[] aggressorWeights, float[] victimWeights,
            float rollAggressor, float rollVictim, out int aggressor, out int victim)
        {
            victim = -1;
            aggressor = TolobRoleRules.PickWeighted(busy, aggressorWeights, rollAggressor);
            if (aggressor < 0)
                return false;
            var blocked = new bool[positions.Length];
            for (var index = 0; index < positions.Length; index++)
            {
                var offset = positions[index] - positions[aggressor];
                blocked[index] = busy[index] || index == aggressor || new Vector2(offset.x, offset.z).magnitude > range;
            }
            victim = TolobRoleRules.PickWeighted(blocked, victimWeights, rollVictim);
            return victim >= 0;
        }

        /// <summary>
        /// Rotates the local offset (side clamped to ±1 times 0.35, 0, distance) by the yaw and
        /// adds it to position; yaw 90, distance 2, side 1 gives position + (2, 0, -0.35).
        /// </summary>
        public static Vector3 SpitSpot(Vector3 position, float yawDegrees, float distance, float side)
        {
            var yaw = Quaternion.Euler(0f, yawDegrees, 0f);
            return position + (yaw * new Vector3(Mathf.Clamp(side, -1f, 1f) * 0.35f, 0f, distance));
        }
    }
}
