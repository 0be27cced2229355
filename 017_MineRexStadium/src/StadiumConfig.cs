/*
 * Holds the stadium music's tuning as a ScriptableObject asset made from the
 * MineRex/Stadium/Config menu; each value is a private serialized field read through a getter-only
 * property.
 */
using UnityEngine;

namespace MineRex.Stadium
{
    /// <summary>
    /// Tuning of the stadium music: assigned on the prefab asset, never edited in code.
    /// </summary>
    [CreateAssetMenu(fileName = "StadiumConfig", menuName = "MineRex/Stadium/Config")]
    public sealed class StadiumConfig : ScriptableObject
    {
        /// <summary>
        /// In seconds. Per its tooltip, a client seeks its track when it drifts from the shared
        /// clock by more than this; Min keeps it at 0.1 or above in the Inspector.
        /// </summary>
        [Tooltip("Расхождение с общей минутой, больше которого клиент перематывает трек, с")]
        [SerializeField, Min(0.1f)] private float _driftLimit = 0.6f;

        [Tooltip("Как часто сервер обновляет якорь времени, пока играет музыка, с")]
        [SerializeField, Min(0.5f)] private float _refreshSeconds = 2f;

        [Tooltip("Громкость при первом запуске, 0–1")]
        [SerializeField, Range(0f, 1f)] private float _defaultVolume = 0.7f;

        [Tooltip("Шаг кнопок громкости")]
        [SerializeField, Range(0.05f, 0.5f)] private float _volumeStep = 0.1f;

        [Tooltip("Слышно на таком расстоянии от колонок, м")]
        [SerializeField, Min(5f)] private float _hearDistance = 60f;

        /// <summary>
        /// In megabytes. Per its tooltip, larger files are streamed instead of loaded whole.
        /// </summary>
        [Tooltip("Файлы тяжелее этого играются потоком (а не загружаются целиком), МБ")]
        [SerializeField, Min(1f)] private float _streamAboveMegabytes = 15f;

        public float DriftLimit => _driftLimit;
        public float RefreshSeconds => _refreshSeconds;
        public float DefaultVolume => _defaultVolume;
        public float VolumeStep => _volumeStep;
        public float HearDistance => _hearDistance;
        public float StreamAboveMegabytes => _streamAboveMegabytes;
    }
}
