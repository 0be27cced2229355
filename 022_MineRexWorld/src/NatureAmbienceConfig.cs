/*
 * Holds the five volumes of the nature layers as a ScriptableObject asset that NatureAmbience
 * loads from Resources; the defaults give a quiet background.
 */
using UnityEngine;

namespace MineRex.World
{
    /// <summary>
    /// Громкости природного слоя. Читается из Resources один раз в Awake
    /// у NatureAmbience. Дефолты — тихий фон.
    /// </summary>
    [CreateAssetMenu(fileName = "NatureAmbienceConfig",
        menuName = "MineRex/World/Nature Ambience Config")]
    public sealed class NatureAmbienceConfig : ScriptableObject
    {
        /// <summary>
        /// Same path that NatureAmbience passes to Resources.Load: relative to a Resources folder
        /// and without file extension.
        /// </summary>
        public const string ResourcePath = "Nature/NatureAmbienceConfig";

        [Header("Ветер (весь мир)")]
        [SerializeField, Range(0f, 1f)]
        private float _windVolume = 0.14f;

        [Header("Птицы (день)")]
        [SerializeField, Range(0f, 1f)]
        private float _birdsVolume = 0.10f;

        [Header("Вода (Енисей, рядом)")]
        [SerializeField, Range(0f, 1f)]
        private float _waterVolume = 0.16f;

        [Header("Ночь (сверчки, после заката)")]
        [SerializeField, Range(0f, 1f)]
        private float _nightVolume = 0.09f;

        [Header("Город (гул площади, рядом)")]
        [SerializeField, Range(0f, 1f)]
        private float _townVolume = 0.07f;

        public float WindVolume => _windVolume;
        public float BirdsVolume => _birdsVolume;
        public float WaterVolume => _waterVolume;
        public float NightVolume => _nightVolume;
        public float TownVolume => _townVolume;

        /// <summary>
        /// Stores the values as given; the Range attributes limit only the inspector, so values
        /// outside 0..1 are kept and then reach the audio sources through NatureAmbience.
        /// </summary>
        public void SetVolumes(float wind, float birds, float water, float night, float town)
        {
            _windVolume = wind;
            _birdsVolume = birds;
            _waterVolume = water;
            _nightVolume = night;
            _townVolume = town;
        }
    }
}
