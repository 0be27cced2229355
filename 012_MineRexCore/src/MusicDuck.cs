using System.Collections.Generic;

namespace MineRex.Core
{
    /// <summary>
    /// Приглушение фоновой музыки. Владельцев может быть несколько (голос, кино и т.п.):
    /// музыка приглушена, пока есть хотя бы один, и один владелец не снимет приглушение,
    /// которое держит другой.
    /// </summary>
    public static class MusicDuck
    {
        /// <summary>
        /// Owners are compared by reference equality (or the owner's own Equals), so the same owner
        /// acquiring twice still needs only one Release.
        /// </summary>
        private static readonly HashSet<object> Owners = new();

        public static bool IsActive => Owners.Count > 0;

        public static void Acquire(object owner)
        {
            // A null owner is ignored, so it can neither activate nor release ducking.
            if (owner != null) Owners.Add(owner);
        }

        public static void Release(object owner)
        {
            if (owner != null) Owners.Remove(owner);
        }

        /// <summary>Смена сцены — владельцы не переживают уничтоженные объекты.</summary>
        public static void Clear()
        {
            Owners.Clear();
        }
    }
}
