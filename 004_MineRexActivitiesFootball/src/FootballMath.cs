/*
 * Stateless helpers for the football rules: team assignment by join order, goal detection from the
 * ball's position relative to the pitch, and the velocities for kicks and dribbles.
 */
using UnityEngine;

namespace MineRex.Activities.Football
{
    public static class FootballMath
    {
        public const int NoGoal = -1;
        public const int TeamRed = 0;

        /// <summary>
        /// Even indices are team 0 (red) and odd ones team 1; a negative odd index gives -1 under
        /// C#'s remainder.
        /// </summary>
        public static int TeamOf(int orderIndex) => orderIndex % 2;

        /// <summary>
        /// The ball must be inside the goal mouth width and no higher than the crossbar plus its
        /// radius, and it must also be fully past a goal line. Crossing the +x end scores for team
        /// 0 and the -x end for team 1. With halfLength 20 and radius 0.5, x = 20.6 returns 0.
        /// </summary>
        public static int GoalScoredBy(Vector3 local, float ballRadius, float halfLength, float goalHalfWidth, float goalHeight)
        {
            if (Mathf.Abs(local.z) > goalHalfWidth || local.y > goalHeight + ballRadius)
            {
                return FootballMath.NoGoal;
            }

            if (local.x > halfLength + ballRadius)
            {
                return 0;
            }

            if (local.x < -halfLength - ballRadius)
            {
                return 1;
            }

            return FootballMath.NoGoal;
        }

        public static Vector3 KickVelocity(Vector3 aim, float charge, float minSpeed, float maxSpeed, float lift)
        {
            Vector3 flat = new Vector3(aim.x, 0f, aim.z);

            // An aim with no horizontal part returns no velocity, which avoids normalising a zero
            // vector.
            if (flat.sqrMagnitude < 0.000001f)
            {
                return Vector3.zero;
            }

            float speed = Mathf.Lerp(minSpeed, maxSpeed, Mathf.Clamp01(charge));

            // Lift is added to the unit horizontal direction and the result is normalised again,
            // so the speed stays exact; a lift of 1 gives a 45° launch.
            return (flat.normalized + (Vector3.up * lift)).normalized * speed;
        }

        public static Vector3 DribbleVelocity(Vector3 playerVelocity, Vector3 ballVelocity, float minSpeed, float factor)
        {
            Vector3 flat = new Vector3(playerVelocity.x, 0f, playerVelocity.z);

            if (flat.magnitude < minSpeed)
            {
                return Vector3.zero;
            }

            Vector3 target = flat * factor;
            Vector3 ballFlat = new Vector3(ballVelocity.x, 0f, ballVelocity.z);

            // With the player at 4 and factor 1.2 the target is 4.8; a ball already moving 5 along
            // the heading gets zero, so it is not slowed.
            return Vector3.Dot(ballFlat, flat.normalized) >= target.magnitude ? Vector3.zero : target;
        }
    }
}
