/*
 * A ScriptableObject asset that holds the footstep settings a designer tunes in the Inspector.
 * Each private serialized field is exposed only through a read-only getter, so nothing outside the
 * asset can change the values at runtime. The Min and Range attributes bound what the Inspector
 * accepts.
 */
using System;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// How walking sounds — every number the designer may tune is a <c>SerializeField</c>, nothing hardcoded.
    /// </summary>
    [CreateAssetMenu(fileName = "FootstepConfig", menuName = "MineRex/Player/Footstep Config")]
    public sealed class FootstepConfig : ScriptableObject
    {
        [Tooltip("Выключить шаги совсем (до настоящих звуков в 7.11)")]
        [SerializeField] private bool _enabled = true;
        /// <summary>
        /// Min(0.1f) keeps the stride strictly positive in the Inspector.
        /// </summary>
        [Tooltip("Длина шага, м: звук раз в столько пройденных метров")]
        [SerializeField, Min(0.1f)] private float _strideLength = 1.4f;
        [Tooltip("Медленнее этого, м/с, шагов не слышно")]
        [SerializeField, Min(0f)] private float _minSpeed = 0.5f;
        [SerializeField, Range(0f, 1f)] private float _volume = 0.12f;
        [Tooltip("Случайный разброс высоты звука — шаги не звучат одинаково")]
        [SerializeField, Range(0f, 0.5f)] private float _pitchVariation = 0.10f;
        /// <summary>
        /// Range keeps the factor between 0 and 1, so crouching can only quiet a step or silence
        /// it; with the defaults, 0.12 × 0.4 = 0.048.
        /// </summary>
        [Tooltip("В приседе тише во столько раз")]
        [SerializeField, Range(0f, 1f)] private float _crouchVolumeMultiplier = 0.4f;
        /// <summary>
        /// The lower bound of 1 means there is always at least one variant.
        /// </summary>
        [Tooltip("Сколько разных вариантов звука генерировать")]
        [SerializeField, Range(1, 8)] private int _variants = 4;
        [Tooltip("Во сколько раз записи громче синтеза (громкость выше подобрана под синтез)")]
        [SerializeField, Range(0.1f, 8f)] private float _libraryVolumeScale = 3f;

        public float LibraryVolumeScale { get { return _libraryVolumeScale; } }

        public bool Enabled { get { return _enabled; } }
        public float StrideLength { get { return _strideLength; } }
        public float MinSpeed { get { return _minSpeed; } }
        public float Volume { get { return _volume; } }
        public float PitchVariation { get { return _pitchVariation; } }
        public float CrouchVolumeMultiplier { get { return _crouchVolumeMultiplier; } }
        public int Variants { get { return _variants; } }
    }
}
