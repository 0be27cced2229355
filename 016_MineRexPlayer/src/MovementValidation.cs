using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Server-side plausibility clamp for owner-published movement. Pure math.
    /// </summary>
    public static class MovementValidation
    {
        /// <summary>
        /// Clamps a reported position to what the body can reach within dt. Horizontal travel is clamped to
        /// maxHorizontalSpeed * dt + slack keeping its direction; upward travel is clamped to maxUpSpeed * dt + slack, downward is
        /// not limited. Non-finite positions reset to <paramref name="from"/>.
        /// Returns false when nothing was changed.
        /// </summary>
        public static bool Clamp(Vector3 from, Vector3 to, float dt, float maxHorizontalSpeed, float maxUpSpeed, float slack, out Vector3 allowed)
        {
            allowed = to;
            // NaN or infinity in any axis rejects the whole report and snaps back to the last
            // position.
            if (!IsFinite(to.x) || !IsFinite(to.y) || !IsFinite(to.z)) { allowed = from; return true; }
            // With no elapsed time, no limit can be worked out, so the report is accepted
            // unchanged.
            if (dt <= 0f) return false;
            bool changed = false;
            Vector3 delta = to - from;
            Vector3 horizontal = new Vector3(delta.x, 0f, delta.z);
            float maxHorizontal = maxHorizontalSpeed * dt + slack;
            // For example, speed 6, dt 0.1 and slack 0.2 allow 0.8 units, so a 2-unit jump
            // sideways is cut to 0.8 in the same direction.
            if (horizontal.magnitude > maxHorizontal) { horizontal = horizontal.normalized * maxHorizontal; changed = true; }
            float up = delta.y;
            float maxUp = maxUpSpeed * dt + slack;
            // Downward travel is never limited, so falls and drops pass through as reported.
            if (up > maxUp) { up = maxUp; changed = true; }
            allowed = from + horizontal + Vector3.up * up;
            return changed;
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
