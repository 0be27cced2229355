/*
 * Plays one emote at a time by setting animator parameters, and raises EmoteStarted or
 * EmoteStopped on each change. TryStartEmote checks the player's state and may switch the camera
 * to third person, saving the previous mode so StopEmote can restore it. The emote key calls
 * OnEmotePressed, which moves on to the next number. Jump, knock-down, disabling, or movement
 * checked in Update after a grace period end the emote. BeginSeatPose skips those checks and the
 * camera, and sets _seatLocked, which blocks the jump and movement cancels until EndSeatPose.
 */
using System;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Эмоции игрока: клавиша T перебирает эмоции по кругу, ввод движения,
    /// присед, прыжок или отрыв от земли отменяют. На время эмоции камера
    /// может переходить в третье лицо — чтобы игрок видел себя.
    /// </summary>
    public sealed class PlayerEmotes : MonoBehaviour
    {
        [SerializeField] private PlayerEmoteConfig _config;
        [SerializeField] private PlayerInputReader _input;
        [SerializeField] private PlayerMovement _movement;
        [SerializeField] private Animator _animator;
        [Tooltip("Необязательно")]
        [SerializeField] private RagdollController _ragdoll;
        [Tooltip("Необязательно")]
        [SerializeField] private PlayerCamera _camera;
        [Tooltip("Необязательно")]
        [SerializeField] private PropGrabber _grabber;

        public bool IsEmoting { get; private set; }
        /// <summary>
        /// Gives -1 while idle, but _lastIndex keeps its value after a stop so the next key press
        /// carries on the cycle from there.
        /// </summary>
        public int CurrentEmote => IsEmoting ? _lastIndex : -1;
        private int _lastIndex = -1;

        public event Action<int> EmoteStarted;
        public event Action EmoteStopped;

        private static readonly int IsEmotingHash = Animator.StringToHash(PlayerEmoteIds.IsEmotingParam);
        private static readonly int EmoteIndexHash = Animator.StringToHash(PlayerEmoteIds.EmoteIndexParam);
        private static readonly int EmoteStartHash = Animator.StringToHash(PlayerEmoteIds.EmoteStartParam);

        private float _startTime;
        private bool _wasThirdPerson;
        /// <summary>
        /// _wasThirdPerson is only meaningful while _cameraChanged is set; StopEmote restores it
        /// and then clears the flag.
        /// </summary>
        private bool _cameraChanged;
        private bool _seatLocked;

        // --- API ---

        public bool TryStartEmote(int index)
        {
            if (index < 0 || index >= PlayerEmoteIds.Count || !CanEmote()) return false;
            // The camera mode is saved only by the first emote in a run. Switching emotes while
            // one is playing keeps that saved mode, so the stop goes back to the view from before
            // the run.
            if (!IsEmoting && _camera != null && _config.ThirdPersonDuringEmote)
            {
                _wasThirdPerson = _camera.IsThirdPerson;
                _camera.SetThirdPerson(true);
                _cameraChanged = true;
            }
            _lastIndex = index;
            _startTime = Time.time;
            IsEmoting = true;
            _animator.SetInteger(EmoteIndexHash, index);
            _animator.SetBool(IsEmotingHash, true);
            _animator.SetTrigger(EmoteStartHash);
            EmoteStarted?.Invoke(index);
            return true;
        }

        public void StopEmote()
        {
            if (!IsEmoting) return;
            IsEmoting = false;
            _seatLocked = false;
            _animator.SetBool(IsEmotingHash, false);
            // Clearing the trigger stops a start the animator has not yet consumed from firing
            // after the stop.
            _animator.ResetTrigger(EmoteStartHash);
            if (_cameraChanged && _camera != null) _camera.SetThirdPerson(_wasThirdPerson);
            _cameraChanged = false;
            EmoteStopped?.Invoke();
        }

        /// <summary>
        /// Any running emote is stopped first so its camera change is undone. The index is taken as
        /// given, with no range or CanEmote check.
        /// </summary>
        public void BeginSeatPose(int index)
        {
            if (IsEmoting) StopEmote();
            _seatLocked = true;
            _lastIndex = index;
            _startTime = Time.time;
            IsEmoting = true;
            _animator.SetInteger(EmoteIndexHash, index);
            _animator.SetBool(IsEmotingHash, true);
            _animator.SetTrigger(EmoteStartHash);
            EmoteStarted?.Invoke(index);
        }

        public void EndSeatPose()
        {
            // Does nothing unless a seat pose is active, so it cannot end an ordinary emote.
            if (!_seatLocked) return;
            _seatLocked = false;
            StopEmote();
        }

        // --- internal ---

        private bool CanEmote()
        {
            if (_ragdoll != null && _ragdoll.IsDown) return false;
            if (_grabber != null && _grabber.IsHolding) return false;
            // With no movement reference the ground check is skipped. With one, a disabled
            // movement component also blocks emotes.
            return _movement == null || (_movement.enabled && _movement.IsGrounded);
        }

        private void Awake()
        {
            // Input, config and animator are used later without null checks, so the component
            // switches itself off instead.
            if (_config == null || _input == null || _animator == null)
            {
                Debug.LogError("PlayerEmotes: не заданы ссылки.", this);
                enabled = false;
            }
        }

        private void OnEnable()
        {
            if (_input != null)
            {
                _input.EmotePressed += OnEmotePressed;
                _input.JumpPressed += OnJumpPressed;
            }
            if (_ragdoll != null) _ragdoll.KnockedDown += StopEmote;
        }

        private void OnDisable()
        {
            if (_input != null)
            {
                _input.EmotePressed -= OnEmotePressed;
                _input.JumpPressed -= OnJumpPressed;
            }
            if (_ragdoll != null) _ragdoll.KnockedDown -= StopEmote;
            _seatLocked = false;
            // Ending the emote here keeps the animator and camera out of the emote state while the
            // component is off.
            StopEmote();
        }

        private void OnJumpPressed() { if (!_seatLocked) StopEmote(); }

        private void Update()
        {
            if (!IsEmoting || _seatLocked) return;
            // With the default grace of 0.2, any input in the first 0.2 s after a start is
            // ignored.
            if (Time.time - _startTime < _config.CancelGraceTime) return;
            // With the default threshold of 0.2, stick drift of 0.15 is ignored. Stronger stick
            // input, holding crouch, or leaving the ground each cancel the emote.
            bool moving = _input.Move.magnitude > _config.CancelInputThreshold
                          || _input.CrouchHeld || (_movement != null && !_movement.IsGrounded);
            if (moving) StopEmote();
        }

        /// <summary>
        /// From Squat (3) the next press gives (3+1)%4 = 0, Dance. The first press ever gives
        /// (-1+1)%4 = 0. If the start is refused, the index stays put and the same emote is tried
        /// on the next press.
        /// </summary>
        private void OnEmotePressed() => TryStartEmote((_lastIndex + 1) % PlayerEmoteIds.Count);
    }
}
