/*
 * Plays recorded nature loops on top of the day cycle's synthesized ones, weighting each layer by
 * the world clock's daylight and the user's ambient volume. Awake loads the volume config and each
 * clip from Resources and resolves the clock once; a layer with no source or no clip stays silent
 * for good. Update recomputes every layer's volume each frame, and Apply starts or stops the
 * source around a 0.001 threshold.
 */
using MineRex.Core;
using UnityEngine;

namespace MineRex.World
{
    /// <summary>
    /// Звук природы поверх синтеза циклов. Записи лежат в Resources/Nature; без файла
    /// слой молчит. Громкости из NatureAmbienceConfig, дневные и ночные слои
    /// идут за часами мира.
    /// </summary>
    public sealed class NatureAmbience : MonoBehaviour
    {
        [Tooltip("Записи природы: ветер, птицы, вода, ночь, город. Без файла слой молчит.")]
        [SerializeField]
        private AudioSource _wind;
        [SerializeField] private AudioSource _birds;
        [SerializeField] private AudioSource _water;
        [SerializeField] private AudioSource _night;
        [SerializeField] private AudioSource _town;

        [Tooltip("Радиус слышимости слоёв, м. Ветер и птицы — по всему миру, вода и город — рядом.")]
        [SerializeField, Min(1f)]
        private float _radius = 60f;

        [Tooltip("Полусумерки, °: как быстро день сменяется ночью")]
        [SerializeField, Min(0f)]
        private float _twilightDegrees = 8f;

        private NatureAmbienceConfig _config;
        private IWorldClock _clock;

        /// <summary>
        /// Counts only layers playing right now, so layers stopped for low volume drop out.
        /// </summary>
        public int ActiveLayers => Count(_wind) + Count(_birds) + Count(_water)
            + Count(_night) + Count(_town);

        private static int Count(AudioSource source)
        {
            return source != null && source.isPlaying ? 1 : 0;
        }

        private void Awake()
        {
            _config = Resources.Load<NatureAmbienceConfig>("Nature/NatureAmbienceConfig");
            // Resolved once; without a registered clock at this point Update treats the hour as
            // noon.
            _clock = ServiceLocator.TryGet<IWorldClock>(out IWorldClock clock) ? clock : null;

            Prepare(_wind, "Nature/wind");
            Prepare(_birds, "Nature/birds");
            Prepare(_water, "Nature/river");
            Prepare(_night, "Nature/night");
            Prepare(_town, "Nature/town");
        }

        private static void Prepare(AudioSource source, string resourcePath)
        {
            if (source == null)
            {
                return;
            }

            // A missing clip leaves source.clip unset, and Apply skips such a source from then on.
            AudioClip clip = Resources.Load<AudioClip>(resourcePath);
            if (clip == null)
            {
                return;
            }

            source.clip = clip;
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.volume = 0f;
            // Starts silently; the first Update either raises the volume or stops the source.
            source.Play();
        }

        private void Update()
        {
            float ambient = SettingsService.CurrentOrNull()?.AmbientVolume ?? 1f;
            // Uses its own twilight width, not the cycle config's, so its change from day to night
            // can differ from the lighting.
            float daylight = DayCycleMath.Daylight(
                _clock != null ? _clock.Hour : 12f, _twilightDegrees);

            // Wind weighs 0.4 at night and 1 by day, birds follow daylight, night the reverse,
            // water and town stay constant; e.g. wind 0.14 at night with ambient 1 gives 0.14 ×
            // 0.4 = 0.056. Without config every layer gets 0 and is stopped.
            Apply(_wind, _config != null ? _config.WindVolume : 0f,
                Mathf.Lerp(0.4f, 1f, daylight), ambient);
            Apply(_birds, _config != null ? _config.BirdsVolume : 0f, daylight, ambient);
            Apply(_water, _config != null ? _config.WaterVolume : 0f, 1f, ambient);
            Apply(_night, _config != null ? _config.NightVolume : 0f, 1f - daylight, ambient);
            Apply(_town, _config != null ? _config.TownVolume : 0f, 1f, ambient);
        }

        private static void Apply(AudioSource source, float configured, float weight,
            float ambient)
        {
            if (source == null || source.clip == null)
            {
                return;
            }

            // Only the weight is clamped to 0..1; configured and ambient are used as they come.
            float volume = configured * Mathf.Clamp01(weight) * ambient;
            source.volume = volume;

            // Layers quieter than 0.001 are stopped instead of playing inaudibly, and start again
            // once the volume rises.
            if (volume > 0.001f && !source.isPlaying)
            {
                source.Play();
            }
            else if (volume <= 0.001f && source.isPlaying)
            {
                source.Stop();
            }
        }
    }
}
