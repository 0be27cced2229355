/*
 * Declares the networked screen: serialized references, tuning constants, the SyncVars the host
 * writes and all clients read, and the per-instance host and client state the other parts use.
 * Public properties expose status to the UI and to the place-status and radio interfaces.
 * ExpectedPosition turns the locally rebased anchor into the current film time. The screen
 * registers in PlaceStatusRegistry while it is enabled.
 */
using MineRex.Core;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Random = UnityEngine.Random;

namespace MineRex.Cinema
{
    /// <summary>
    /// Сетевой экран. Состояние фильма — в SyncVar.
    /// На каждом зрителе FilmTransfer докачивает файл, которого у него нет, и подставляет локальный путь.
    /// </summary>
    public sealed partial class CinemaScreen : NetworkBehaviour, IPlaceStatus, IRadioStation
    {
        public const string NowPlayingName = "NowPlaying";
        /// <summary>
        /// The smallest time difference, in seconds, for which Drive seeks.
        /// </summary>
        private const float SeekEpsilon = 0.05f;
        /// <summary>
        /// Seconds after a seek during which drift is not checked.
        /// </summary>
        private const float SeekSettle = 1.2f;
        /// <summary>
        /// Bytes received before the partial file is played, or the whole file if it is smaller.
        /// </summary>
        private const long ProgressiveStartBytes = 4194304L;
        /// <summary>
        /// Buffering starts when the expected position is within this many seconds of the
        /// downloaded estimate.
        /// </summary>
        private const float BufferMargin = 2f;
        /// <summary>
        /// Buffering ends once the downloaded estimate is this many seconds ahead.
        /// </summary>
        private const float BufferResume = 8f;
        /// <summary>
        /// The minimum gap between resume saves made by periodic anchors.
        /// </summary>
        private const float ResumeSaveSeconds = 5f;
        /// <summary>
        /// Spatial blend change per second.
        /// </summary>
        private const float BlendSpeed = 2f;
        private const float ScreenSpread = 90f;
        private const float LabelFontSize = 2.4f;
        private const float SplashFontSize = 4.5f;
        private const float PlateBorder = 0.18f;
        private const int SplashWidth = 64;
        private const int SplashHeight = 36;

        /// <summary>
        /// Property IDs for both the _BaseMap/_BaseColor and the _MainTex/_Color naming.
        /// </summary>
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        [SerializeField] private CinemaConfig _config;
        [SerializeField] private VideoPlayer _video;
        [SerializeField] private AudioSource _audio;
        [SerializeField] private Renderer _screen;
        [SerializeField] private TMP_Text _label;
        [SerializeField, Min(64)] private int _textureWidth = 1920;
        [SerializeField, Min(64)] private int _textureHeight = 1080;

        /// <summary>
        /// Written only on the server, and read by clients in Update.
        /// </summary>
        public readonly SyncVar<string> _source = new SyncVar<string>(string.Empty);
        public readonly SyncVar<string> _title = new SyncVar<string>(string.Empty);
        public readonly SyncVar<bool> _playing = new SyncVar<bool>();
        /// <summary>
        /// Film time at the last anchor, which together with _playing defines the clock.
        /// </summary>
        public readonly SyncVar<float> _anchorPosition = new SyncVar<float>();
        /// <summary>
        /// Incremented on every anchor; clients rebase when it changes.
        /// </summary>
        public readonly SyncVar<int> _stamp = new SyncVar<int>();
        /// <summary>
        /// Incremented only on explicit commands; clients seek when it changes.
        /// </summary>
        public readonly SyncVar<int> _command = new SyncVar<int>();
        /// <summary>
        /// -1 means the host is not preparing; otherwise a percent from 0 to 100.
        /// </summary>
        public readonly SyncVar<int> _hostPreparing = new SyncVar<int>(-1);
        public readonly SyncVar<string> _hostPreparationText = new SyncVar<string>(string.Empty);
        /// <summary>
        /// Starts completed, so OnApplicationQuit can wait on it without a session.
        /// </summary>
        private Task _sessionCleanup = Task.CompletedTask;

        private CinemaSessionDownloads _sessionDownloads;
        /// <summary>
        /// Server-only Time.time of the last anchor.
        /// </summary>
        private float _serverAnchorTime;
        private float _lastResumeSave;
        /// <summary>
        /// The length reported by the host, 0 while unknown.
        /// </summary>
        private float _length;
        private NetworkObject _networkObject;
        private RenderTexture _texture;
        private Vector3 _screenFrameScale;
        private Vector3 _screenFramePosition;
        /// <summary>
        /// Cached list; set it to null to reload.
        /// </summary>
        private List<CinemaEntry> _entries;
        /// <summary>
        /// Client copies of the anchor, taken when _stamp changes.
        /// </summary>
        private float _localAnchorPosition;
        private float _localAnchorTime;
        private bool _forceSeek;
        private float _seekSettleUntil;
        private bool _prepared;
        private bool _missing;
        private bool _failed;
        private FilmTransfer _transfer;
        private IFilmFetch _youtube;
        private bool _youtubeWatching;
        private bool _ytSelectOnDone;
        private YouTubePlaylistReader _ytList;
        private bool _ytListWatching;
        private string _ytFallbackVideo;
        private int _ytQueueTotal;
        private int _ytQueueDone;
        private FilmConverter _converter;
        private float _nextConvertCheck;
        private TMP_Text _nowPlaying;
        private string _shownTitle;
        private bool _autoNextDone;
        private bool _downloading;
        private string _downloadError;
        private bool _progressive;
        private bool _progressiveGaveUp;
        private bool _buffering;
        private bool _hitPartialEnd;
        private float _hintUntil;
        private bool _cabin;
        private bool _seatListening;
        private Transform _plate;
        private Vector3 _labelBottom;
        private Vector3 _labelCenter;
        private bool _splashShown;
        private static Texture2D _splash;
        private string _plateText = string.Empty;

        /// <summary>Множитель громкости снаружи кабины.</summary>
        public float Duck { get; set; } = 1f;

        public string PreparationStatus => _hostPreparationText.Value;
        public bool IsPlaying => _playing.Value;
        public string Source => _source.Value;
        public string Title => _title.Value;
        public bool IsPrepared => _prepared;
        public bool IsMissingFile => _missing;
        public float Length => KnownLength;
        public string DisplayTitle => string.IsNullOrEmpty(_source.Value)
            ? string.Empty
            : string.IsNullOrEmpty(_title.Value) ? _source.Value : _title.Value;
        public bool IsBuffering => _buffering;
        internal float? AutoNextDelayForTests { get; set; }
        public bool VideoIsPlaying => _video != null && _video.isPlaying;
        public bool HasFailed => _failed;
        public double VideoTime => _video != null ? _video.time : 0d;
        public float ExpectedPosition
        {
            get
            {
                // The same clock as the server, fed from the local anchor copy and KnownLength.
                return CinemaClock.Position(_localAnchorPosition, Time.time - _localAnchorTime, _playing.Value, KnownLength);
            }
        }
        /// <summary>
        /// True only on the server side once spawned, which on a listening game means the host; it
        /// gates host-only work.
        /// </summary>
        public bool CanControl => IsNetworkSpawned && IsServerInitialized;
        public CinemaConfig Config => _config;
        public void ShowHint(string text, float seconds = 3f)
        {
            _hint = text ?? string.Empty;
            _hintUntil = Time.time + seconds;
        }
        public IReadOnlyList<CinemaEntry> Entries
        {
            get
            {
                // Loaded on first access and cached until cleared.
                return _entries ?? (_entries = CinemaPlaylist.Load());
            }
        }
        private bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        // Длина есть только загруженная.
        private float KnownLength => _length > 0f ? _length : _prepared && _video != null ? (float)_video.length : 0f;

        /// <summary>
        /// Only stores references; CacheComponents in Awake configures whatever is assigned by
        /// then.
        /// </summary>
        public void Configure(CinemaConfig config, VideoPlayer video, AudioSource audio, Renderer screen, TMP_Text label)
        {
            _config = config;
            _video = video;
            _audio = audio;
            _screen = screen;
            _label = label;
        }

        /// <summary>
        /// -1 means no position in the list yet.
        /// </summary>
        private int _cursor = -1;
        private string _loadedSource = string.Empty;
        /// <summary>
        /// -1 differs from the SyncVars' initial 0, so the first client Update adopts the anchor
        /// and forces a seek.
        /// </summary>
        private int _seenStamp = -1;
        private int _seenCommand = -1;
        /// <summary>
        /// YouTube ids waiting to download; _ytOrder below holds finished files in order.
        /// </summary>
        private readonly Queue<string> _ytQueue = new Queue<string>();
        private readonly List<string> _ytOrder = new List<string>();
        private readonly HashSet<string> _convertFailed = new HashSet<string>();
        /// <summary>
        /// -1 until the first frame a finished film is seen.
        /// </summary>
        private float _finishedAt = -1f;
        private string _hint = string.Empty;

        public string PlaceName => Loc.T("place.cinema");
        public bool IsActive => IsNetworkSpawned && _playing.Value && !string.IsNullOrEmpty(_source.Value);
        public string Detail => DisplayTitle;
        public string RadioKey => "cinema";
        public void SetSeatListening(bool seated) => _seatListening = seated;
        public float SpatialBlend => _audio != null ? _audio.spatialBlend : 1f;
        /// <summary>
        /// A picture exists only when spawned, with a source set and the player prepared, neither
        /// missing nor failed.
        /// </summary>
        public bool HasPicture => IsNetworkSpawned && !string.IsNullOrEmpty(_source.Value) && _prepared && !_missing && !_failed;
        public Texture ScreenTexture => _texture;
        public float DopplerLevel => _audio != null ? _audio.dopplerLevel : 1f;
        public void SetCabinListening(bool listening)
        {
            _cabin = listening;
            // Snaps the blend at once, and Update then holds it at the same target.
            if (_audio != null) _audio.spatialBlend = listening ? 0f : 1f;
        }

        #region статус и строка
        private void OnEnable()
        {
            // Registered only while enabled, so the registry lists only active screens.
            PlaceStatusRegistry.Register(this);
        }

        private void OnDisable()
        {
            PlaceStatusRegistry.Unregister(this);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Хост качает сам, в отличие от клиента; и не ждёт первой ссылки от игрока.
            YtDlpInstaller.Prepare();
        }
        #endregion
    }
}
