/*
 * Holds the tunable timings and sizes for the wrestling and archery mini-games as an
 * inspector-editable asset created from the Assets menu. Min and Range attributes bound the values
 * in the inspector, and the FullDraw and MaxSpeed getters also keep each range pair in order.
 */
using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>Настройки Наадыма: хуреша и стрельбы из лука</summary>
    [CreateAssetMenu(fileName = "NaadymConfig", menuName = "MineRex/Activities/Naadym Config")]
    public sealed class NaadymConfig : ScriptableObject
    {
        /// <summary>
        /// KhureshActivity uses the three durations as stage timers and compares each fighter's
        /// horizontal distance from the ring centre against the radius.
        /// </summary>
        [Header("Хуреш")]
        [Tooltip("Длительность схватки, с")]
        [SerializeField, Min(5f)] private float _matchSeconds = 45f;
        [Tooltip("«Борцы, на круг!» перед схваткой, с")]
        [SerializeField, Min(0.5f)] private float _introSeconds = 3f;
        [Tooltip("Пауза после схватки (кто победил), с")]
        [SerializeField, Min(0.5f)] private float _pauseSeconds = 3f;
        [Tooltip("Радиус круга, м: дальше — вылетел")]
        [SerializeField, Min(1f)] private float _ringRadius = 4f;

        [Header("Стрельба из лука")]
        [SerializeField, Range(1, 10)] private int _arrows = 5;
        [Tooltip("Натяжение: от (с) — слабый выстрел, до (с) — полный")]
        [SerializeField, Min(0.05f)] private float _minDraw = 0.2f;
        /// <summary>
        /// Read only through FullDraw, which corrects it against _minDraw.
        /// </summary>
        [SerializeField, Min(0.1f)] private float _fullDraw = 1.2f;
        [Tooltip("Скорость стрелы при слабом и полном натяжении, м/с")]
        [SerializeField, Min(1f)] private float _minSpeed = 22f;
        [SerializeField, Min(1f)] private float _maxSpeed = 48f;
        [Tooltip("Наибольший ветер, м/с² (ускорение стрелы вбок)")]
        [SerializeField, Min(0f)] private float _maxWind = 3f;
        [Tooltip("Радиус мишени, м (10 колец)")]
        [SerializeField, Min(0.1f)] private float _targetRadius = 1f;
        [Tooltip("Пауза между выстрелами одного игрока, с")]
        [SerializeField, Min(0.1f)] private float _shotCooldown = 0.8f;

        public float MatchSeconds => _matchSeconds;
        public float IntroSeconds => _introSeconds;
        public float PauseSeconds => _pauseSeconds;
        public float RingRadius => _ringRadius;
        public int Arrows => _arrows;
        public float MinDraw => _minDraw;
        /// <summary>
        /// At least 0.05 s above MinDraw: MinDraw 0.5 with FullDraw 0.3 yields 0.55.
        /// </summary>
        public float FullDraw => Mathf.Max(_fullDraw, _minDraw + 0.05f);
        public float MinSpeed => _minSpeed;
        /// <summary>
        /// Never below MinSpeed: MinSpeed 30 with MaxSpeed 25 yields 30.
        /// </summary>
        public float MaxSpeed => Mathf.Max(_maxSpeed, _minSpeed);
        public float MaxWind => _maxWind;
        public float TargetRadius => _targetRadius;
        public float ShotCooldown => _shotCooldown;
    }
}
