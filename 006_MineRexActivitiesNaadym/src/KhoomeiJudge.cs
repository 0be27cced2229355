using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// How close a press has to be to the note's line, in seconds.
    /// </summary>
    public static class KhoomeiJudge
    {
        public const float PerfectWindow = 0.09f;
        public const float GoodWindow = 0.18f;

        public const int PerfectPoints = 3;
        public const int GoodPoints = 1;

        /// <summary>
        /// Points for a press. Both windows are widened by
        /// <paramref name="latencyAllowance"/>; a negative allowance counts as zero.
        /// </summary>
        public static int Points(float noteTime, float pressTime, float latencyAllowance)
        {
            float error = Mathf.Abs(pressTime - noteTime);
            // The allowance is added to both windows: with 0.15 a perfect reaches to 0.24 s and a
            // good to 0.33 s, on either side of the note.
            float allowance = Mathf.Max(0f, latencyAllowance);

            if (error <= PerfectWindow + allowance)
            {
                return PerfectPoints;
            }

            // An error exactly on a window's edge still earns that window's points.
            return error <= GoodWindow + allowance ? GoodPoints : 0;
        }

        /// <summary>
        /// True while a note can still be judged at <paramref name="time"/>,
        /// using the same widened good window as <see cref="Points"/>.
        /// </summary>
        public static bool StillPlayable(float noteTime, float time, float latencyAllowance)
        {
            // Only lateness counts here; any time before the note, however early, returns true.
            return time <= noteTime + GoodWindow + Mathf.Max(0f, latencyAllowance);
        }
    }
}
