/*
 * Holds every tuning value of the day/night cycle as an asset created from the editor menu. It
 * covers day length and start hour, sun and moon light, ambient and fog colours, procedural-sky
 * settings, lamps, post-processing levels and nature-sound volumes. Each setting is a private
 * serialized field exposed through a read-only property, so runtime code can read it but not
 * change it through this class. Several values use the same units as the DayCycleMath parameters:
 * hours, degrees of sun elevation, and a 0..1 daylight factor.
 */
using UnityEngine;

namespace MineRex.World
{
    /// <summary>
    /// Тонкая настройка день/ночь: длина суток, час старта, цвета/интенсивность солнца и окружения.
    /// </summary>
    [CreateAssetMenu(fileName = "DayCycleConfig", menuName = "MineRex/World/Day Cycle Config")]
    public sealed class DayCycleConfig : ScriptableObject
    {
        /// <summary>
        /// Converts inspector minutes to seconds. The 0.5 minimum keeps the day at 30 s or longer,
        /// and the default 24 minutes gives one game hour per real minute.
        /// </summary>
        public float DayLengthSeconds => _dayLengthMinutes * 60f;
        public float StartHour => _startHour;
        public float SunAzimuth => _sunAzimuth;

        public float TwilightDegrees => _twilightDegrees;
        public float GoldenDegrees => _goldenDegrees;
        public Color NoonColor => _noonColor;
        public Color SunsetColor => _sunsetColor;
        public float NoonIntensity => _noonIntensity;
        public Color MoonColor => _moonColor;
        public float MoonIntensity => _moonIntensity;
        public Color DayAmbient => _dayAmbient;
        public Color NightAmbient => _nightAmbient;
        public Color DayFog => _dayFog;
        public Color NightFog => _nightFog;

        public Color SkyDayTint => _skyDayTint;
        public Color SkyDuskTint => _skyDuskTint;
        public Color SkyNightTint => _skyNightTint;
        public float DayExposure => _dayExposure;
        public float NightExposure => _nightExposure;
        public float DayAtmosphere => _dayAtmosphere;
        public float DuskAtmosphere => _duskAtmosphere;
        public float NightAtmosphere => _nightAtmosphere;
        public float DaySunSize => _daySunSize;
        public Color DuskFog => _duskFog;
        public float DayFogDensity => _dayFogDensity;
        public float DuskFogDensity => _duskFogDensity;
        public float NightFogDensity => _nightFogDensity;

        public float StarsBelowDaylight => _starsBelowDaylight;

        public float LampsOnBelowDaylight => _lampsOnBelowDaylight;
        public float LampsFullBelowDaylight => _lampsFullBelowDaylight;
        public Color LampColor => _lampColor;
        public int LampPoolSize => _lampPoolSize;
        public float LampRange => _lampRange;
        public float LampIntensity => _lampIntensity;
        public float LampGlow => _lampGlow;

        public float BloomThreshold => _bloomThreshold;
        public float BloomDay => _bloomDay;
        public float BloomNight => _bloomNight;
        public float BloomScatter => _bloomScatter;
        public float PostExposure => _postExposure;
        public float VignetteDay => _vignetteDay;
        public float VignetteNight => _vignetteNight;
        public float SaturationDay => _saturationDay;
        public float SaturationDusk => _saturationDusk;
        public float SaturationNight => _saturationNight;
        public Color FilterDay => _filterDay;
        public Color FilterDusk => _filterDusk;
        public Color FilterNight => _filterNight;

        public float WindVolume => _windVolume;
        public float CricketsVolume => _cricketsVolume;

        /// <summary>
        /// Field initializers only seed newly created assets; a saved asset keeps its serialized
        /// values, so changing a default here does not update existing configs.
        /// </summary>
        [Header("Время")]
        [Tooltip("Сколько длятся игровые сутки, минут реального времени")]
        [SerializeField, Min(0.5f)] private float _dayLengthMinutes = 24f;
        [Tooltip("Какой час в момент запуска игры хостом")]
        [SerializeField, Range(0f, 24f)] private float _startHour = 10f;
        [Tooltip("Поворот пути солнца вокруг вертикали, °")]
        [SerializeField] private float _sunAzimuth = 30f;
        [Tooltip("Сумерки: солнце от −X до +X градусов над горизонтом — плавный переход день/ночь")]
        [SerializeField, Min(0f)] private float _twilightDegrees = 8f;
        [Tooltip("Закатные цвета, пока солнце ниже стольких градусов")]
        [SerializeField, Min(0f)] private float _goldenDegrees = 15f;

        [Header("Солнце")]
        [SerializeField] private Color _noonColor = new Color(1f, 0.96f, 0.88f);
        [SerializeField] private Color _sunsetColor = new Color(1f, 0.55f, 0.3f);
        [SerializeField, Min(0)] private float _noonIntensity = 1.3f;

        [Header("Луна (ночной свет — тот же источник, слабый и холодный)")]
        [SerializeField] private Color _moonColor = new Color(0.45f, 0.55f, 0.85f);
        [SerializeField, Min(0)] private float _moonIntensity = 0.18f;

        [Header("Окружение")]
        [SerializeField] private Color _dayAmbient = new Color(0.55f, 0.6f, 0.7f);
        [SerializeField] private Color _nightAmbient = new Color(0.06f, 0.07f, 0.12f);
        [SerializeField] private Color _dayFog = new Color(0.7f, 0.78f, 0.86f);
        [SerializeField] private Color _nightFog = new Color(0.03f, 0.04f, 0.08f);

        [Header("Небо (7.4f)")]
        [Tooltip("Оттенок процедурного неба днём, на закате и ночью; серый (0,5) — нейтральный")]
        [SerializeField] private Color _skyDayTint = new Color(0.5f, 0.5f, 0.5f);
        /// <summary>
        /// Against the 0.5 neutral grey, the dusk default pushes the sky toward blue and the night
        /// default darkens it further.
        /// </summary>
        [SerializeField] private Color _skyDuskTint = new Color(0.46f, 0.5f, 0.86f);
        [SerializeField] private Color _skyNightTint = new Color(0.12f, 0.17f, 0.34f);
        [Tooltip("Яркость неба: днём и ночью (ночью свет «луны» не должен делать небо голубым)")]
        [SerializeField, Min(0)] private float _dayExposure = 1.25f;
        [SerializeField, Min(0)] private float _nightExposure = 0.06f;
        [Tooltip("Толщина атмосферы: днём, на закате (краснее у горизонта), ночью")]
        [SerializeField, Min(0.1f)] private float _dayAtmosphere = 1f;
        [SerializeField, Min(0.1f)] private float _duskAtmosphere = 1.25f;
        [SerializeField, Min(0.1f)] private float _nightAtmosphere = 0.4f;
        [Tooltip("Размер диска солнца днём (ночью диска нет)")]
        [SerializeField, Min(0)] private float _daySunSize = 0.04f;

        [Header("Туман и горизонт (7.4f)")]
        [Tooltip("Цвет у горизонта на закате; днём и ночью — «Day Fog» и «Night Fog» выше. " +
                 "Им же красятся туман и «земля» неба")]
        [SerializeField] private Color _duskFog = new Color(0.95f, 0.66f, 0.5f);

        [Tooltip("Плотность экспоненциального тумана хаба: днём, на закате, ночью " +
                 "(дальше сотен метров мир уходит в дымку)")]
        [SerializeField, Min(0f)] private float _dayFogDensity = 0.0011f;
        [SerializeField, Min(0f)] private float _duskFogDensity = 0.0018f;
        [SerializeField, Min(0f)] private float _nightFogDensity = 0.0016f;

        /// <summary>
        /// With twilight at 8°, a daylight of 0.4 corresponds to a sun elevation of about −1°, so
        /// by default stars appear just after the sun sets.
        /// </summary>
        [Tooltip("Звёзды появляются, когда день (0..1) меньше этого значения")]
        [SerializeField, Range(0.05f, 0.9f)] private float _starsBelowDaylight = 0.4f;

        [Header("Фонари и ночной свет (7.4g)")]
        [Tooltip("Фонари начинают разгораться, когда день (0..1) меньше первого значения, " +
                 "и горят на полную, когда меньше второго")]
        [SerializeField, Range(0.05f, 0.95f)] private float _lampsOnBelowDaylight = 0.75f;
        [SerializeField, Range(0f, 0.9f)] private float _lampsFullBelowDaylight = 0.05f;
        [SerializeField] private Color _lampColor = new Color(1f, 0.78f, 0.5f);
        [Tooltip("Настоящих источников света у фонарей мало: пул переезжает к ближайшим " +
                 "к камере фонарям (остальные только светятся)")]
        [SerializeField, Min(1)] private int _lampPoolSize = 8;
        [SerializeField, Min(1f)] private float _lampRange = 16f;
        [SerializeField, Min(0f)] private float _lampIntensity = 2.4f;
        /// <summary>
        /// The default glow of 2.5 is above the default bloom threshold of 1, so it lies in the
        /// range bloom responds to.
        /// </summary>
        [Tooltip("Яркость свечения головок фонарей (эмиссия) на полной ночи")]
        [SerializeField, Min(0f)] private float _lampGlow = 2.5f;

        [Header("Постобработка (7.4h)")]
        [Tooltip("Bloom светит только то, что ярче порога (HDR): неон, окна, фонари; " +
                 "обычные поверхности не засвечиваются")]
        [SerializeField, Min(0f)] private float _bloomThreshold = 1f;
        /// <summary>
        /// Bloom strength rises from 0.15 by day to 0.9 at night, six times stronger.
        /// </summary>
        [SerializeField, Min(0f)] private float _bloomDay = 0.15f;
        [SerializeField, Min(0f)] private float _bloomNight = 0.9f;
        [SerializeField, Range(0f, 1f)] private float _bloomScatter = 0.65f;
        /// <summary>
        /// A value of +0.55 EV multiplies frame brightness by 2^0.55, about 1.46.
        /// </summary>
        [Tooltip("Компенсация экспозиции: тонмаппинг ACES затемняет кадр, подтягиваем яркость " +
                 "(ступени EV)")]
        [SerializeField, Range(-2f, 2f)] private float _postExposure = 0.55f;
        [SerializeField, Range(0f, 0.6f)] private float _vignetteDay = 0.16f;
        [SerializeField, Range(0f, 0.6f)] private float _vignetteNight = 0.3f;
        [Tooltip("Насыщенность в процентах (−100…100) днём, на закате и ночью")]
        [SerializeField, Range(-100f, 100f)] private float _saturationDay = 8f;
        [SerializeField, Range(-100f, 100f)] private float _saturationDusk = 16f;
        [SerializeField, Range(-100f, 100f)] private float _saturationNight = -14f;
        [Tooltip("Цветовой фильтр кадра: нейтральный днём, тёплый на закате, холодный ночью")]
        [SerializeField] private Color _filterDay = Color.white;
        [SerializeField] private Color _filterDusk = new Color(1f, 0.86f, 0.74f);
        [SerializeField] private Color _filterNight = new Color(0.82f, 0.9f, 1f);

        [Header("Звуки природы")]
        [Tooltip("Ветер днём, громкость 0..1")]
        [SerializeField, Range(0f, 1f)] private float _windVolume = 0.12f;
        [Tooltip("Сверчки ночью, громкость 0..1")]
        [SerializeField, Range(0f, 1f)] private float _cricketsVolume = 0.08f;
    }
}
