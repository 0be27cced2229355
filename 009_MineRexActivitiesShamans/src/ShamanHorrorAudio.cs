/*
 * Turns the shaman activity's threat state and spirit position into client-side audio cues. Awake
 * builds three child sources: a looping 2D drone, a 2D source for stings and heartbeats, and a 3D
 * source for spirit cues. Update stays silent until Bind supplies the game and listener transform.
 * Each frame it eases the drone toward the threat's ambient level, plays any sting for the threat
 * change, and runs countdown timers for heartbeat, hunting steps and roaming cues.
 * HorrorAudioRules supplies the levels, intervals and choices.
 */
using MineRex.Activities;
using MineRex.Core;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Client-only chamber presentation. Correctness still comes from the
    /// server; this translates threat and spirit movement into drone,
    /// sting, heartbeat and footstep cues.
    /// </summary>
    public sealed class ShamanHorrorAudio : MonoBehaviour
    {
        private ShamanActivity _game;
        private Transform _ear;
        private AudioSource _drone;
        private AudioSource _ui;
        private AudioSource _spirit;
        private HorrorThreat _lastThreat;
        private float _level;
        private float _heartTimer;
        private float _stepTimer;
        /// <summary>
        /// Negative infinity keeps moving false until the spirit is first seen to move.
        /// </summary>
        private float _lastMoveTime = float.NegativeInfinity;
        private float _roamTimer;
        private Vector3 _lastSpirit;
        private const float DroneGain = 0.5f;
        private const float DroneFadePerSecond = 0.4f;
        private const float MovedWindow = 0.4f;
        public bool DroneIsPlaying { get { return _drone != null && _drone.isPlaying; } }
        public float DroneVolume { get { return _drone != null ? _drone.volume : 0f; } }

        public void Bind(ShamanActivity game, Transform ear)
        {
            _game = game;
            _ear = ear;
            // Seeding from the current state keeps the first Update from reading the starting
            // threat or position as a change.
            _lastThreat = game.HorrorThreatState;
            _lastSpirit = game.SpectralPosition;
        }

        private void Awake()
        {
            // The drone starts playing at volume zero in Awake, so later fades only change its
            // volume.
            _drone = NewSource("Drone", false);
            _drone.loop = true;
            _drone.clip = ShamanSounds.Get(17);
            _drone.volume = 0f;
            _drone.Play();
            _ui = NewSource("Ui", false);
            _spirit = NewSource("Spirit", true);
        }

        private AudioSource NewSource(string name, bool spatial)
        {
            var source = new GameObject(name).AddComponent<AudioSource>();
            source.transform.SetParent(transform, false);
            source.playOnAwake = false;
            // Blend 0 plays as 2D and 1 as full 3D; spatial sources fade linearly from full at 1.5
            // units to silent at 24.
            source.spatialBlend = spatial ? 1f : 0f;
            if (spatial)
            {
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 1.5f;
                source.maxDistance = 24f;
            }
            return source;
        }

        private void Update()
        {
            if (_game == null || _ear == null) return;
            // With no settings, both multipliers fall back to 1.
            var settings = SettingsService.CurrentOrNull();
            float effects = settings != null ? settings.EffectsVolume : 1f;
            float ambience = settings != null ? settings.AmbientVolume : 1f;
            var threat = _game.HorrorThreatState;

            // Unscaled time keeps the fade running under any time scale. At 0.4 per second, going
            // from 0 to 1 takes 2.5 seconds; level 1 with ambience 0.8 gives volume 0.4.
            _level = Mathf.MoveTowards(_level, HorrorAudioRules.AmbientLevel(threat), Time.unscaledDeltaTime * DroneFadePerSecond);
            _drone.volume = _level * ambience * DroneGain;
            // byte.MaxValue is the no-sting result.
            byte sting = HorrorAudioRules.StingFor(_lastThreat, threat);
            _lastThreat = threat;
            if (sting != byte.MaxValue) _ui.PlayOneShot(ShamanSounds.Get(sting), effects * 0.8f);

            var spirit = _game.SpectralPosition;
            float spiritDistance = Vector3.Distance(_ear.position, spirit);
            float lairDistance = Vector3.Distance(_ear.position, _game.SpectralLair);
            // A squared threshold of 0.0025 means the spirit counts as moved only if it shifts
            // more than 0.05 units between frames. It then stays moving for 0.4 seconds.
            if ((spirit - _lastSpirit).sqrMagnitude > 0.0025f) _lastMoveTime = Time.time;
            _lastSpirit = spirit;
            bool moving = Time.time - _lastMoveTime < MovedWindow;
            float heartbeat = HorrorAudioRules.HeartbeatInterval(threat, lairDistance, spiritDistance);
            // A non-positive interval turns the heartbeat off, and the timer resets to 0.2 s. When
            // the heartbeat resumes, the first beat comes 0.2 s later.
            if (heartbeat > 0f)
            {
                _heartTimer -= Time.deltaTime;
                if (_heartTimer <= 0f)
                {
                    // Loudness follows whichever is nearer, the spirit or its lair.
                    float dangerDistance = Mathf.Min(spiritDistance, lairDistance);
                    _ui.PlayOneShot(ShamanSounds.Get(14), HorrorAudioRules.HeartbeatVolume(dangerDistance) * effects * 0.7f);
                    _heartTimer = heartbeat;
                }
            }
            else _heartTimer = 0.2f;
            // Hunting steps repeat every 0.42 s while moving. Roaming cues play only outside
            // Hunting and Warning, with a random delay. Each timer keeps its leftover value while
            // its branch is idle.
            if (threat == HorrorThreat.Hunting && moving)
            {
            _stepTimer -= Time.deltaTime;
                if (_stepTimer <= 0f)
                {
                    PlaySpirit(15, 0.9f * effects, spirit);
                    _stepTimer = 0.42f;
                }
            }
            else if (threat != HorrorThreat.Hunting && threat != HorrorThreat.Warning && moving && HorrorAudioRules.RoamAudible(spiritDistance))
            {
                _roamTimer -= Time.deltaTime;
                if (_roamTimer <= 0f)
                {
                    PlaySpirit(16, 0.5f * effects, spirit);
                    _roamTimer = HorrorAudioRules.RoamCueDelay(UnityEngine.Random.value);
                }
            }
        }

        private void PlaySpirit(byte sound, float volume, Vector3 position)
        {
            // One shared spatial source serves all spirit cues, so a cue still playing moves along
            // with the next one.
            _spirit.transform.position = position;
            _spirit.PlayOneShot(ShamanSounds.Get(sound), volume);
        }
    }
}
