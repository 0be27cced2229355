/*
 * Tunable settings for carrying props: where the hold point sits relative to the eyes, spring,
 * damper and force limit per holder, a weak rotation spring, the lag at which a prop drops, throw
 * impulse with its cap, and how weight and lag slow the carrier. The values are exposed read-only,
 * and SharedBreakDistance is the only derived one.
 */
using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Настройки удержания, броска и замедления несущего под весом предмета.
    /// Пружина и предельная сила задаются на одного держащего.
    /// </summary>
    [CreateAssetMenu(fileName = "GrabConfig", menuName = "MineRex/Interaction/Grab Config")]
    public sealed class GrabConfig : ScriptableObject
    {
        [Header("Где держим")]
        [Tooltip("Расстояние от глаз до точки удержания, м")]
        [SerializeField, Min(0.3f)] private float _holdDistance = 1.4f;
        [Tooltip("Смещение точки удержания по вертикали, м (минус — ниже глаз)")]
        [SerializeField] private float _holdHeightOffset = -0.3f;

        [Header("Пружина «руки» (на одного держащего)")]
        [Tooltip("Жёсткость, Н/м — фиксированная: лёгкое послушно, тяжёлое провисает")]
        [SerializeField, Min(0f)] private float _holdSpring = 1500f;
        [SerializeField, Min(0f)] private float _holdDamper = 150f;
        [Tooltip("Предельная сила одного держащего, Н (~ сколько кг × 10 он поднимет)")]
        [SerializeField, Min(0f)] private float _maxHoldForce = 450f;

        [Tooltip("Удержание ориентации — слабое, чтобы предметы смешно болтались")]
        [SerializeField, Min(0f)] private float _rotationSpring = 30f;
        [SerializeField, Min(0f)] private float _rotationDamper = 3f;
        [Tooltip("Угловое сопротивление предмета, пока его держат — меньше вращается")]
        [SerializeField, Min(0f)] private float _heldAngularDamping = 3f;

        /// <summary>
        /// Lag is the distance between the prop and the hold point; past 1.5 m by default a solo
        /// carrier loses the prop.
        /// </summary>
        [Tooltip("Если предмет отстал от руки дальше этого, м, — он выпадает")]
        [SerializeField, Min(0.1f)] private float _breakDistance = 1.5f;
        [Tooltip("То же, когда несут вдвоём и больше, м — с запасом на сетевую задержку руки напарника")]
        [SerializeField, Min(0.1f)] private float _sharedBreakDistance = 2.2f;

        [Header("Бросок")]
        [Tooltip("Импульс броска, Н·с: скорость = импульс / масса")]
        [SerializeField, Min(0f)] private float _throwImpulse = 60f;
        [Tooltip("Предел скорости броска, м/с — чтобы ваза не улетала в космос")]
        [SerializeField, Min(0f)] private float _maxThrowSpeed = 18f;
        [Tooltip("Через сколько секунд после отпускания предмет снова сталкивается с бросившим")]
        [SerializeField, Min(0f)] private float _selfCollisionDelay = 0.4f;

        [Header("Вес")]
        [Tooltip("Масса на одного несущего, кг, при которой скорость минимальна")]
        [SerializeField, Min(0.1f)] private float _heavyMass = 40f;
        [SerializeField, Range(0.05f, 1f)] private float _minSpeedMultiplier = 0.45f;

        [Header("Натяжение (тяжёлое отстаёт от руки)")]
        [Tooltip("С какого отставания предмета от руки по горизонтали несущий начинает замедляться, м")]
        [SerializeField, Min(0f)] private float _tetherStartLag = 0.4f;
        /// <summary>
        /// Between start and full lag the multiplier falls linearly from 1 to TetherMinMultiplier:
        /// with 0.4, 0.9 and 0.1, a 0.65 m lag gives 0.55; a full lag not above the start lag turns
        /// the slowdown off in TetherMultiplier.
        /// </summary>
        [Tooltip("При каком отставании замедление максимальное, м (меньше BreakDistance — чтобы не выронить)")]
        [SerializeField, Min(0f)] private float _tetherFullLag = 0.9f;
        [Tooltip("Множитель скорости при максимальном натяжении")]
        [SerializeField, Range(0f, 1f)] private float _tetherMinMultiplier = 0.1f;

        public float HoldDistance => _holdDistance;
        public float HoldHeightOffset => _holdHeightOffset;
        public float HoldSpring => _holdSpring;
        public float HoldDamper => _holdDamper;
        public float MaxHoldForce => _maxHoldForce;
        public float RotationSpring => _rotationSpring;
        public float RotationDamper => _rotationDamper;
        public float HeldAngularDamping => _heldAngularDamping;
        public float BreakDistance => _breakDistance;
        /// <summary>
        /// Never smaller than the solo distance: with defaults max(1.5, 2.2) = 2.2 m, and a shared
        /// value of 1.0 would still yield 1.5.
        /// </summary>
        public float SharedBreakDistance => Mathf.Max(_breakDistance, _sharedBreakDistance);
        public float ThrowImpulse => _throwImpulse;
        public float MaxThrowSpeed => _maxThrowSpeed;
        public float SelfCollisionDelay => _selfCollisionDelay;
        public float HeavyMass => _heavyMass;
        public float MinSpeedMultiplier => _minSpeedMultiplier;
        public float TetherStartLag => _tetherStartLag;
        public float TetherFullLag => _tetherFullLag;
        public float TetherMinMultiplier => _tetherMinMultiplier;
    }
}
