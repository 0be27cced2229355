/*
 * Plays one music track for a stadium so that every client hears it at the same position. The
 * server holds the synced state: file, title, play flag, an anchor position and two counters. It
 * changes that state only through host-checked RPCs and re-anchors it in ServerTick. Each client's
 * Update turns a new anchor into local time, loads the file from disk when the track changes, and
 * then aligns its AudioSource in Drive. The clip length is known only from the loaded file, so the
 * host reports it back to the server, which needs it to see the end of the track.
 */
using MineRex.Cinema;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Delegating;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Core = MineRex.Core;

namespace MineRex.Stadium
{
    /// <summary>
    /// Registers itself with the place status registry while enabled, so the cabin radio can list
    /// it and read its track details.
    /// </summary>
    public sealed class StadiumMusic : NetworkBehaviour, Core.IPlaceStatus, Core.IRadioStation
    {
        [SerializeField] StadiumConfig _config;
        [SerializeField] AudioSource _audio;

        [SerializeField] TMP_Text[] _boards = new TMP_Text[0];

        /// <summary>
        /// Playlist file name of the selected track; an empty string means nothing is selected, and
        /// clients unload their clip.
        /// </summary>
        public readonly SyncVar<string> _track = new SyncVar<string>(string.Empty);
        public readonly SyncVar<string> _title = new SyncVar<string>(string.Empty);
        public readonly SyncVar<bool> _playing = new SyncVar<bool>();
        /// <summary>
        /// Track position at the moment of the last anchor; elapsed time since that anchor is added
        /// on top of it.
        /// </summary>
        public readonly SyncVar<float> _anchorPosition = new SyncVar<float>();
        /// <summary>
        /// Bumped on every anchor, including the periodic ones, so clients know to re-read the
        /// anchor and restart their local clock.
        /// </summary>
        public readonly SyncVar<int> _stamp = new SyncVar<int>();
        /// <summary>
        /// Bumped only by manual changes and the end-of-track pause; a change forces a hard seek on
        /// clients, whatever the drift.
        /// </summary>
        public readonly SyncVar<int> _command = new SyncVar<int>();
        /// <summary>
        /// -1 means no volume has been set yet, so Volume falls back to the configured default.
        /// </summary>
        public readonly SyncVar<float> _volume = new SyncVar<float>(-1f);

        /// <summary>
        /// Server time of the last anchor; it is not synced, because clients measure from the frame
        /// in which they notice the new stamp.
        /// </summary>
        float _serverAnchorTime;
        /// <summary>
        /// Server-side length, 0 until the host reports it; while it is 0, the server cannot detect
        /// the end of the track.
        /// </summary>
        float _length;
        NetworkObject _networkObject;
        List<MusicTrack> _tracks;
        AudioClip _clip;
        Coroutine _loading;

        int _cursor = -1;
        string _loadedTrack = string.Empty;
        int _seenStamp = -1;
        int _seenCommand = -1;
        float _localAnchorPosition;
        float _localAnchorTime;
        bool _forceSeek;
        bool _prepared;
        bool _missing;
        bool _failed;
        string _endHandled = string.Empty;
        /// <summary>
        /// True once Play has been called for the current clip, so a later start resumes with
        /// UnPause instead of Play.
        /// </summary>
        bool _audioStarted;

        bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        public float Duck { get; set; } = 1f;

        public bool IsPlaying => _playing.Value;
        public string Track => _track.Value;
        public string Title => _title.Value;

        /// <summary>
        /// For example, an unset synced value with no config gives 0.7.
        /// </summary>
        public float Volume => _volume.Value >= 0f ? _volume.Value : _config != null ? _config.DefaultVolume : 0.7f;

        public bool IsPrepared => _prepared;
        public bool IsMissingFile => _missing;
        public bool HasFailed => _failed;
        public bool IsSounding => _audio != null && _audio.isPlaying;
        public AudioSource Source => _audio;
        public double AudioTime => _audio != null ? _audio.time : 0d;

        // Положение, в которое должен встать плеер сию секунду. Считается от местного времени.
        public float ExpectedPosition => CinemaClock.Position(_localAnchorPosition, Time.time - _localAnchorTime, _playing.Value, KnownLength);
        float KnownLength => _length > 0f ? _length : _clip != null ? _clip.length : 0f; // 0 — длина ещё неизвестна
        public bool CanControl => IsNetworkSpawned && IsServerInitialized;
        public StadiumConfig Config => _config;
        /// <summary>
        /// The playlist is loaded on first access and then cached for the component's lifetime.
        /// </summary>
        public IReadOnlyList<MusicTrack> Tracks => _tracks ?? (_tracks = MusicPlaylist.Load());

        public void Configure(StadiumConfig config, AudioSource audio, TMP_Text[] boards)
        {
            _config = config;
            _audio = audio;
            _boards = boards;
        }

        #region Совместимость с радио кабины
        public string PlaceName => Core.Loc.T("place.stadium");
        public bool IsActive => IsNetworkSpawned && _playing.Value && !string.IsNullOrEmpty(_track.Value);
        public string Detail => !string.IsNullOrEmpty(_title.Value) ? _title.Value : _track.Value;
        public string RadioKey => "stadium";

        // В кабине звук звучит без пространственного затухания.
        bool _cabin;
        /// <summary>
        /// A spatial blend of 0 plays the sound as 2D; ApplyVolume also ignores Duck while in the
        /// cabin.
        /// </summary>
        public void SetCabinListening(bool listening)
        {
            _cabin = listening;
            if (_audio != null) _audio.spatialBlend = listening ? 0f : 1f;
            ApplyVolume();
        }

        void OnEnable() => Core.PlaceStatusRegistry.Register(this);
        void OnDisable() => Core.PlaceStatusRegistry.Unregister(this);
        #endregion

        public override void Awake()
        {
            base.Awake();
            // Эхо да реверберация площадки поверх всего, что звучит в этом месте.
            if (GetComponent<VenueAmbience>() == null) gameObject.AddComponent<VenueAmbience>();
            _networkObject = GetComponent<NetworkObject>();
            if (_audio != null)
            {
                _audio.playOnAwake = false;
                _audio.loop = false; // конец трека отслеживается отдельно — см. AdvanceWhenFinished
                _audio.spatialBlend = 1f;
                _audio.rolloffMode = AudioRolloffMode.Linear;
                _audio.minDistance = 8f;
                // Linear rolloff from 8 m to the hearing distance (60 m without config), so the
                // sound fades to silence at the edge.
                _audio.maxDistance = _config != null ? _config.HearDistance : 60f;
            }
        }

        void OnDestroy()
        {
            // The clip comes from the download handler and is not an asset, so it is destroyed
            // explicitly.
            if (_clip != null) Destroy(_clip);
        }

        public void RequestSelect(string file, string title) => ServerSelectRpc(file ?? string.Empty, title ?? string.Empty);

        public void RequestTogglePlay()
        {
            // Пока ничего не выбрано, кнопка выбирает первый трек и сразу включает.
            if (string.IsNullOrEmpty(_track.Value))
            {
                RequestStep(+1);
                return;
            }
            ServerTogglePlayRpc();
        }

        /// <summary>
        /// Computes the next index on the caller from its own playlist; the server only validates
        /// the name. With 5 tracks at index 4, +1 gives (4+1+5)%5 = 0. An unknown track starts at
        /// -1 for +1 (giving 0) and at 0 for -1 (giving 4, the last track). Returns false on an
        /// empty playlist.
        /// </summary>
        public bool RequestStep(int direction)
        {
            IReadOnlyList<MusicTrack> tracks = Tracks;
            if (tracks.Count == 0) return false;
            int current = IndexOf(_track.Value);
            _cursor = current >= 0 ? current : direction > 0 ? -1 : 0;
            _cursor = (_cursor + direction + tracks.Count) % tracks.Count;
            MusicTrack next = tracks[_cursor];
            RequestSelect(next.File, next.Title);
            return true;
        }

        /// <summary>
        /// Clamped here and again on the server, so the synced value stays within 0–1.
        /// </summary>
        public void RequestVolumeBy(float delta) => ServerVolumeRpc(Mathf.Clamp01(Volume + delta));

        int IndexOf(string file)
        {
            IReadOnlyList<MusicTrack> tracks = Tracks;
            for (int i = 0; i < tracks.Count; i++)
                if (tracks[i].File == file) return i;
            return -1;
        }

        /// <summary>
        /// Only the connection that is the server's own local client passes, so requests from
        /// remote clients are dropped silently.
        /// </summary>
        static bool IsHost(NetworkConnection caller) => caller != null && caller.IsLocalClient;

        [ServerRpc(RequireOwnership = false)]
        void ServerSelectRpc(string file, string title, NetworkConnection caller = null)
        {
            if (!IsHost(caller) || !MusicPlaylist.IsValidName(file)) return;
            _length = 0f; // длину локальный клип знает, только когда он уже прогрузится
            _track.Value = file;
            // Caps the synced title at 120 characters.
            _title.Value = title.Length > 120 ? title.Substring(0, 120) : title;
            ServerAnchor(playing: true, position: 0f, command: true);
        }

        [ServerRpc(RequireOwnership = false)]
        void ServerTogglePlayRpc(NetworkConnection caller = null)
        {
            if (!IsHost(caller) || string.IsNullOrEmpty(_track.Value)) return;
            // Playing pauses at the current position. Paused resumes from there, unless that
            // position is already finished.
            float position = ServerPosition();
            // Нажал «играть» на доигранном треке — начинаем сначала.
            ServerAnchor(!_playing.Value, !_playing.Value && CinemaClock.IsFinished(position, _length) ? 0f : position, command: true);
        }

        [ServerRpc(RequireOwnership = false)]
        void ServerVolumeRpc(float volume, NetworkConnection caller = null)
        {
            if (!IsHost(caller) || float.IsNaN(volume)) return;
            _volume.Value = Mathf.Clamp01(volume);
        }

        [ServerRpc(RequireOwnership = false)]
        void ServerLengthRpc(string file, float length, NetworkConnection caller = null)
        {
            // Accepts a length only for the current track and only if it is finite and positive; a
            // late report for an earlier track is ignored.
            if (!IsHost(caller) || file != _track.Value || length <= 0f || float.IsNaN(length) || float.IsInfinity(length)) return;
            _length = length;
        }

        float ServerPosition() => CinemaClock.Position(_anchorPosition.Value, Time.time - _serverAnchorTime, _playing.Value, _length);

        // Любое ручное движение (старт, пауза, смена, перемотка) — новый якорь для всех.
        void ServerAnchor(bool playing, float position, bool command)
        {
            // The position and flag are written before the stamp is bumped, so clients see a
            // consistent anchor when the stamp changes.
            _anchorPosition.Value = position;
            _playing.Value = playing;
            _serverAnchorTime = Time.time;
            _stamp.Value++;
            if (command) _command.Value++;
        }

        void ServerTick()
        {
            if (!_playing.Value) return;
            float position = ServerPosition();
            if (CinemaClock.IsFinished(position, _length))
            {
                // Доигранный трек встаёт на паузу в конце.
                ServerAnchor(playing: false, position: _length, command: true);
                return;
            }
            // Re-anchors every RefreshSeconds (2 by default) without a command, so clients re-base
            // their clock but seek only if drift exceeds the limit.
            if (Time.time - _serverAnchorTime >= (_config != null ? _config.RefreshSeconds : 2f))
                ServerAnchor(playing: true, position, command: false);
        }

        void Update()
        {
            if (!IsNetworkSpawned) return;
            // The server ticks before the client part, so a host sees a new anchor in the same
            // frame.
            if (IsServerInitialized) ServerTick();
            if (!IsClientInitialized) return;

            if (_stamp.Value != _seenStamp)
            {
                _seenStamp = _stamp.Value;
                _localAnchorPosition = _anchorPosition.Value;
                _localAnchorTime = Time.time;
            }
            if (_command.Value != _seenCommand)
            {
                _seenCommand = _command.Value;
                _forceSeek = true;
            }

            // Comparing with the loaded name reloads once per change; a reselected identical file
            // does not reload and is only re-anchored.
            if (_track.Value != _loadedTrack) Load(_track.Value);
            if (_prepared)
            {
                Drive();
                AdvanceWhenFinished();
            }
            ApplyVolume();
            RefreshBoards();
        }

        #region Клиент: загрузка и выравнивание
        /// <summary>
        /// Clears all state for the previous clip and cancels any load in progress, so a slow
        /// earlier load cannot install its clip.
        /// </summary>
        void Load(string file)
        {
            _loadedTrack = file;
            _prepared = false;
            _missing = false;
            _failed = false;
            _forceSeek = true;
            _audioStarted = false;

            if (_loading != null)
            {
                StopCoroutine(_loading);
                _loading = null;
            }
            if (_audio != null)
            {
                _audio.Stop();
                _audio.clip = null;
            }
            if (_clip != null)
            {
                Destroy(_clip);
                _clip = null;
            }

            // With an empty file the source stays unprepared, and the boards show the idle text
            // rather than an error.
            if (string.IsNullOrEmpty(file)) return;

            string path = MusicPlaylist.Resolve(file);
            if (path == null)
            {
                _missing = true;
                return;
            }
            _loading = StartCoroutine(LoadClip(file, path));
        }

        IEnumerator LoadClip(string file, string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // Any extension other than .mp3 or .ogg is opened as WAV.
            AudioType type = extension == ".mp3" ? AudioType.MPEG : extension == ".ogg" ? AudioType.OGGVORBIS : AudioType.WAV;
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, type))
            {
                long size = new FileInfo(path).Length;
                ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = size / 1048576f > (_config != null ? _config.StreamAboveMegabytes : 15f);
                yield return request.SendWebRequest();
                _loading = null;

                // A newer selection has already reset the state, so this result is discarded.
                if (file != _loadedTrack) yield break; // пока качали, уже выбрали другой
                if (request.result != UnityWebRequest.Result.Success)
                {
                    _failed = true;
                    Debug.LogWarning("[Stadium] трек не открылся: " + file + ": " + request.error);
                    yield break;
                }
                _clip = DownloadHandlerAudioClip.GetContent(request);
                _clip.name = file;
                _audio.clip = _clip;
                _prepared = true;
                _forceSeek = true;
                // Длина лежит в файле, а не в синке — узнав её, сервер видит конец трека.
                if (IsServerInitialized && IsClientInitialized) ServerLengthRpc(file, _clip.length);
            }
        }

        // Подводим источник к ожидаемому положению трека.
        void Drive()
        {
            if (_audio == null || _clip == null) return;
            // Keeps the seek 0.05 s short of the end: with a 180 s clip and an expected 200 s, the
            // target is 179.95.
            float target = Mathf.Min(ExpectedPosition, Mathf.Max(0f, _clip.length - 0.05f));

            // While paused, only forced changes move the playhead, so periodic anchors do not make
            // it jitter.
            if (!_playing.Value)
            {
                if (_audio.isPlaying) _audio.Pause();
                if (_forceSeek)
                {
                    _audio.time = target;
                    _forceSeek = false;
                }
                return;
            }

            // A stopped source is started right at the target; after a pause it resumes, and if
            // that did not start it, Play is called.
            if (!_audio.isPlaying)
            {
                _audio.time = target;
                if (_audioStarted) _audio.UnPause();
                if (!_audio.isPlaying) _audio.Play();
                _audioStarted = true;
                _forceSeek = false;
                return;
            }

            // Small drift is tolerated (0.6 s by default) to avoid audible jumps on every periodic
            // anchor.
            if (_forceSeek || CinemaClock.NeedsSeek(_audio.time, target, _config != null ? _config.DriftLimit : 0.6f))
            {
                _audio.time = target;
                _forceSeek = false;
            }
        }

        // Конец трека обрабатывает только хост.
        void AdvanceWhenFinished()
        {
            // _endHandled remembers the track whose end was already acted on, so the host requests
            // the next track once and not on every frame while the step is still travelling to the
            // server.
            // Паузу в самом конце ставит сервер (ServerTick) — конец видно и на ней.
            if (!CanControl || _clip == null || _endHandled == _loadedTrack) return;
            // Uses the local clip length, which is known even while the server is still waiting
            // for the length report.
            if (CinemaClock.IsFinished(ExpectedPosition, _clip.length))
            {
                _endHandled = _loadedTrack;
                if (!RequestStep(+1)) _endHandled = string.Empty; // пустой список — остаёмся на концовке
            }
            else if (_endHandled.Length > 0)
            {
                _endHandled = string.Empty; // перемотали назад — можно реагировать ещё раз
            }
        }
        #endregion

        #region Отображение
        /// <summary>
        /// For example, volume 0.8, Duck 0.5 and music setting 0.9 give 0.36; in the cabin the same
        /// values give 0.72.
        /// </summary>
        void ApplyVolume()
        {
            if (_audio != null)
                _audio.volume = Volume * (_cabin ? 1f : Duck) * (Core.SettingsService.CurrentOrNull()?.MusicVolume ?? 1f);
        }

        void RefreshBoards()
        {
            string text;
            // The checks run in priority order: nothing selected, file not found, load failed,
            // still loading, then the normal track line.
            if (string.IsNullOrEmpty(_track.Value))
            {
                text = Tracks.Count == 0 ? Core.Loc.T("stadium.notracks") : Core.Loc.T("stadium.idle");
            }
            else if (_missing)
            {
                text = Core.Loc.T("stadium.nofile") + "\n" + _track.Value;
            }
            else if (_failed)
            {
                text = Core.Loc.T("stadium.failed");
            }
            else if (!_prepared)
            {
                text = Core.Loc.T("stadium.loading");
            }
            else
            {
                text = (_playing.Value ? "♪ " : Core.Loc.T("stadium.paused") + ": ") + _title.Value + "\n" + Core.Loc.T("stadium.volume") + " " + Mathf.RoundToInt(Volume * 100f) + "%";
            }
            // Text is assigned only when it differs, so the boards are not re-laid out every
            // frame.
            foreach (TMP_Text board in _boards)
                if (board != null && board.text != text) board.text = text;
        }
        #endregion
    }
}
