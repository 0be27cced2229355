using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Animator parameter names + pre-hashed ids — the contract between
    /// PlayerAnimatorDriver and the controller asset. Keep the Animator's
    /// parameters named exactly like this.
    /// </summary>
    public static class PlayerAnimatorParams
    {
        public const string Speed = "Speed";
        public const string VerticalSpeed = "VerticalSpeed";
        public const string IsGrounded = "IsGrounded";
        public const string IsCrouching = "IsCrouching";

        /// <summary>
        /// Hashed once at type load so per-frame setters skip the string hashing. A name that
        /// differs from the controller's parameter is silently ignored.
        /// </summary>
        public static readonly int SpeedHash = Animator.StringToHash(Speed);
        public static readonly int VerticalSpeedHash = Animator.StringToHash(VerticalSpeed);
        public static readonly int IsGroundedHash = Animator.StringToHash(IsGrounded);
        public static readonly int IsCrouchingHash = Animator.StringToHash(IsCrouching);
    }
}
