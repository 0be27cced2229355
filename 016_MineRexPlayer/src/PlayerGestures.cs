/*
 * Layers three timed gestures on top of the animated pose by rotating bones in LateUpdate: a head
 * shake (kind 0), pointing the right arm at a target (kind 1) and a throw swing (kind 2).
 * PlayGesture stores the kind, start time and target, and _kind is -1 when no gesture is running.
 * Each frame LateUpdate measures elapsed time, ends the gesture once its length has passed, and
 * scales the effect by a fade-in and fade-out weight. Bones are looked up lazily, from the
 * humanoid avatar or by name.
 */
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Процедурные жесты поверх аниматора (LateUpdate, после
    /// аниматора): тряска головой «нет», указание рукой на цель,
    /// замах при броске. Кости берутся из гуманоидного аватара,
    /// иначе ищутся по имени.
    /// </summary>
    public sealed class PlayerGestures : MonoBehaviour, IGestureTarget
    {
        public bool IsGesturing => _kind >= 0;
        public int CurrentKind => _kind;

        /// <summary>
        /// Falls back to a point above the root when no hand bone was found.
        /// </summary>
        public Vector3 HandPosition => _hand != null
            ? _hand.position
            : transform.position + Vector3.up * 0.3f;

        private const float ShakeSeconds = 1.6f;
        private const float PointSeconds = 2.2f;
        private const float ThrowSeconds = 1f;
        private const float ShakeAngle = 38f;
        private const float ShakeSpeed = 11f;

        [SerializeField] private Animator _animator;
        private Transform _head, _upperArm, _lowerArm, _hand;
        private int _kind = -1;
        private float _start;
        private Vector3 _target;

        public void Configure(Animator animator) => _animator = animator;

        public void PlayGesture(int kind, Vector3 target)
        {
            // An invalid kind is ignored and leaves a running gesture alone. A valid one replaces
            // any running gesture and restarts its timer.
            if (kind < 0 || kind >= 3) return;
            ResolveBones();
            _kind = kind;
            _start = Time.time;
            _target = target;
        }

        private void Awake() => ResolveBones();

        private void ResolveBones()
        {
            // The lookup is skipped once the head is found. If the head is never found, every call
            // searches again.
            if (_head != null) return;
            if (_animator == null) _animator = GetComponentInChildren<Animator>(true);
            if (_animator == null) return;
            _head = Bone(HumanBodyBones.Head, "head");
            _upperArm = Bone(HumanBodyBones.RightUpperArm, "upperarm_r");
            _lowerArm = Bone(HumanBodyBones.RightLowerArm, "lowerarm_r");
            _hand = Bone(HumanBodyBones.RightHand, "hand_r");
        }

        private Transform Bone(HumanBodyBones bone, string name)
        {
            // Non-humanoid rigs, or humanoid ones without that bone, fall back to a
            // case-insensitive name search over the whole hierarchy, including inactive objects.
            // The first match wins.
            Transform t = _animator.isHuman ? _animator.GetBoneTransform(bone) : null;
            if (t != null) return t;
            foreach (var candidate in _animator.GetComponentsInChildren<Transform>(true))
                if (candidate.name.Equals(name, System.StringComparison.OrdinalIgnoreCase))
                    return candidate;
            return null;
        }

        private void LateUpdate()
        {
            if (_kind < 0) return;
            float t = Time.time - _start;
            float length = _kind == 0 ? ShakeSeconds : _kind == 1 ? PointSeconds : ThrowSeconds;
            if (t >= length) { _kind = -1; return; }
            // The fade ramps in over 0.18 s and out over the last 0.3 s. For the 1.6 s shake it is
            // 0.5 both at t = 0.09 and at t = 1.45.
            float fade = Mathf.Clamp01(Mathf.Min(t / 0.18f, (length - t) / 0.3f));
            switch (_kind)
            {
                case 0: // тряска головой — «нет»
                    if (_head != null)
                    {
                        // Swings up to 38 degrees each way around the character's up axis, on top
                        // of the animated head rotation. One sine period is about 0.57 s.
                        float angle = Mathf.Sin(t * ShakeSpeed) * ShakeAngle * fade;
                        _head.rotation = Quaternion.AngleAxis(angle, transform.up) * _head.rotation;
                    }
                    break;
                case 1: // указать на цель
                    AimArm(DirectionTo(_target), fade);
                    break;
                case 2: // кинуть: замах назад-вверх, потом вперёд
                    AimArm(ThrowDirection(t), fade);
                    break;
            }
        }

        private Vector3 DirectionTo(Vector3 target)
        {
            Vector3 origin = _upperArm != null ? _upperArm.position : transform.position;
            Vector3 to = target - origin;
            // A target at the shoulder gives no usable direction, so the arm aims along the
            // character's forward.
            return to.sqrMagnitude > 0.0001f ? to.normalized : transform.forward;
        }

        private Vector3 ThrowDirection(float t)
        {
            Vector3 throwDir = DirectionTo(_target);
            Vector3 windup = (-transform.forward * 0.6f + Vector3.up + transform.right * 0.2f).normalized;
            // Первые 0.45 с замах назад-вверх, затем бросок в цель.
            const float phase = 0.45f;
            // Before 0.45 s the arm swings from a low forward pose up to the windup. It then
            // reaches the target direction by 0.6 s, because SmoothStep clamps, and holds it until
            // the 1 s throw ends.
            if (t < phase)
                return Vector3.Slerp(transform.forward * 0.2f + Vector3.down * 0.3f, windup,
                    Mathf.SmoothStep(0f, 1f, t / phase));
            return Vector3.Slerp(windup, throwDir, Mathf.SmoothStep(0f, 1f, (t - phase) / 0.15f));
        }

        private void AimArm(Vector3 direction, float weight)
        {
            if (_upperArm == null || _lowerArm == null) return;
            Aim(_upperArm, _lowerArm, direction, weight);
            // The upper arm turns first, so the forearm is aimed from its new position. With no
            // hand bone the second call returns at once, because child equals bone.
            Aim(_lowerArm, _hand != null ? _hand : _lowerArm, direction, weight);
        }

        // Поворот кости так, чтобы её дочерняя точка смотрела на direction.
        private static void Aim(Transform bone, Transform child, Vector3 direction, float weight)
        {
            Vector3 current = child.position - bone.position;
            if (child == bone || current.sqrMagnitude < 1e-6f) return;
            // FromToRotation turns the current bone-to-child direction onto the desired one in
            // world space. Weight blends from the animated pose, so a fade of 0 leaves it
            // unchanged.
            Quaternion target = Quaternion.FromToRotation(current.normalized, direction) * bone.rotation;
            bone.rotation = Quaternion.Slerp(bone.rotation, target, weight);
        }
    }
}
