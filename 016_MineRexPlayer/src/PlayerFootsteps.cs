/*
 * Plays a footstep each time the grounded player covers one stride, adding horizontal speed times
 * frame time to a distance total. If the shared effects library exists, the clip is chosen for the
 * surface under the player. If not, Awake builds a set of synthesized thuds, NextClip picks among
 * them, and OnDestroy destroys them. Volume multiplies the config volume, a crouch factor and the
 * effects volume from settings.
 */
using MineRex.Core;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Шаги игрока: звук из библиотеки эффектов по типу поверхности, а без
    /// библиотеки — процедурный глухой удар (FootstepSynth). Зависит от
    /// PlayerMovement, не наоборот.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class PlayerFootsteps : MonoBehaviour
    {
        [SerializeField] private FootstepConfig _config;
        [SerializeField] private PlayerMovement _movement;

        public int StepCount { get; private set; }

        private AudioSource _source;
        private AudioClip[] _clips;
        private SfxLibrary _library;
        private float _distance;
        private int _lastClip = -1;

        private void Awake()
        {
            _source = GetComponent<AudioSource>();
            if (_config == null || _movement == null)
            {
                Debug.LogError("PlayerFootsteps: не заданы ссылки.", this);
                enabled = false;
                return;
            }
            // The library is read only once, so a library that appears later is not used.
            _library = Sfx.Library;
            if (_library == null)
            {
                _clips = new AudioClip[_config.Variants];
                for (int i = 0; i < _clips.Length; i++)
                    _clips[i] = FootstepSynth.CreateThud(i + 1);
            }
            _source.playOnAwake = false;
            _source.spatialBlend = 1f;
        }

        private void OnDestroy()
        {
            if (_clips == null) return;
            foreach (var clip in _clips) Destroy(clip);
        }

        private void Update()
        {
            float speed = _movement.HorizontalSpeed;
            // Distance stops adding up while airborne, slow or disabled, so a partial stride
            // resumes from where it was.
            if (!_config.Enabled || !_movement.enabled || !_movement.IsGrounded
                || speed < _config.MinSpeed) return;

            _distance += speed * Time.deltaTime;
            if (_distance < _config.StrideLength) return;
            // The leftover carries over. With a stride of 0.5 and 0.6 accumulated, 0.1 remains.
            // Only one step plays per frame even if more than one stride was covered.
            _distance -= _config.StrideLength;

            float volume = _config.Volume
                * (_movement.IsCrouching ? _config.CrouchVolumeMultiplier : 1f)
                * (SettingsService.CurrentOrNull()?.EffectsVolume ?? 1f);
            _source.pitch = 1f + Random.Range(-_config.PitchVariation, _config.PitchVariation);
            if (_library != null)
            {
                var clip = Sfx.Pick(_library.Steps(SurfaceProbe.Detect(transform.position)), ref _lastClip);
                if (clip != null) _source.PlayOneShot(clip, volume * _config.LibraryVolumeScale);
            }
            else _source.PlayOneShot(NextClip(), volume);
            StepCount++;
        }

        private AudioClip NextClip()
        {
            int i = Random.Range(0, _clips.Length);
            // Не повторяем тот же звук подряд — иначе шаги звучат как метроном.
            if (_clips.Length > 1 && i == _lastClip) i = (i + 1) % _clips.Length;
            _lastClip = i;
            return _clips[i];
        }
    }
}
