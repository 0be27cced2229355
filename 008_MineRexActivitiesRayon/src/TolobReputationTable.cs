/*
 * A serializable set of numbers read by TolobReputation: the clamp limit, the decay rate,
 * per-event deltas, the chance shift per point, and the thresholds that pick an interval scale. It
 * exposes only getters, so values come from the inspector or serialized data.
 */
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Числа репутации толоба: шкала, дельты событий и их влияние на шансы и паузы.
    /// </summary>
    [System.Serializable]
    public sealed class TolobReputationTable
    {
        [Header("Шкала")]
        [SerializeField, Min(1f)] private float _maxAbsolute = 5f;
        [Tooltip("Насколько репутация сама возвращается к нулю за минуту"), Min(0f)]
        [SerializeField] private float _decayPerMinute = 0.4f;

        [Header("События")]
        [Tooltip("Признали своим (свита)")]
        [SerializeField] private float _escortDelta = 2f;
        [Tooltip("Ответ прокатил или отказ сошёл с рук")]
        [SerializeField] private float _calmDelta = 0.25f;
        [Tooltip("Вырубил толоба")]
        [SerializeField] private float _knockDownDelta = -1f;
        /// <summary>
        /// One kill from 0 lands on -3, equal to the hostile threshold, and because that test is
        /// inclusive it already gives the hostile scale.
        /// </summary>
        [Tooltip("Зарезал толоба")]
        [SerializeField] private float _killDelta = -3f;

        [Header("Влияние")]
        [Tooltip("На сколько репутация в одно очко сдвигает шанс «согласиться прокатит» и «отказ → толчок»"),
         Range(0f, 0.2f)]
        [SerializeField] private float _chancePerPoint = 0.05f;
        [Tooltip("С такой репутации и ниже толпа пристаёт чаще, с такой и выше — реже; во сколько раз меняется пауза между встречами")]
        [SerializeField] private float _hostileAt = -3f;
        [SerializeField] private float _friendlyAt = 3f;
        [SerializeField, Range(0.2f, 1f)] private float _hostileIntervalScale = 0.6f;
        [SerializeField, Range(1f, 3f)] private float _friendlyIntervalScale = 1.6f;

        public float MaxAbsolute => _maxAbsolute;
        public float DecayPerMinute => _decayPerMinute;
        public float EscortDelta => _escortDelta;
        public float CalmDelta => _calmDelta;
        public float KnockDownDelta => _knockDownDelta;
        public float KillDelta => _killDelta;
        public float ChancePerPoint => _chancePerPoint;
        public float HostileAt => _hostileAt;
        public float FriendlyAt => _friendlyAt;
        public float HostileIntervalScale => _hostileIntervalScale;
        public float FriendlyIntervalScale => _friendlyIntervalScale;
    }
}
