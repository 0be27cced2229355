/*
 * A tuning asset for the shaman activity holds the flashlight cone, the mood thresholds, anger
 * changes from player actions, mischief intervals, sanity and tea, and the spirit's chase. Most
 * getters return the serialized value as it is. A few clamp so that paired values stay ordered:
 * the inner cone angle is never above the outer one, the angry threshold stays above the mischief
 * threshold, and the maximum ambush distance stays above the minimum.
 */
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    [CreateAssetMenu(fileName = "ShamanConfig", menuName = "MineRex/Activities/Shaman Config")]
    public sealed class ShamanConfig : ScriptableObject
    {
        [Header("Фонарик")]
        [SerializeField, Min(0f)] float _flashlightIntensity = 12f;
        [SerializeField, Min(1f)] float _flashlightRange = 28f;
        /// <summary>
        /// The angles are in degrees, and the range 1–179 matches what a Unity spotlight allows.
        /// </summary>
        [SerializeField, Range(1f, 179f)] float _flashlightAngle = 70f;
        /// <summary>Внутренний угол конуса; не больше внешнего.</summary>
        [SerializeField, Range(0f, 179f)] float _flashlightInnerAngle = 38f;

        public float FlashlightIntensity => _flashlightIntensity;
        public float FlashlightRange => _flashlightRange;
        public float FlashlightAngle => _flashlightAngle;
        /// <summary>
        /// The inspector lets the inner angle reach 179 even when the outer angle is 70. This
        /// getter then returns 70, so the inner cone never exceeds the outer one.
        /// </summary>
        public float FlashlightInnerAngle => Mathf.Min(_flashlightInnerAngle, _flashlightAngle);

        [Header("Пороги настроения, % злости")]
        [SerializeField, Range(1f, 99f)] float _mischiefFrom = 33f;
        /// <summary>
        /// Both thresholds are percentages of anger. AngryFrom below keeps the angry threshold at
        /// least one point above the mischief threshold: with mischief at 50 and angry set to 40,
        /// it returns 51.
        /// </summary>
        [SerializeField, Range(1f, 99f)] float _angryFrom = 66f;

        [Header("Злость от действий игроков, %")]
        [SerializeField] float _correctStep = -10f;
        [SerializeField] float _wrongStep = 15f;
        [SerializeField] float _correctOffering = -15f;
        [SerializeField] float _wrongRite = 50f;
        [SerializeField] float _dislikedTool = 8f;
        [SerializeField] float _noise = 3f;
        [Tooltip("Во сколько раз шум злит чувствительных к шуму духов (noiseSensitive в паке)")]
        [SerializeField, Min(1f)] float _noiseSensitiveMultiplier = 4f;

        public float CorrectStep => _correctStep;
        public float WrongStep => _wrongStep;
        public float CorrectOffering => _correctOffering;
        public float WrongRite => _wrongRite;
        public float DislikedTool => _dislikedTool;
        public float Noise => _noise;
        public float NoiseSensitiveMultiplier => _noiseSensitiveMultiplier;

        [Header("Шалости: раз в столько секунд (случайно ± разброс)")]
        [SerializeField, Min(1f)] float _calmInterval = 18f;
        [SerializeField, Min(1f)] float _mischiefInterval = 9f;
        [SerializeField, Min(0.5f)] float _angryInterval = 4.5f;
        /// <summary>
        /// The jitter is a fraction capped below 1, given as a ± spread around each interval.
        /// </summary>
        [SerializeField, Range(0f, 0.9f)] float _intervalJitter = 0.35f;

        public float CalmInterval => _calmInterval;
        public float MischiefInterval => _mischiefInterval;
        public float AngryInterval => _angryInterval;
        public float IntervalJitter => _intervalJitter;

        [Header("Рассудок (9.11c–e, решение #46), 0–100 %")]
        [Tooltip("Сколько теряется на локации само собой, % в минуту")]
        [SerializeField, Min(0f)] float _sanityDrainPerMinute = 1.5f;
        [Tooltip("Сколько теряет каждый, рядом с кем случилась шалость духа, %")]
        [SerializeField, Min(0f)] float _sanityScare = 5f;
        [Tooltip("Радиус шалости, в котором пугаются, м")]
        [SerializeField, Min(1f)] float _sanityScareRadius = 6f;
        [Tooltip("Рассудок 0: раз в столько секунд дух бросает вещь в такого игрока или роняет его")]
        [SerializeField, Min(1f)] float _huntInterval = 9f;
        [Tooltip("Рассудок 0: столько злости в минуту добавляет каждый такой игрок")]
        [SerializeField, Min(0f)] float _huntAngerPerMinute = 5f;
        [Tooltip("Глоток чая из термоса возвращает, %")]
        [SerializeField, Min(0f)] float _teaSanity = 30f;
        [Tooltip("Глотков в термосе на всё дело (на всю команду)")]
        [SerializeField, Min(0)] int _teaSips = 4;

        public float SanityDrainPerMinute => _sanityDrainPerMinute;
        public float SanityScare => _sanityScare;
        public float SanityScareRadius => _sanityScareRadius;
        public float HuntInterval => _huntInterval;
        public float HuntAngerPerMinute => _huntAngerPerMinute;
        public float TeaSanity => _teaSanity;
        public int TeaSips => _teaSips;

        [Header("Опасный вызов: дух")]
        [Tooltip("Скорость духа в охоте, м/с — чуть быстрее шага игрока без бега (WalkSpeed 4,5)")]
        [SerializeField, Min(0.5f)] float _horrorChaseSpeed = 5.2f;
        [Tooltip("Скорость духа, когда он бродит невидимым, м/с")]
        [SerializeField, Min(0.5f)] float _horrorRoamSpeed = 2.8f;
        [Tooltip("Дух появляется для охоты не ближе стольких метров от игроков, м")]
        [SerializeField, Min(2f)] float _horrorAmbushMin = 9f;
        [Tooltip("…и не дальше стольких, м")]
        [SerializeField, Min(2f)] float _horrorAmbushMax = 18f;

        public float HorrorChaseSpeed => _horrorChaseSpeed;
        public float HorrorRoamSpeed => _horrorRoamSpeed;
        public float HorrorAmbushMin => _horrorAmbushMin;
        /// <summary>
        /// With a minimum of 9 and a maximum set to 5, this returns 10, so the ambush band is
        /// always at least one metre wide.
        /// </summary>
        public float HorrorAmbushMax => Mathf.Max(_horrorAmbushMax, _horrorAmbushMin + 1f);

        public float MischiefFrom => _mischiefFrom;
        /// <summary>
        /// This uses the same ordering clamp as the maximum ambush distance, applied to the mood
        /// thresholds.
        /// </summary>
        public float AngryFrom => Mathf.Max(_angryFrom, _mischiefFrom + 1f);
    }
}
