using MineRex.Core;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Звуки тела: прыжок (отталкивание — вертикальная скорость резко вверх с
    /// земли), приземление (по пиковой скорости падения за всё время в воздухе,
    /// с порогом) и падение с ног (событие рэгдолла). Клипы берутся из общей
    /// библиотеки Sfx; без библиотеки — тишина.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerBodySounds : MonoBehaviour
    {
        // Прыжок: только отталкивание, строго с земли. Приземление: только после
        // полёта (≥ 0.18 с в воздухе) и с порогом по пиковой скорости падения.
        private const float JumpSpeed = 1.5f;
        /// <summary>
        /// Short hops and stair steps under this airtime play no landing sound.
        /// </summary>
        private const float MinAirSeconds = 0.18f;
        private const float MinLandSpeed = 2f;
        private const float FullLandSpeed = 12f;
        private const float JumpVolume = 0.35f;
        private const float LandMin = 0.2f;
        private const float LandMax = 0.8f;
        private const float FallVolume = 0.85f;

        private PlayerMovement _movement;
        private Rigidbody _body;
        private RagdollController _ragdoll;
        private bool _wasGrounded = true;
        private bool _airborne;
        private float _airStart;
        private float _fallSpeed;
        private int _lastJump = -1;
        private int _lastLand = -1;
        private int _lastFall = -1;

        /// <summary>Сколько раз сыграли звук тела (тесты).</summary>
        public int Played { get; private set; }

        /// <summary>Громкость приземления растёт со скоростью падения: от LandMin на пороге до LandMax.</summary>
        public static float LandVolume(float fallSpeed)
        {
            // InverseLerp clamps to 0..1. At 2 m/s the volume is 0.2, at 7 m/s 0.5, and at 12 m/s
            // or faster 0.8.
            return Mathf.Lerp(LandMin, LandMax, Mathf.InverseLerp(MinLandSpeed, FullLandSpeed, fallSpeed));
        }

        private void Awake()
        {
            _movement = GetComponent<PlayerMovement>();
            _body = GetComponent<Rigidbody>();
            _ragdoll = GetComponent<RagdollController>();
        }

        private void OnEnable()
        {
            // Subscribing in OnEnable and unsubscribing in OnDisable keeps a disabled component
            // from playing the knock-down sound.
            if (_ragdoll != null) _ragdoll.KnockedDown += OnKnockedDown;
        }

        private void OnDisable()
        {
            if (_ragdoll != null) _ragdoll.KnockedDown -= OnKnockedDown;
        }

        private void OnKnockedDown()
        {
            SfxLibrary library = Sfx.Library;
            if (library == null) return;
            Play(Sfx.Pick(library.Fall, ref _lastFall), FallVolume);
        }

        private void Update()
        {
            // While movement is off or the body is kinematic, the state resets to grounded, so
            // re-enabling it produces neither a jump nor a landing.
            if (_movement == null || !_movement.enabled || _body == null || _body.isKinematic)
            {
                _wasGrounded = true;
                _airborne = false;
                return;
            }
            SfxLibrary library = Sfx.Library;
            bool grounded = _movement.IsGrounded;

            float vy = _body.linearVelocity.y;
            // A jump needs grounded→airborne on this exact frame plus a clear upward speed, so
            // walking off a ledge stays silent.
            if (_wasGrounded && !grounded && vy > JumpSpeed && library != null)
                Play(Sfx.Pick(library.Jump, ref _lastJump), JumpVolume);

            if (!grounded)
            {
                if (!_airborne)
                {
                    _airborne = true;
                    _airStart = Time.time;
                    _fallSpeed = 0f;
                }
                // vy is negative while falling, so -vy is the fall speed; the peak over the whole
                // flight is kept, not the speed at impact.
                _fallSpeed = Mathf.Max(_fallSpeed, -vy);
            }
            else if (_airborne)
            {
                _airborne = false;
                // A landing needs both the minimum airtime and the speed threshold; a missing
                // library skips the sound, but the air state still resets.
                if (library != null && (Time.time - _airStart) >= MinAirSeconds && _fallSpeed >= MinLandSpeed)
                    Play(Sfx.Pick(library.Land, ref _lastLand), LandVolume(_fallSpeed));
            }
            _wasGrounded = grounded;
        }

        private void Play(AudioClip clip, float volume)
        {
            if (clip == null) return;
            Played++;
            // A random pitch of ±6% keeps repeated clips from sounding identical.
            Sfx.PlayAt(clip, transform.position, volume, Random.Range(0.94f, 1.06f));
        }
    }
}
