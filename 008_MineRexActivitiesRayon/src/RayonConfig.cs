/*
 * Holds the tunable values for the rayon activity as a Unity asset made from the asset menu: round
 * rules, the cardboard area, the champion bonus, and how tolobs move and shove. Most values are
 * read through plain getters. The shove pause and the share of hard shoves are computed from
 * elapsed round time instead: each eases from its start value to its end value over the ramp time,
 * then holds there.
 */
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Рецептура посиделок на районе: дистанция, окно посадки, картонка, чемпион, толобы,
    /// толчки, паузы и рост угрозы.
    /// </summary>
    [CreateAssetMenu(fileName = "RayonConfig", menuName = "MineRex/Activities/Rayon Config")]
    public sealed class RayonConfig : ScriptableObject
    {
        [Header("Правила")]
        [SerializeField, Min(0f), Tooltip("Сколько секунд на то, чтобы сесть на корточки, — потом судят")]
        private float _sitDownSeconds = 4.0f;
        [SerializeField, Min(0f), Tooltip("Встал не дольше стольких секунд — ещё не выбыл (сеть присылает присед с задержкой)")]
        private float _standTolerance = 0.4f;
        /// <summary>
        /// Measured from the cardboard's center; the inspector accepts nothing under 0.2 m.
        /// </summary>
        [SerializeField, Min(0.2f), Tooltip("Дальше от центра картонки — «ушёл с картонки», м")]
        private float _cardboardRadius = 1.1f;
        [SerializeField, Min(0f), Tooltip("Последнему сидящему — «чемпион двора»: столько очков сверху")]
        private float _championBonus = 10.0f;

        [Header("Толобы")]
        [SerializeField, Min(0.5f)]
        private float _tolobSpeed = 2.6f;
        [SerializeField, Min(0.3f), Tooltip("Подошёл ближе — толкает, м")]
        private float _shoveReach = 1.1f;
        [SerializeField, Min(0.5f), Tooltip("Пауза между толчками в начале и к концу раунда (становится чаще), с")]
        private float _shoveIntervalStart = 6.0f;
        [SerializeField, Min(0.5f)]
        private float _shoveIntervalEnd = 2.5f;
        /// <summary>
        /// ShoveInterval and HardChance divide elapsed by this and pass it to Mathf.Lerp, which
        /// clamps it to 0..1. With the defaults, 30 s gives a pause of 6.0 + (2.5 − 6.0) × 0.5 =
        /// 4.25 s, and from 60 s on the pause stays at 2.5 s. The inspector minimum of 1 keeps the
        /// divisor above zero.
        /// </summary>
        [SerializeField, Min(1f), Tooltip("За сколько секунд пауза доходит до конечной")]
        private float _rampSeconds = 60.0f;
        [SerializeField, Min(0f), Tooltip("Лёгкий толчок (качнуть, сдвинуть с картонки) и сильный (с ног), Н·с")]
        private float _weakShove = 28.0f;
        [SerializeField, Min(0f)]
        private float _hardShove = 75.0f;
        /// <summary>
        /// With the defaults, the hard share at 30 s is 0.15 + 0.35 × 0.5 = 0.325; a negative
        /// elapsed clamps to the start value.
        /// </summary>
        [SerializeField, Range(0f, 1f), Tooltip("Доля сильных толчков в начале и в конце раунда")]
        private float _hardChanceStart = 0.15f;
        [SerializeField, Range(0f, 1f)]
        private float _hardChanceEnd = 0.5f;
        [SerializeField, Min(0.5f), Tooltip("Реплика над толобом висит столько секунд")]
        private float _bubbleSeconds = 2.2f;

        public float SitDownSeconds => _sitDownSeconds;
        public float StandTolerance => _standTolerance;
        public float CardboardRadius => _cardboardRadius;
        public float ChampionBonus => _championBonus;
        public float TolobSpeed => _tolobSpeed;
        public float ShoveReach => _shoveReach;
        public float WeakShove => _weakShove;
        public float HardShove => _hardShove;
        public float BubbleSeconds => _bubbleSeconds;

        /// <summary>Пауза между толчками через <paramref name="elapsed"/> секунд раунда.</summary>
        public float ShoveInterval(float elapsed) =>
            Mathf.Lerp(_shoveIntervalStart, _shoveIntervalEnd, elapsed / _rampSeconds);

        /// <summary>Доля сильных толчков через <paramref name="elapsed"/> секунд раунда.</summary>
        public float HardChance(float elapsed) =>
            Mathf.Lerp(_hardChanceStart, _hardChanceEnd, elapsed / _rampSeconds);
    }
}
