namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Решение схватки хуреша: чистые правила, без контекста сервера.
    /// Фол (или выход за круг) обоих одновременно решает запас по кругу.
    /// </summary>
    public static class KhureshRules
    {
        /// <returns>0 победил борец A, 1 победил борец B, -1 схватка ещё идёт</returns>
        public static int Decide(bool fellA, bool outA, float distanceA,
                                 bool fellB, bool outB, float distanceB, bool timeUp)
        {
            // A fall or a ring-out counts as a loss. If only one side lost, the other wins
            // outright.
            bool lostA = fellA || outA;
            bool lostB = fellB || outB;
            if (lostA && !lostB) { return 1; }
            if (lostB && !lostA) { return 0; }
            // When both lose in the same tick, or time runs out, the one nearer the centre wins.
            // Equal distance goes to A.
            if (lostA || timeUp) { return distanceA <= distanceB ? 0 : 1; }
            return -1;
        }
    }
}
