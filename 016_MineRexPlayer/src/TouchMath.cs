using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Pure math for the touch joystick (<see cref="MobileTouchControls"/>).
    /// </summary>
    public static class TouchMath
    {
        /// <summary>Displacement magnitude clamped to <paramref name="radius"/> (share the base ring as the max travel).</summary>
        public static Vector2 Clamp(Vector2 offset, float radius)
            => offset.sqrMagnitude > radius * radius ? offset.normalized * radius : offset;
    }
}
