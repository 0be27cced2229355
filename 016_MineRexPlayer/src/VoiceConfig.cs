/*
 * Inspector-edited asset holding voice distances, a packet size limit and a playback buffer
 * length. Its read-only properties clamp the distances into a consistent order.
 */
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Настройка голоса: слышимость рядом, дальность пересылки, размер пакета
    /// и буфер воспроизведения.
    /// </summary>
    [CreateAssetMenu(fileName = "VoiceConfig", menuName = "MineRex/Player/Voice Config")]
    public sealed class VoiceConfig : ScriptableObject
    {
        [Header("Слышимость (3D-звук на персонаже)")]
        [Tooltip("До этого расстояния — полная громкость, м")]
        [SerializeField, Min(0.1f)]
        private float _minDistance = 2f;

        [Tooltip("Дальше — не слышно, м")]
        [SerializeField, Min(1f)]
        private float _maxDistance = 25f;

        [Tooltip("Сервер не пересылает голос дальше этого (экономия трафика), м")]
        [SerializeField, Min(1f)]
        private float _relayDistance = 30f;

        [Header("Пакеты")]
        [Tooltip("Больше — пакет отбрасывается (защита), байт")]
        [SerializeField, Min(256)]
        private int _maxPacketBytes = 8 * 1024;

        [Tooltip("Буфер воспроизведения, секунд (больше — плавнее, но с задержкой)")]
        [SerializeField, Range(0.2f, 2f)]
        private float _bufferSeconds = 0.6f;

        public float MinDistance => _minDistance;
        /// <summary>
        /// Keeps the fade range non-empty: with a minimum of 2 and a maximum set to 1, MaxDistance
        /// becomes 2.1.
        /// </summary>
        public float MaxDistance => Mathf.Max(_maxDistance, _minDistance + 0.1f);
        /// <summary>
        /// Relaying never stops short of hearing range: a relay distance of 30 with a MaxDistance
        /// of 40 yields 40, so listeners who could hear still receive packets.
        /// </summary>
        public float RelayDistance => Mathf.Max(_relayDistance, MaxDistance);
        public int MaxPacketBytes => _maxPacketBytes;
        public float BufferSeconds => _bufferSeconds;
    }
}
