/*
 * Holds the cinema's inspector-edited settings as a ScriptableObject asset, created from the
 * MineRex/Cinema/Config menu, and exposes each field through a read-only property. Most properties
 * return their field unchanged. A few derive values: transfer speed and cache limit are converted
 * to bytes, the service URL falls back to DefaultServerUrl when blank and is normalised otherwise,
 * and the token prefers the COA_CINEMA_TOKEN environment variable.
 */
using UnityEngine;

namespace MineRex.Cinema
{
    /// <summary>
    /// Настройки кинозала. Папка с фильмами и playlist.json: %USERPROFILE%/Documents/MineRex —
    /// её видно без поиска, в ней же можно и быстро всё стереть. Папка Video в данных приложения
    /// подхватывается только как запасной вариант, если «Документы» недоступны.
    /// </summary>
    [CreateAssetMenu(fileName = "CinemaConfig", menuName = "MineRex/Cinema/Config")]
    public sealed class CinemaConfig : ScriptableObject
    {
        /// <summary>
        /// Defaults to DefaultServerUrl, and CinemaServerUrl also falls back to it when the field
        /// is cleared to whitespace.
        /// </summary>
        [Header("Кино-сервис на VPS (14.11h)")]
        [Tooltip("Базовый URL кино-сервиса для скачивания YouTube на dedicated-сервере; пусто — адрес по умолчанию")]
        [SerializeField] string _cinemaServerUrl = DefaultServerUrl;

        /// <summary>
        /// Serves both as the field's default and as the fallback in CinemaServerUrl.
        /// </summary>
        internal const string DefaultServerUrl = "http://203.0.113.10:8790";

        /// <summary>
        /// An empty field is returned by CinemaServerToken only when the environment variable is
        /// also unset or empty.
        /// </summary>
        [Tooltip("Токен доступа к кино-сервису; пусто — берётся из переменной окружения COA_CINEMA_TOKEN (предпочтительно для прод-сервера)")]
        [SerializeField] string _cinemaServerToken;

        /// <summary>
        /// TransferBytesPerSecond converts this, so 2 MB/s becomes 2,097,152 bytes/s, while 0 stays
        /// 0, meaning no limit.
        /// </summary>
        [Tooltip("Общий лимит раздачи файла фильма с хоста, МБ/с; 0 — без ограничения")]
        [SerializeField, Min(0)] float _transferMegabytesPerSecond;

        /// <summary>
        /// The inspector keeps this at 64 or above, and MaxVideoTextureSize exposes it unchanged.
        /// </summary>
        [Tooltip("Максимальная сторона видеотекстуры; 3840 поддерживает 4K без увеличения исходника")]
        [SerializeField, Min(64)] int _maxVideoTextureSize = 3840;

        /// <summary>
        /// Exposed as ScreenBottomExtension in metres; the inspector keeps it non-negative.
        /// </summary>
        [Tooltip("Насколько опустить нижний край полотна большого зала, м; верх остаётся на месте")]
        [SerializeField, Min(0f)] float _screenBottomExtension = 1.5f;

        /// <summary>
        /// Exposed as ExtendedScreenFrame; if no mesh is assigned, the property returns null.
        /// </summary>
        [SerializeField] Mesh _extendedScreenFrame;

        /// <summary>
        /// Hall lighting values that the properties below expose unchanged; the inspector limits
        /// the ambient level to 0..0.3.
        /// </summary>
        [Header("Видимость кресел и проходов")]
        [SerializeField, Range(0f, 0.3f)] float _darkHallAmbient = 0.12f;
        [SerializeField, Min(0f)] float _seatFillIntensity = 40f;
        [SerializeField, Min(1f)] float _seatFillRange = 28f;
        [SerializeField] Color _aisleLightColor = new(0.35f, 0.65f, 0.8f);
        [SerializeField, Min(0f)] float _aisleLightEmission = 1.2f;

        /// <summary>
        /// Side sconce settings: the inspector floor is 0.1 for the range and 0 for the other
        /// numbers.
        /// </summary>
        [Header("Дежурный свет боковых бра")]
        [SerializeField, Min(0f)] float _sideLightIntensity = 1.8f;
        [SerializeField, Min(0.1f)] float _sideLightRange = 18f;
        [SerializeField] Color _sideLightColor = new(1f, 0.63f, 0.28f);
        [SerializeField, Min(0f)] float _sideLightEmission = 1.5f;

        /// <summary>
        /// These getters pass fields through, with no checks beyond the inspector attributes.
        /// </summary>
        public int MaxVideoTextureSize => _maxVideoTextureSize;
        public float ScreenBottomExtension => _screenBottomExtension;
        public Mesh ExtendedScreenFrame => _extendedScreenFrame;
        public float DarkHallAmbient => _darkHallAmbient;
        public float SeatFillIntensity => _seatFillIntensity;
        public float SeatFillRange => _seatFillRange;
        public Color AisleLightColor => _aisleLightColor;
        public float AisleLightEmission => _aisleLightEmission;
        public float SideLightIntensity => _sideLightIntensity;
        public float SideLightRange => _sideLightRange;
        public Color SideLightColor => _sideLightColor;
        public float SideLightEmission => _sideLightEmission;

        [Tooltip("Включать следующий фильм из списка, когда этот досмотрели (на последнем останавливается)")]
        [SerializeField] bool _autoPlayNext = true;
        [Tooltip("Пауза между концом фильма и следующим, с")]
        [SerializeField, Min(0f)] float _autoNextDelay = 4f;

        [Tooltip("Расхождение с общей минутой, больше которого клиент перематывает видео, с")]
        [SerializeField, Min(0.1f)] float _driftLimit = 0.6f;
        [Tooltip("Как часто сервер обновляет якорь времени, пока идёт фильм, с")]
        [SerializeField, Min(0.5f)] float _refreshSeconds = 2f;
        [Tooltip("Шаг кнопок перемотки, с")]
        [SerializeField, Min(1f)] float _seekStep = 30f;
        /// <summary>
        /// The inspector limits volume to 0..1; the default is 0.8.
        /// </summary>
        [SerializeField, Range(0f, 1f)] float _volume = 0.8f;
        [Tooltip("Слышно на таком расстоянии от экрана, м")]
        [SerializeField, Min(1f)] float _hearDistance = 25f;
        /// <summary>
        /// Exposed as MaxLinkLength; the inspector keeps it at 16 or above, with a default of 1000.
        /// </summary>
        [SerializeField, Min(16)] int _maxLinkLength = 1000;

        [Tooltip("Сколько кусков по 64 КБ клиент держит запрошенными одновременно (16×64 КБ = 1 МБ в пути при буфере Steam 16 МБ)")]
        [SerializeField, Range(1, 32)] int _transferWindow = 16;
        /// <summary>
        /// CacheLimitBytes converts this with a long multiply, because the default 20000 MB is
        /// 20,971,520,000 bytes, past the int range.
        /// </summary>
        [Tooltip("Сколько места занимает кэш скачанных фильмов у зрителя, МБ")]
        [SerializeField, Min(500)] int _cacheLimitMegabytes = 20000;

        public bool AutoPlayNext => _autoPlayNext;
        public float AutoNextDelay => _autoNextDelay;
        /// <summary> Лимит раздачи с хоста, байт/с; 0 — без ограничения. </summary>
        public float TransferBytesPerSecond => _transferMegabytesPerSecond * 1024f * 1024f;
        /// <summary> Сколько кусков клиент держит запрошенными одновременно. </summary>
        public int TransferWindow => _transferWindow;
        /// <summary> Кэш у зрителя, байт. </summary>
        public long CacheLimitBytes => _cacheLimitMegabytes * (long)(1024 * 1024);

        /// <summary> Базовый адрес кино-сервиса; пусто — встроенный дефолт. </summary>
        public string CinemaServerUrl =>
            string.IsNullOrWhiteSpace(_cinemaServerUrl)
                ? DefaultServerUrl
                : CinemaServerFetch.NormalizeBaseUrl(_cinemaServerUrl);

        /// <summary> Токен: env имеет приоритет над инспектором (прод-сервер без секрета в ассете). </summary>
        public string CinemaServerToken
        {
            get
            {
                // An empty variable counts as unset, so the inspector field is returned, and it
                // may itself be null or empty.
                var env = System.Environment.GetEnvironmentVariable("COA_CINEMA_TOKEN");
                return string.IsNullOrEmpty(env) ? _cinemaServerToken : env;
            }
        }

        /// <summary>
        /// Timing, seek, audio and link limits are exposed exactly as stored.
        /// </summary>
        public float DriftLimit => _driftLimit;
        public float RefreshSeconds => _refreshSeconds;
        public float SeekStep => _seekStep;
        public float Volume => _volume;
        public float HearDistance => _hearDistance;
        public int MaxLinkLength => _maxLinkLength;
    }
}
