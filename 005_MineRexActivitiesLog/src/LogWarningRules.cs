/*
 * Picks the single warning to show from the times left until events and the spin time, and keeps
 * no state of its own. The longer overload checks for a surge first, but only when no reversal
 * warning is due. It then falls through to the shorter overload, which checks reversal and then
 * the shrink window.
 */
using UnityEngine;

namespace MineRex.Activities.Log
{
    /// <summary>
    /// Чистые правила предупреждений «Бревна»: какое предупреждение показывать сейчас.
    /// Разворот важнее ускорения, ускорение — важнее сужения помоста.
    /// </summary>
    public static class LogWarningRules
    {
        public enum Warning
        {
            None,
            Reverse,
            Shrink,
            Surge
        }

        public static Warning Current(
            float timeToReversal, float reverseWarning,
            float timeToSurge, float surgeWarning,
            float spinTime, float shrinkSpeed, float shrinkDelay, float shrinkNotice)
        {
            // For example, a reversal 3 s away with 1.2 s of notice and a surge 0.5 s away with
            // 1.3 s of notice gives Surge; a reversal 1 s away gives Reverse.
            if (timeToReversal > reverseWarning && timeToSurge <= surgeWarning)
                return Warning.Surge;
            return Current(timeToReversal, reverseWarning, spinTime, shrinkSpeed,
                           shrinkDelay, shrinkNotice);
        }

        public static Warning Current(
            float timeToReversal, float reverseWarning,
            float spinTime, float shrinkSpeed, float shrinkDelay, float shrinkNotice)
        {
            if (timeToReversal <= reverseWarning)
                return Warning.Reverse;
            // Shrink shows only during the shrinkNotice seconds right after shrinking begins, and
            // never when shrinkSpeed is zero.
            if (shrinkSpeed > 0f && spinTime >= shrinkDelay && spinTime < shrinkDelay + shrinkNotice)
                return Warning.Shrink;
            return Warning.None;
        }

        /// <summary>
        /// The warning is visible for the first 0.18 s of each 0.3 s cycle and hidden for the last
        /// 0.12 s.
        /// </summary>
        public static bool BlinkHidden(float time) => Mathf.Repeat(time, 0.3f) > 0.18f;
    }
}
