using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Настраиваемые параметры контроллера игрока.
    /// </summary>
    [CreateAssetMenu(fileName = "PlayerMovementConfig", menuName = "MineRex/Player/Movement Config")]
    public sealed class PlayerMovementConfig : ScriptableObject
    {
        [Header("Скорости, м/с")]
        [SerializeField, Min(0f)] private float _walkSpeed = 4.5f;
        [SerializeField, Min(0f)] private float _sprintSpeed = 7.5f;
        [SerializeField, Min(0f)] private float _crouchSpeed = 2.2f;

        /// <summary>
        /// These values only set up the SprintStamina object; where stamina is actually used is
        /// decided outside this asset.
        /// </summary>
        [Header("Выносливость бега (включают активности, например «Шаманы по вызову»)")]
        [Tooltip("Сколько секунд можно бежать с полной выносливостью")]
        [SerializeField, Min(0.1f)] private float _staminaSeconds = 2f;
        [Tooltip("За сколько секунд выносливость восстанавливается с нуля до полной")]
        [SerializeField, Min(0.1f)] private float _staminaRechargeSeconds = 5f;
        [Tooltip("С какой доли после выдоха можно снова бежать")]
        [SerializeField, Range(0f, 1f)] private float _staminaResumeFraction = 0.3f;

        [Header("Ускорение, м/с²")]
        [Tooltip("Как быстро набираем и сбрасываем скорость на земле")]
        [SerializeField, Min(0f)] private float _groundAcceleration = 50f;
        [Tooltip("Управление в воздухе — меньше, чем на земле")]
        [SerializeField, Min(0f)] private float _airAcceleration = 12f;

        [Header("Прыжок")]
        [SerializeField, Min(0f)] private float _jumpHeight = 1.1f;
        [Tooltip("Множитель гравитации при падении — прыжок не «ватный»")]
        [SerializeField, Min(1f)] private float _fallGravityMultiplier = 1.8f;
        [Tooltip("Сколько секунд после схода с края ещё можно прыгнуть")]
        [SerializeField, Min(0f)] private float _coyoteTime = 0.12f;
        [Tooltip("Сколько секунд помнится нажатие прыжка до приземления")]
        [SerializeField, Min(0f)] private float _jumpBufferTime = 0.12f;
        [Tooltip("Сколько секунд после прыжка пружина не тянет к земле")]
        [SerializeField, Min(0f)] private float _groundIgnoreAfterJump = 0.15f;

        [Header("Тело, м / кг")]
        [SerializeField, Min(0.5f)] private float _standingHeight = 1.8f;
        /// <summary>
        /// Validate expects this to be below standing height and at least StepHeight + 2×Radius.
        /// </summary>
        [SerializeField, Min(0.5f)] private float _crouchHeight = 1.1f;
        [SerializeField, Min(0.1f)] private float _radius = 0.35f;
        [Tooltip("Максимальная высота ступеньки, на которую заходим без прыжка")]
        [SerializeField, Min(0f)] private float _stepHeight = 0.35f;
        [Tooltip("Скорость перехода стоя ↔ присед, высота/с")]
        [SerializeField, Min(0.1f)] private float _crouchTransitionSpeed = 6f;
        [SerializeField, Min(1f)] private float _mass = 70f;

        [Header("Парение над землёй")]
        [Tooltip("Жёсткость пружины, держащей тело на высоте")]
        [SerializeField, Min(0f)] private float _rideSpringStrength = 300f;
        [Tooltip("Демпфер пружины — гасит подпрыгивание")]
        [SerializeField, Min(0f)] private float _rideSpringDamper = 30f;

        /// <summary>
        /// Used as a strict "less than" test, and only for dynamic bodies: a 10 kg body with the
        /// default setting is still ground.
        /// </summary>
        [Tooltip("Лёгкие предметы (чашки, подушки) — не опора: над ними «парим» на высоте шага. Легче этого, кг")]
        [SerializeField, Min(0f)] private float _minGroundBodyMass = 10f;

        [Tooltip("Пружина ног не толкает сильнее этого, м/с² — ничто под ногами не подбросит")]
        [SerializeField, Min(1f)] private float _maxRideAcceleration = 40f;

        /// <summary>
        /// This is a world Y coordinate, not a distance fallen, so it can be negative.
        /// </summary>
        [Tooltip("Провалился ниже этой высоты — вернуть на последнее место, где твёрдо стоял, м. Ниже подземных площадок (они на -60): иначе страховка выдёргивала бы игроков из мини-игр")]
        [SerializeField] private float _fallRescueHeight = -90f;

        [Tooltip("Насколько ниже ног ещё ищем землю (прилипание на спуске)")]
        [SerializeField, Min(0f)] private float _groundSnapDistance = 0.3f;

        [Tooltip("Круче этого уклона — не стоим, а скатываемся, градусы")]
        [SerializeField, Range(0f, 89f)] private float _maxSlopeAngle = 45f;

        [SerializeField] private LayerMask _groundMask = ~0;

        /// <summary>
        /// The minimum is 1 s, so the rescue can never trigger every frame.
        /// </summary>
        [SerializeField, Min(1f)] private float _unstuckCooldown = 10f;

        /// <summary>Скорость ходьбы, м/с.</summary>
        public float WalkSpeed => _walkSpeed;

        /// <summary>Скорость бега, м/с.</summary>
        public float SprintSpeed => _sprintSpeed;

        /// <summary>Сколько секунд можно бежать с полной выносливостью.</summary>
        public float StaminaSeconds => _staminaSeconds;

        /// <summary>За сколько секунд выносливость полностью восстанавливается.</summary>
        public float StaminaRechargeSeconds => _staminaRechargeSeconds;

        /// <summary>С какой доли после выдоха можно снова бежать.</summary>
        public float StaminaResumeFraction => _staminaResumeFraction;

        /// <summary>Скорость в приседе, м/с.</summary>
        public float CrouchSpeed => _crouchSpeed;

        /// <summary>Управляемость на земле (набор и сброс скорости), м/с².</summary>
        public float GroundAcceleration => _groundAcceleration;

        /// <summary>Управляемость в воздухе, м/с².</summary>
        public float AirAcceleration => _airAcceleration;

        /// <summary>Высота прыжка, м.</summary>
        public float JumpHeight => _jumpHeight;

        /// <summary>Множитель гравитации при падении.</summary>
        public float FallGravityMultiplier => _fallGravityMultiplier;

        /// <summary>Окно после схода с края, в котором прыжок ещё разрешён, с.</summary>
        public float CoyoteTime => _coyoteTime;

        /// <summary>Окно «помнить нажатие прыжка» до приземления, с.</summary>
        public float JumpBufferTime => _jumpBufferTime;

        /// <summary>Сколько после прыжка пружина не тянет к земле, с: иначе тело гасилось бы обратно на высоту парения.</summary>
        public float GroundIgnoreAfterJump => _groundIgnoreAfterJump;

        /// <summary>Рост стоя, м.</summary>
        public float StandingHeight => _standingHeight;

        /// <summary>Предметы легче этого — не опора, кг.</summary>
        public float MinGroundBodyMass => _minGroundBodyMass;

        /// <summary>Пружина ног не толкает сильнее этого, м/с².</summary>
        public float MaxRideAcceleration => _maxRideAcceleration;

        /// <summary>Минимальный интервал между возвратами от провала, с.</summary>
        public float UnstuckCooldown => _unstuckCooldown;

        /// <summary>Высота провала, ниже которой игрока возвращают, м.</summary>
        public float FallRescueHeight => _fallRescueHeight;

        /// <summary>Рост в приседе, м.</summary>
        public float CrouchHeight => _crouchHeight;

        /// <summary>Радиус капсулы, м.</summary>
        public float Radius => _radius;

        /// <summary>Высота ступеньки, на которую взбираемся, м.</summary>
        public float StepHeight => _stepHeight;

        /// <summary>Скорость перехода между стоя и приседом, высота/с.</summary>
        public float CrouchTransitionSpeed => _crouchTransitionSpeed;

        /// <summary>Масса тела, кг.</summary>
        public float Mass => _mass;

        /// <summary>Жёсткость пружины высоты, Н/м.</summary>
        public float RideSpringStrength => _rideSpringStrength;

        /// <summary>Демпфер пружины высоты, Н·с/м.</summary>
        public float RideSpringDamper => _rideSpringDamper;

        /// <summary>На сколько ниже ног ищем землю для прилипания, м.</summary>
        public float GroundSnapDistance => _groundSnapDistance;

        /// <summary>Максимальный угол уклона, где ещё стоим, градусы.</summary>
        public float MaxSlopeAngle => _maxSlopeAngle;

        /// <summary>Слои, по которым ходим.</summary>
        public LayerMask GroundMask => _groundMask;


        /// <summary>Проверяет осмысленность параметров; возвращает найденные неполадки.</summary>
        public List<string> Validate()
        {
            List<string> problems = new List<string>();
            if (_crouchHeight >= _standingHeight)
            {
                problems.Add("Рост в приседе должен быть меньше роста стоя.");
            }

            // The collider is StepHeight shorter than the body. The defaults give 1.1 − 0.35 =
            // 0.75 m, which must be at least 0.7 m, the capsule's diameter.
            if (_crouchHeight - _stepHeight < _radius * 2f)
            {
                problems.Add("В приседе коллайдер короче своего диаметра: уменьшите ступеньку или радиус.");
            }

            if (_sprintSpeed < _walkSpeed)
            {
                problems.Add("Бег медленнее ходьбы.");
            }

            if (_crouchSpeed > _walkSpeed)
            {
                problems.Add("Присед быстрее ходьбы.");
            }

            return problems;
        }

        private void OnValidate()
        {
            // This only logs warnings in the editor; invalid values are kept.
            foreach (string problem in Validate())
            {
                Debug.LogWarning($"{name}: {problem}", this);
            }
        }
    }
}
