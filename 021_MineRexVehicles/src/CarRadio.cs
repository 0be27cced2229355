/*
 * Networked car radio: seated clients ask the server through RPCs to toggle power, sound the horn
 * or change wave. The server checks that the caller occupies a seat before writing the replicated
 * SyncVars or broadcasting the horn to all observers. Each client's Update then reacts to the
 * synced state, playing the built-in synthesized loop on wave 0 and, for a locally seated player,
 * marking the chosen station as heard in the cabin. Generated clips are created on first use and
 * destroyed with the component.
 */
using System.Collections.Generic;
using MineRex.Core;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MineRex.Vehicles
{
    public sealed class CarRadio : NetworkBehaviour
    {
        [SerializeField] private Vehicle _vehicle;
        [SerializeField] private AudioSource _music, _horn;
        [SerializeField, Range(40, 160)] private float _bpm = 92f;
        private const float HornCooldown = .8f;
        private IRadioStation _tuned;
        private AudioClip _musicClip, _hornClip;
        private float _serverHornReady;
        private NetworkObject _networkObject;
        /// <summary>
        /// Written only on the server; wave 0 is the car's own loop, and values 1 to N index
        /// RadioStations.Available() one-based.
        /// </summary>
        public readonly SyncVar<bool> _playing = new SyncVar<bool>();
        public readonly SyncVar<int> _wave = new SyncVar<int>();
        public bool IsPlaying => _playing.Value;
        public int Wave => _wave.Value;

        public string WaveLabel
        {
            get
            {
                if (!_playing.Value) return Loc.T("radio.off");
                List<IRadioStation> stations = RadioStations.Available();
                // Out-of-range waves, for example after the station list shrinks, are also
                // labelled as the own loop.
                if (_wave.Value <= 0 || _wave.Value > stations.Count) return Loc.T("radio.own");
                IRadioStation station = stations[_wave.Value - 1];
                return station.PlaceName + ": " + (station.IsActive ? station.Detail : Loc.T("radio.noair"));
            }
        }

        internal int HornCount { get; private set; }
        public void Configure(Vehicle vehicle, AudioSource music, AudioSource horn) { _vehicle = vehicle; _music = music; _horn = horn; }

        public override void Awake()
        {
            base.Awake();
            _networkObject = GetComponent<NetworkObject>();
        }

        /// <summary>
        /// Releasing on stop and on destroy switches off the station's cabin listening that this
        /// radio turned on.
        /// </summary>
        public override void OnStopClient() { base.OnStopClient(); Tune(null); }
        private void OnDestroy() { Tune(null); if (_musicClip != null) Destroy(_musicClip); if (_hornClip != null) Destroy(_hornClip); }
        public void RequestToggle() => ServerToggleRpc();
        public void RequestHorn() => ServerHornRpc();
        public void RequestNextWave() => ServerWaveRpc();

        [ServerRpc(RequireOwnership = false)] private void ServerWaveRpc(NetworkConnection caller = null)
        { if (IsInside(caller)) _wave.Value = RadioStations.NextWave(_wave.Value, RadioStations.Available().Count); }

        [ServerRpc(RequireOwnership = false)] private void ServerToggleRpc(NetworkConnection caller = null) { if (IsInside(caller)) _playing.Value = !_playing.Value; }

        [ServerRpc(RequireOwnership = false)] private void ServerHornRpc(NetworkConnection caller = null)
        {
            // The cooldown is kept on the server with Time.time, so a horn request within 0.8 s of
            // the last accepted one is dropped for everyone.
            if (!IsInside(caller) || Time.time < _serverHornReady) return;
            _serverHornReady = Time.time + HornCooldown;
            HornCount++;
            ObserversHornRpc();
        }

        private bool IsInside(NetworkConnection caller)
        {
            if (caller == null || _vehicle == null) return false;
            // A caller counts as inside when its ClientId matches the occupant of any seat.
            for (int seat = 0; seat < _vehicle.SeatCount; seat++) if (_vehicle.OccupantOf(seat) == caller.ClientId) return true;
            return false;
        }

        [ObserversRpc] private void ObserversHornRpc()
        {
            if (_horn == null) return;
            if (_hornClip == null) _hornClip = BeatSynth.Clip("PrioraHorn", BeatSynth.Horn());
            _horn.PlayOneShot(_hornClip, Volume());
        }

        private void Update()
        {
            if (_networkObject == null || !_networkObject.IsSpawned || !IsClientInitialized) return;
            UpdateMusic();
            UpdateTuning();
            Keyboard keyboard = Keyboard.current;
            // Music and tuning update on every client, but keys are read only for a seated local
            // player while no UI holds input focus.
            if (_vehicle == null || _vehicle.LocalSeat == -1 || keyboard == null || UiInputFocus.IsBlocking()) return;
            if (keyboard.rKey.wasPressedThisFrame) RequestToggle();
            if (keyboard.hKey.wasPressedThisFrame) RequestHorn();
            if (keyboard.fKey.wasPressedThisFrame) RequestNextWave();
        }

        private void UpdateMusic()
        {
            if (_music == null) return;
            // Only wave 0 plays this component's own loop; station waves stay silent here.
            bool shouldPlay = _playing.Value && _wave.Value == 0;
            if (shouldPlay && !_music.isPlaying)
            {
                // The four-bar loop is generated once per component and reused, so later changes
                // to _bpm do not alter an existing clip.
                if (_musicClip == null) _musicClip = BeatSynth.Clip("PrioraBeat", BeatSynth.Loop(_bpm, 4));
                _music.clip = _musicClip;
                _music.loop = true;
                _music.Play();
            }
            else if (!shouldPlay && _music.isPlaying) _music.Stop();
            // Volume is reapplied every frame, so a settings change takes effect while the loop is
            // playing.
            if (_music.isPlaying) _music.volume = .8f * Volume();
        }

        private void UpdateTuning()
        {
            IRadioStation station = null;
            // Only a seated local player listens to a station; everyone else, and a switched-off
            // radio, tune to null.
            if (_vehicle != null && _vehicle.LocalSeat != -1 && _playing.Value && _wave.Value > 0)
            {
                List<IRadioStation> stations = RadioStations.Available();
                if (_wave.Value <= stations.Count) station = stations[_wave.Value - 1];
            }
            Tune(station);
        }

        private void Tune(IRadioStation station)
        {
            // Repeating the same station does nothing, so calling this every frame toggles
            // listening only on an actual change.
            if (station == _tuned) return;
            _tuned?.SetCabinListening(false);
            _tuned = station;
            _tuned?.SetCabinListening(true);
        }

        private static float Volume() => SettingsService.CurrentOrNull()?.MusicVolume ?? 1f;
    }
}
