/*
 * Decides when a delivery run is finished and turns its result into a rounded team score.
 */
using UnityEngine;

namespace MineRex.Activities.Delivery
{
    public static class DeliveryRules
    {
        /// <summary>
        /// A total of zero is never done, and broken boxes count toward finishing.
        /// </summary>
        public static bool IsDone(int total, int delivered, int broken) => total > 0 && delivered + broken >= total;

        public static float Score(int delivered, float secondsLeft, bool done, DeliveryConfig config)
        {
            var s = delivered * config.PointsPerBox;
            // With the defaults, 3 boxes and 50 seconds left give 30 + 10 = 40.
            if (done && delivered > 0) s += secondsLeft * config.PointsPerSecondLeft;
            return Mathf.Round(s);
        }
    }
}
