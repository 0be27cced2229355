using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Drives the locomotion Animator from the physics movement every frame:
    /// Speed (smoothed, for the idle/blend-tree walk-run), VerticalSpeed,
    /// IsGrounded (for jump/land) and IsCrouching (suppressed while seated).
    /// Animation is strictly a function of movement; it never drives or corrects
    /// position.
    /// </summary>
    public sealed class PlayerAnimatorDriver : MonoBehaviour
    {
        [SerializeField] private PlayerAnimationConfig _config;
        [SerializeField] private PlayerMovement _movement;
        [SerializeField] private Animator _animator;

        private PlayerSeat _seat;
        private float _lastGroundedTime = float.NegativeInfinity;

        private void Awake()
        {
            // A missing reference disables the driver, so Update never has to null-check these
            // fields.
            if (_config == null || _movement == null || _animator == null)
            {
                Debug.LogError("PlayerAnimatorDriver: не заданы ссылки.", this);
                enabled = false;
                return;
            }

            // Root motion off: position comes from the Rigidbody, not the clip.
            _animator.applyRootMotion = false;
            // A seat is optional; without one the player never counts as sitting.
            TryGetComponent(out _seat);
        }

        private void Update()
        {
            // The timestamp moves only while grounded. With a grace of 0.12 s and contact lost at
            // t=5.00, grounded stays true until t=5.12.
            if (_movement.IsGrounded) _lastGroundedTime = Time.time;
            bool grounded = Time.time - _lastGroundedTime <= _config.AirborneGraceTime;

            // The damped overload needs a fresh deltaTime every frame, so this call belongs in
            // Update.
            _animator.SetFloat(PlayerAnimatorParams.SpeedHash, _movement.HorizontalSpeed,
                _config.SpeedDampTime, Time.deltaTime);
            _animator.SetFloat(PlayerAnimatorParams.VerticalSpeedHash, _movement.Velocity.y);
            _animator.SetBool(PlayerAnimatorParams.IsGroundedHash, grounded);
            bool sitting = _seat != null && _seat.IsSeated;
            // Seated overrides crouch so the crouch state never layers on top of the seat pose.
            _animator.SetBool(PlayerAnimatorParams.IsCrouchingHash, !sitting && _movement.IsCrouching);
        }
    }
}
