/*
 * Asset created from the editor menu that holds two non-negative timings in seconds, exposed
 * read-only to the animator driver.
 */
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Tunables for the player's Animator (speed damping, grounded grace), read by
    /// PlayerAnimatorDriver.
    /// </summary>
    [CreateAssetMenu(fileName = "PlayerAnimationConfig", menuName = "MineRex/Player/Animation Config")]
    public sealed class PlayerAnimationConfig : ScriptableObject
    {
        [Tooltip("Сглаживание скорости для blend tree, с — без него ноги дёргаются при смене скорости")]
        [SerializeField, Min(0f)] private float _speedDampTime = 0.10f;
        /// <summary>
        /// At 0.12, losing ground for 0.1 s on a step keeps the animator's grounded flag true; it
        /// turns false only past 0.12 s.
        /// </summary>
        [Tooltip("Сколько секунд без земли ещё считаем «на земле» — чтобы ступеньки не включали анимацию прыжка")]
        [SerializeField, Min(0f)] private float _airborneGraceTime = 0.12f;

        public float SpeedDampTime => _speedDampTime;
        public float AirborneGraceTime => _airborneGraceTime;
    }
}
