/*
 * Keeps one static list of live NPC targets for the whole game. Register ignores null and
 * duplicates, Unregister of an absent target does nothing, and Clear empties the list. Targets
 * exposes that same list read-only.
 */
using System.Collections.Generic;

namespace MineRex.Interaction
{
    /// <summary>
    /// Реестр живых NPC, среди которых ищутся цели. NPC регистрируют себя сами.
    /// </summary>
    public static class NpcRegistry
    {
        private static readonly List<INpcTarget> Live = new();

        public static IReadOnlyList<INpcTarget> Targets => Live;

        public static void Register(INpcTarget target)
        {
            if (target != null && !Live.Contains(target))
                Live.Add(target);
        }

        public static void Unregister(INpcTarget target)
        {
            Live.Remove(target);
        }

        public static void Clear()
        {
            Live.Clear();
        }
    }
}
