/*
 * Holds the tunable numbers for the log activity as a Unity asset made from the Create menu:
 * rotation ramp, reversal timing, platform shrink, hit geometry and force, high beams, judge
 * controls and fall-out depth. Each value is a private serialized field, kept in bounds in the
 * Inspector by its Min or Range attribute, and read through a get-only property. Most properties
 * hand the field back as it is; HighBeamTop and HighBeamCenter compute theirs.
 */
using UnityEngine;

namespace MineRex.Activities.Log
{
    /// <summary>Настройки активности «Бревно».</summary>
    [CreateAssetMenu(menuName = "MineRex/Activities/Log Config", fileName = "LogConfig")]
    public sealed class LogConfig : ScriptableObject
    {
        /// <summary>
        /// With the defaults 50, 2.5 and 160, speed grows as 50 + 2.5·t and reaches the 160 cap
        /// after (160 − 50) / 2.5 = 44 s.
        /// </summary>
        [Header("Вращение")]
        [Tooltip("Скорость в начале игры, °/с")]
        [SerializeField, Min(0f)] private float _startSpeed = 50f;
        [Tooltip("Разгон, °/с за секунду")]
        [SerializeField, Min(0f)] private float _acceleration = 2.5f;
        [Tooltip("Предельная скорость, °/с")]
        [SerializeField, Min(0f)] private float _maxSpeed = 160f;
        /// <summary>
        /// This field has no Min attribute, so any angle can be set, including a negative one.
        /// </summary>
        [Tooltip("Угол бревна до старта: между точками появления, чтобы никого не задеть сразу, °")]
        [SerializeField] private float _restAngle = 45f;

        [Header("Развороты (5.5b)")]
        [Tooltip("Разворот не раньше чем через столько секунд после прошлого, с (0 — без разворотов)")]
        [SerializeField, Min(0f)] private float _reverseMinGap = 6f;
        [Tooltip("И не позже чем через столько, с")]
        [SerializeField, Min(0f)] private float _reverseMaxGap = 12f;
        [Tooltip("За сколько секунд до разворота показать «РАЗВОРОТ!», с")]
        [SerializeField, Min(0f)] private float _reverseWarning = 1.2f;

        [Header("Сужение помоста (5.5b)")]
        [Tooltip("Помост начинает сужаться через столько секунд игры, с")]
        [SerializeField, Min(0f)] private float _shrinkDelay = 20f;
        /// <summary>
        /// With the defaults, the radius starts shrinking 20 s into play and loses 0.08 m each
        /// second. Losing 1 m therefore takes 12.5 s, and shrinking stops at the 2.5 m floor.
        /// </summary>
        [Tooltip("Скорость сужения, м/с по радиусу (0 — не сужается)")]
        [SerializeField, Min(0f)] private float _shrinkSpeed = 0.08f;
        [Tooltip("Меньше этого радиуса помост не становится, м")]
        [SerializeField, Min(0.5f)] private float _minPlatformRadius = 2.5f;

        [Header("Попадание")]
        [Tooltip("Радиус бревна, м (для попадания и для построения сцены)")]
        [SerializeField, Min(0.05f)] private float _logRadius = 0.25f;
        /// <summary>
        /// The defaults give a log top of 0.35 + 0.25 = 0.6 m above the platform.
        /// </summary>
        [Tooltip("Высота оси бревна над помостом, м. Верх бревна = ось + радиус — столько нужно перепрыгнуть")]
        [SerializeField, Min(0f)] private float _logHeight = 0.35f;
        [Tooltip("Радиус игрока, м (PlayerMovementConfig.Radius)")]
        [SerializeField, Min(0f)] private float _playerRadius = 0.35f;
        [Tooltip("Ступни ниже корня игрока на столько, м (половина роста стоя, PlayerMovementConfig.StandingHeight / 2)")]
        [SerializeField, Min(0f)] private float _feetBelowRoot = 0.9f;
        [Tooltip("Импульс удара вдоль движения бревна, Н·с (сбивает с ног: больше RagdollConfig.HitImpulse)")]
        [SerializeField, Min(0f)] private float _hitImpulse = 560f;
        [Tooltip("Добавка импульса вверх, Н·с — чтобы удар подбрасывал")]
        [SerializeField, Min(0f)] private float _hitLift = 220f;
        [Tooltip("После удара этого игрока не бьём столько, с")]
        [SerializeField, Min(0f)] private float _hitCooldown = 1f;

        /// <summary>
        /// These two fields are drawn under the hit header in the Inspector, because the high-beam
        /// header is attached to the mask field further down.
        /// </summary>
        [Tooltip("Низ высокой балки над помостом, м. Присевший (голова ниже) проходит под ней")]
        [SerializeField, Min(0f)] private float _highBeamBottom = 1.2f;
        [Tooltip("Верх высокой балки над помостом, м")]
        [SerializeField, Min(0f)] private float _highBeamTop = 1.7f;
        /// <summary>
        /// A mask of 5 (binary 101) marks axes 0 and 2 as high and leaves axis 1 low.
        /// </summary>
        [Header("Высокие балки (3)")]
        [Tooltip("Какие оси ротора — высокие (бит 0 — ось 0): от них приседают, а не прыгают. 0 — все низкие")]
        [SerializeField, Min(0f)] private int _highBeamMask;
        /// <summary>
        /// With the defaults, a standing head at 1.8 m reaches the 1.2 m beam bottom. A crouched
        /// head at 1.1 m stays under it.
        /// </summary>
        [Tooltip("Рост стоя, м (PlayerMovementConfig.StandingHeight)")]
        [SerializeField, Min(0.5f)] private float _standingHeight = 1.8f;
        [Tooltip("Рост в приседе, м (PlayerMovementConfig.CrouchHeight)")]
        [SerializeField, Min(0.5f)] private float _crouchHeight = 1.1f;

        [Header("Сила удара (2)")]
        [Tooltip("Скорость конца бревна, м/с, при которой удар обычный; быстрее — сильнее")]
        [SerializeField, Min(0.1f)] private float _impactSpeedReference = 8f;
        /// <summary>
        /// These set the lower and upper bounds of the hit-strength multiplier. LogMath.ImpactScale
        /// clamps tipSpeed / reference into such a pair, so 16 / 8 = 2 becomes 1.6 and 4 / 8 = 0.5
        /// becomes 0.7.
        /// </summary>
        [SerializeField, Min(0f)] private float _impactMinScale = 0.7f;
        [SerializeField, Min(0f)] private float _impactMaxScale = 1.6f;
        [Tooltip("Улетающий игрок сбивает стоящих рядом в этом радиусе, м (0 — не сбивает)")]
        [SerializeField, Min(0f)] private float _shockRadius = 2.2f;
        /// <summary>
        /// The Range attribute keeps this a fraction; the defaults give nearby players 0.45 of the
        /// hit.
        /// </summary>
        [Tooltip("Доля силы удара, которая достаётся сбитым рядом")]
        [SerializeField, Range(0f, 1f)] private float _shockScale = 0.45f;

        [Header("Судьи — выбывшие управляют бревном (6)")]
        [Tooltip("Через сколько секунд после нажатия судьи событие случится (на это время — предупреждение), с")]
        [SerializeField, Min(0.3f)] private float _judgeLead = 1.3f;
        [Tooltip("Один судья может нажимать не чаще чем раз в столько секунд")]
        [SerializeField, Min(0f)] private float _judgeCooldown = 6f;
        [Tooltip("Любые судьи вместе — не чаще чем раз в столько секунд")]
        [SerializeField, Min(0f)] private float _judgeGlobalCooldown = 2.5f;
        /// <summary>
        /// Surges multiply: 1.2, 1.44, 1.728. The next step, 2.0736, would pass the 1.8 cap, so the
        /// multiplier stays at 1.8 from the fourth surge on.
        /// </summary>
        [Tooltip("Во сколько раз каждое ускорение судьи разгоняет бревно")]
        [SerializeField, Min(1f)] private float _surgeFactor = 1.2f;
        [Tooltip("Больше этого множителя скорости судьи бревно не разгонят")]
        [SerializeField, Min(1f)] private float _maxSpeedMultiplier = 1.8f;

        [Header("Выбывание")]
        [Tooltip("Ступни ниже верха помоста на столько — игрок свалился и выбыл, м")]
        [SerializeField, Min(0.1f)] private float _fallDepth = 1.5f;

        /// <summary>
        /// These properties give read-only access to the serialized values; only HighBeamTop and
        /// HighBeamCenter below compute anything.
        /// </summary>
        public float StartSpeed => _startSpeed;
        public float Acceleration => _acceleration;
        public float MaxSpeed => _maxSpeed;
        public float RestAngle => _restAngle;
        public float ReverseMinGap => _reverseMinGap;
        public float ReverseMaxGap => _reverseMaxGap;
        public float ReverseWarning => _reverseWarning;
        public float ShrinkDelay => _shrinkDelay;
        public float ShrinkSpeed => _shrinkSpeed;
        public float MinPlatformRadius => _minPlatformRadius;
        public float LogRadius => _logRadius;
        public float LogHeight => _logHeight;
        public float PlayerRadius => _playerRadius;
        public float FeetBelowRoot => _feetBelowRoot;
        public float HitImpulse => _hitImpulse;
        public float HitLift => _hitLift;
        public float HitCooldown => _hitCooldown;
        public float FallDepth => _fallDepth;
        public int HighBeamMask => _highBeamMask;
        public float HighBeamBottom => _highBeamBottom;
        /// <summary>
        /// This returns at least bottom + 0.1 m, so the beam keeps some height even when top is set
        /// at or below bottom. For example, a bottom of 1.2 and a top of 1.0 give 1.3.
        /// </summary>
        public float HighBeamTop => Mathf.Max(_highBeamTop, _highBeamBottom + 0.1f);
        public float StandingHeight => _standingHeight;
        public float CrouchHeight => _crouchHeight;
        public float ImpactSpeedReference => _impactSpeedReference;
        public float ImpactMinScale => _impactMinScale;
        public float ImpactMaxScale => _impactMaxScale;
        public float ShockRadius => _shockRadius;
        public float ShockScale => _shockScale;
        public float JudgeLead => _judgeLead;
        public float JudgeCooldown => _judgeCooldown;
        public float JudgeGlobalCooldown => _judgeGlobalCooldown;
        public float SurgeFactor => _surgeFactor;
        public float MaxSpeedMultiplier => _maxSpeedMultiplier;
        /// <summary>
        /// This uses the adjusted HighBeamTop, not the raw field. The defaults give (1.2 + 1.7) / 2
        /// = 1.45 m, while a bottom of 1.2 with a top of 1.0 gives 1.25.
        /// </summary>
        public float HighBeamCenter => (_highBeamBottom + HighBeamTop) * 0.5f;
    }
}
