using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Pure movement math for the player's movement code.
    /// </summary>
    public static class MovementMath
    {
        /// <summary>Up speed for a jump of <paramref name="height"/> under <paramref name="gravity"/>.</summary>
        public static float JumpVelocity(float height, float gravity) => Mathf.Sqrt(2f * Mathf.Max(0f, gravity) * Mathf.Max(0f, height));

        /// <summary>
        /// Ground-movement acceleration for one fixed step: the velocity change that lands <paramref name="current"/> on
        /// <paramref name="goal"/> next step, capped at <paramref name="maxAcceleration"/>.
        /// </summary>
        public static Vector3 MoveAcceleration(Vector3 current, Vector3 goal, float maxAcceleration, float deltaTime)
            => deltaTime <= 0f ? Vector3.zero : Vector3.ClampMagnitude((goal - current) / deltaTime, maxAcceleration);

        /// <summary>
        /// Leash: the component of <paramref name="direction"/> along <paramref name="away"/> (Dot &gt; 0 only) is reduced by
        /// <paramref name="tension"/> ∈ [0,1]; Dot ≤ 0 passes through unchanged; a degenerate
        /// <paramref name="away"/> or non-positive tension returns the direction unchanged.
        /// </summary>
        public static Vector3 ApplyLeash(Vector3 direction, Vector3 away, float tension)
        {
            // A near-zero away vector, below a squared length of 1e-4, has no reliable direction,
            // so the leash is skipped.
            if (tension <= 0f || away.sqrMagnitude < 1e-4f) return direction;
            Vector3 awayNormalized = away.normalized;
            float along = Vector3.Dot(direction, awayNormalized);
            // Only motion away from the anchor is damped; with tension 1 the outward component is
            // removed entirely, and tension above 1 is capped.
            return along <= 0f ? direction : direction - awayNormalized * (along * Mathf.Clamp01(tension));
        }

        /// <summary>
        /// Float-spring acceleration along the ground normal: proportional to the offset from <paramref name="rideHeight"/>,
        /// damped by the velocity along down.
        /// </summary>
        public static float SpringAcceleration(float distanceToGround, float rideHeight, float velocityAlongDown, float strength, float damper)
            => (distanceToGround - rideHeight) * strength - velocityAlongDown * damper;

        /// <summary>
        /// Walkability of a ground hit: normal within <paramref name="maxSlopeAngle"/> of world-up, with a 0.01° tolerance.
        /// </summary>
        public static bool IsWalkable(Vector3 normal, float maxSlopeAngle)
            => Vector3.Angle(normal, Vector3.up) <= maxSlopeAngle + 0.01f;

        /// <summary>
        /// Crouch capsule geometry: the collider spans the body from the step height to the current height (at least one diameter).
        /// Returned in local space: the bottom point sits at -standingHeight/2 + stepHeight for every currentHeight.
        /// </summary>
        public static void CapsuleShape(float currentHeight, float standingHeight, float stepHeight, float radius, out float colliderHeight, out float centerY)
        {
            // The collider never gets shorter than one diameter, which keeps the capsule valid;
            // for example, height 1, step 0.3 and radius 0.4 give 0.8, not 0.7.
            colliderHeight = Mathf.Max(currentHeight - stepHeight, radius * 2f);
            // Because the center moves by half the height, the bottom stays fixed; for example,
            // standing 2 and step 0.3 put the bottom at -0.7 for any crouch height.
            centerY = -standingHeight * 0.5f + stepHeight + colliderHeight * 0.5f;
        }
    }
}
