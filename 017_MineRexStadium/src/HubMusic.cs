/*
 * Creates one persistent music object after the first scene loads and keeps a single looping,
 * non-spatial AudioSource alive across scene changes. Each frame, Update asks HubMusicRules which
 * track the active scene wants and how loud it should be. It then eases the source's volume toward
 * that level. When the wanted track differs from the loaded one, the volume fades to zero first
 * and the clip is swapped only after that. In hub scenes, InsideVenue measures the listener
 * against the cinema and stadium volumes, and MusicDuck can force silence.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineRex.Stadium
{
    /// <summary>
    /// Background music of the menu and the hub, chosen by <see cref="HubMusicRules"/>: one
    /// persistent object, switched by scene, fading between tracks. In the hub it goes quiet
    /// while the listener stands inside the cinema or the stadium (see <see cref="VenueAmbience"/>).
    /// </summary>
    public sealed class HubMusic : MonoBehaviour
    {
        public const string ObjectName = "HubMusic";

        /// <summary>
        /// Volume units per second: fading the menu level of 0.55 to zero takes about 0.92 s.
        /// </summary>
        private const float FadePerSecond = 0.6f;
        /// <summary>
        /// Seconds between searches for a missing cinema, stadium or listener, so
        /// FindAnyObjectByType does not run every frame.
        /// </summary>
        private const float SearchEvery = 2f;

        private AudioSource _source;
        private AudioClip _menu;
        private AudioClip _hub;

        private StadiumMusic _stadium;
        private Cinema.CinemaScreen _cinema;
        private AudioListener _listener;
        private float _searchTimer;

        private float _level;
        private HubMusicRules.Track _playing;

        public string CurrentTrack =>
            _source != null && _playing != HubMusicRules.Track.None && _source.clip != null
                ? _source.clip.name
                : string.Empty;

        public float Level => _level;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // Skipped in batch mode, and when an object of this name already exists, so only one
            // copy is made.
            if (Application.isBatchMode || GameObject.Find(ObjectName) != null) return;
            GameObject go = new GameObject(ObjectName);
            DontDestroyOnLoad(go);
            go.AddComponent<HubMusic>();
        }

        private void Awake()
        {
            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = true;
            _source.spatialBlend = 0f;
            _source.volume = 0f;
            _menu = Resources.Load<AudioClip>("Music/menu");
            _hub = Resources.Load<AudioClip>("Music/hub");
        }

        private void Update()
        {
            HubMusicRules.Track want = HubMusicRules.For(SceneManager.GetActiveScene().name);
            Core.GameSettings settings = Core.SettingsService.CurrentOrNull();
            // Without settings, the music setting counts as 1. For example, the hub outside a
            // venue at MusicVolume 0.5 gives 0.28 × 0.5 = 0.14.
            float target = HubMusicRules.Volume(want, settings != null ? settings.MusicVolume : 1f, InsideVenue(want));
            if (Core.MusicDuck.IsActive) target = 0f;

            // On a change of scene, swap only once the old level has faded out.
            if (want != _playing)
            {
                target = 0f;
                // The 0.001 threshold lets the swap happen once MoveTowards has reached zero.
                if (_level <= 0.001f) Switch(want);
            }

            // Unscaled time keeps the fade moving even when Time.timeScale is 0.
            _level = Mathf.MoveTowards(_level, target, Time.unscaledDeltaTime * FadePerSecond);
            _source.volume = _level;
        }

        private void Switch(HubMusicRules.Track track)
        {
            _playing = track;
            AudioClip clip = track switch
            {
                HubMusicRules.Track.Menu => _menu,
                HubMusicRules.Track.Hub => _hub,
                _ => null,
            };
            _source.Stop();
            _source.clip = clip;
            if (clip != null) _source.Play();
        }

        private bool InsideVenue(HubMusicRules.Track track)
        {
            if (track != HubMusicRules.Track.Hub) return false;

            // The timer starts at 0, so the first hub frame searches at once.
            _searchTimer -= Time.unscaledDeltaTime;
            if (_searchTimer <= 0f)
            {
                // Destroyed Unity objects compare equal to null, so after a scene change the stale
                // references trigger a fresh search.
                if (_cinema == null || _stadium == null || _listener == null)
                {
                    _searchTimer = SearchEvery;
                    if (_cinema == null) _cinema = FindAnyObjectByType<Cinema.CinemaScreen>();
                    if (_stadium == null) _stadium = FindAnyObjectByType<StadiumMusic>();
                    if (_listener == null) _listener = FindAnyObjectByType<AudioListener>();
                }
            }
            if (_listener == null) return false;

            Vector3 ear = _listener.transform.position;
            return (_cinema != null
                    && VenueAmbience.IsInside(ear, _cinema.transform.position,
                        _cinema.transform.rotation, VenueAmbience.CinemaHalf))
                || (_stadium != null
                    && VenueAmbience.IsInside(ear, _stadium.transform.position,
                        _stadium.transform.rotation, VenueAmbience.StadiumHalf));
        }
    }
}
