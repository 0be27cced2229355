/*
 * Holds the tuning values for one vehicle as a ScriptableObject asset that can be created from the
 * editor's Create menu. The asset covers drift scoring, rear-drive handling, steering, high-speed
 * stability, counter-steer assist, axle grip, raycast suspension, entering and exiting, pedestrian
 * hits, flip recovery and engine sound. Private serialized fields hold the defaults and the
 * inspector limits. A block of read-only properties at the end exposes them to other code. No code
 * in this class writes the fields, and every property except the engine shut-off time returns its
 * field unchanged.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace MineRex.Vehicles
{
/// <summary>Параметры машины вынесены отдельным ассетом: можно крутить дрифт, не перекомпилируя код.</summary>
[CreateAssetMenu(fileName = "VehicleConfig", menuName = "MineRex/Vehicles/Vehicle Config")]
public sealed class VehicleConfig : ScriptableObject
{
    /// <summary>
    /// The drift scoring toggle has no initializer, so a new asset starts with drift scoring off
    /// until it is ticked in the inspector.
    /// </summary>
    [Header("Серии дрифта")]
    [SerializeField] private bool _driftEnabled;
    /// <summary>
    /// Min and Range only limit values while they are edited in the inspector. The properties below
    /// return whatever is serialized, so values written into the asset by other means are not
    /// clamped here.
    /// </summary>
    [SerializeField, Min(1f)] private float _driftMinSpeed = 6f;
    /// <summary>
    /// The minimum and maximum angle sliders are clamped separately, to 1–60 and 30–89 degrees.
    /// Only the defaults, 15 and 75, place the minimum below the maximum.
    /// </summary>
    [SerializeField, Range(1f, 60f)] private float _driftMinAngle = 15f;
    [SerializeField, Range(30f, 89f)] private float _driftMaxAngle = 75f;
    [SerializeField, Min(0.1f)] private float _driftGrace = 1.5f;
    [SerializeField, Min(0.1f)] private float _driftMultiplierSeconds = 4f;
    /// <summary>
    /// Min takes a float argument but still applies to this int field, so the inspector keeps the
    /// multiplier cap at 1 or more.
    /// </summary>
    [SerializeField, Min(1f)] private int _driftMaxMultiplier = 5;
    [SerializeField, Min(1f)] private float _driftPointsPerSecond = 100f;
    [SerializeField, Min(0f)] private float _driftCollisionSpeed = 2f;
    [SerializeField, Min(0.05f)] private float _driftSampleSeconds = 0.15f;

    [Header("Езда (задний привод)")]
    [SerializeField, Min(1f)] private float _maxSpeed = 26f;
    /// <summary>
    /// With the defaults, reverse is capped at 6 m/s against 26 m/s forward. Reverse thrust is
    /// Acceleration times the multiplier below, for example 8 × 0.6 = 4.8 m/s².
    /// </summary>
    [SerializeField, Min(1f)] private float _maxReverseSpeed = 6f;
    [Tooltip("Множитель тяги заднего хода относительно Acceleration")]
    [SerializeField, Min(0.1f)] private float _reverseAccelerationMultiplier = 0.6f;
    [Tooltip("Тяга задней оси, м/с²")]
    [SerializeField, Min(0.5f)] private float _acceleration = 8f;
    [Tooltip("Торможение (ручник или газ в обратную сторону), м/с²")]
    [SerializeField, Min(0.5f)] private float _braking = 14f;
    [Tooltip("Без газа машина катится и останавливается, м/с²")]
    [SerializeField, Min(0f)] private float _rollingDrag = 2f;
    /// <summary>
    /// Like the drift and counter-steer toggles, this bool has no initializer, so it is off in a
    /// fresh asset.
    /// </summary>
    [Tooltip("Компенсировать продольное сопротивление Rigidbody на газу, чтобы достижимая скорость соответствовала MaxSpeed")]
    [SerializeField] private bool _compensateDriveDamping;

    [Header("Руль")]
    [Tooltip("Угол передних колёс на малой скорости, °")]
    [SerializeField, Range(5f, 50f)] private float _steerAngleLow = 34f;
    [Tooltip("Угол передних колёс на максимальной скорости, °")]
    [SerializeField, Range(2f, 40f)] private float _steerAngleHigh = 11f;
    [Tooltip("Как быстро поворачивается руль, °/с")]
    [SerializeField, Min(10f)] private float _steerSpeed = 220f;
    /// <summary>
    /// This field has no tooltip. It defaults to the same 220 as _steerSpeed, but its inspector
    /// floor is 1 rather than 10.
    /// </summary>
    [SerializeField, Min(1f)] private float _steerSpeedHigh = 220f;
    [Tooltip("Скорость, на которой достигается малый угол руля, м/с; 0 — прежняя привязка к MaxSpeed")]
    [SerializeField, Min(0f)] private float _steerReferenceSpeed;

    [Header("Устойчивость на скорости")]
    [SerializeField, Min(0f)] private float _stabilityStartSpeed = 60f / 3.6f;
    [SerializeField, Min(0.1f)] private float _stabilityFullSpeed = 100f / 3.6f;
    /// <summary>
    /// In an untouched asset these two high-speed values equal the base _rearGrip (9) and
    /// _driveGripLoss (0.9) further down.
    /// </summary>
    [SerializeField, Min(1f)] private float _rearGripHighSpeed = 9f;
    [SerializeField, Range(0f, 1.5f)] private float _driveGripLossHighSpeed = 0.9f;

    /// <summary>
    /// The counter-steer assist toggle is off by default because its bool field has no initializer.
    /// </summary>
    [Header("Ловля заноса контррулём")]
    [SerializeField] private bool _counterSteerAssist;
    [SerializeField, Min(0f)] private float _counterSteerMinSpeed = 5f;
    [SerializeField, Min(1f)] private float _counterSteerMinSlip = 8f;
    [SerializeField, Min(0.1f)] private float _driftRecoverySeconds = 1f;
    [SerializeField, Min(0f)] private float _driftRecoveryYawDamping = 10f;
    [SerializeField, Min(0f)] private float _driftRecoveryMaxYawAcceleration = 12f;
    /// <summary>
    /// The recovery rear grip defaults to 16, above both the base rear grip (9) and the front grip
    /// (11).
    /// </summary>
    [SerializeField, Min(1f)] private float _driftRecoveryRearGrip = 16f;

    /// <summary>
    /// With the defaults the rear axle (9) grips less than the front axle (11).
    /// </summary>
    [Header("Сцепление осей, м/с² (чем больше, тем цепче)")]
    [Tooltip("Передняя ось: держит машину на траектории руля")]
    [SerializeField, Min(1f)] private float _frontGrip = 11f;
    [Tooltip("Задняя ось: меньше передней — на газу и ручнике зад сносит")]
    [SerializeField, Min(1f)] private float _rearGrip = 9f;
    [Tooltip("Жёсткость шины: боковая скорость → сила, 1/с")]
    [SerializeField, Min(1f)] private float _slipStiffness = 9f;
    [Tooltip("Насколько газ съедает сцепление задней оси (0 — не съедает, 1 — полностью при предельной тяге)")]
    [SerializeField, Range(0f, 1.5f)] private float _driveGripLoss = 0.9f;
    /// <summary>
    /// With the default rear grip of 9, a factor of 0.15 leaves 9 × 0.15 = 1.35 at the rear while
    /// the handbrake is on.
    /// </summary>
    [Tooltip("Доля сцепления сзади при ручнике: дрифт")]
    [SerializeField, Range(0.05f, 1f)] private float _handbrakeGripFactor = 0.15f;

    [Header("Подвеска (лучи из четырёх углов)")]
    [SerializeField, Min(0.05f)] private float _suspensionLength = 0.45f;
    /// <summary>
    /// Stiffness and damping default to 30000 and 2500, and the ray length to 0.45. Nothing in this
    /// asset ties the three values together.
    /// </summary>
    [SerializeField, Min(1f)] private float _springStiffness = 30000f;
    [SerializeField, Min(0f)] private float _springDamping = 2500f;

    [Header("Посадка и удары")]
    [Tooltip("Сервер: дальше этого от машины сесть нельзя, м")]
    [SerializeField, Min(1f)] private float _enterDistance = 4f;
    [Tooltip("Выход: поверхность должна быть не дальше этого под машиной, м")]
    [SerializeField, Min(0.1f)] private float _exitMaxDrop = 2f;
    [SerializeField, Min(0.1f)] private float _exitRadius = 0.35f;
    [SerializeField, Min(0.5f)] private float _exitHeight = 1.8f;
    [Tooltip("Сбивает пешехода не медленнее этой скорости, м/с")]
    [SerializeField, Min(0f)] private float _minHitSpeed = 4f;
    [Tooltip("Удар по пешеходу: импульс на каждый м/с скорости, Н·с")]
    [SerializeField, Min(0f)] private float _hitImpulsePerSpeed = 14f;
    [Tooltip("Перевернулась и стоит дольше — сама встаёт на колёса, с")]
    [SerializeField, Min(0.5f)] private float _flipRecoverSeconds = 2.5f;

    [Header("Звук двигателя (7.11)")]
    [Tooltip("Набор слоёв звука в Resources/Engine: priora или bukhanka")]
    [SerializeField] private string _engineVoice = "priora";
    /// <summary>
    /// The defaults rise from 850 to 2200 to 4200, but each value is clamped only to 1 or more, so
    /// their order is kept only by the values chosen.
    /// </summary>
    [Tooltip("Обороты холостых")]
    [SerializeField, Min(1f)] private float _engineIdleRpm = 850f;
    [Tooltip("Обороты среднего слоя")]
    [SerializeField, Min(1f)] private float _engineMidRpm = 2200f;
    [Tooltip("Обороты максимума")]
    [SerializeField, Min(1f)] private float _engineTopRpm = 4200f;
    /// <summary>
    /// FormerlySerializedAs makes assets that stored this value under _brakeSoundVolume load it
    /// into this field.
    /// </summary>
    [Tooltip("Громкость записанного визга шин при заносе")]
    [FormerlySerializedAs("_brakeSoundVolume")]
    [SerializeField, Range(0f, 1f)] private float _driftSoundVolume = 0.65f;
    /// <summary>
    /// With the defaults, the first-gear window runs from 2 m/s up to 12 m/s. The two limits are
    /// clamped separately.
    /// </summary>
    [Tooltip("До этой скорости повторно разрешён звук первой передачи, м/с")]
    [SerializeField, Min(0f)] private float _firstGearStartSpeed = 2f;
    [Tooltip("Выше этой скорости первая передача сменяется обычными слоями, м/с")]
    [SerializeField, Min(0.1f)] private float _firstGearEndSpeed = 12f;
    [SerializeField, Min(0.01f)] private float _firstGearMinAcceleration = 0.5f;
    [SerializeField, Range(0f, 1f)] private float _firstGearVolume = 0.5f;
    [SerializeField, Range(0f, 1f)] private float _shiftSoundVolume = 0.5f;
    [Tooltip("Время плавного входа и выхода дополнительных звуков, с")]
    [SerializeField, Min(0.01f)] private float _soundFadeSeconds = 0.15f;
    [Tooltip("Через столько секунд стояния с водителем мотор заглушается (14.11i); 0 — значение по умолчанию 5 с")]
    [SerializeField, Min(0f)] private float _engineStillShutoffSeconds = 5f;

    /// <summary>
    /// Every property returns its field as stored, except the engine shut-off time, which falls
    /// back to 5 seconds.
    /// </summary>
    public bool DriftEnabled => _driftEnabled;
    public float DriftMinSpeed => _driftMinSpeed;
    public float DriftMinAngle => _driftMinAngle;
    public float DriftMaxAngle => _driftMaxAngle;
    public float DriftGrace => _driftGrace;
    public float DriftMultiplierSeconds => _driftMultiplierSeconds;
    public int DriftMaxMultiplier => _driftMaxMultiplier;
    public float DriftPointsPerSecond => _driftPointsPerSecond;
    public float DriftCollisionSpeed => _driftCollisionSpeed;
    public float DriftSampleSeconds => _driftSampleSeconds;
    public float MaxSpeed => _maxSpeed;
    public bool CompensateDriveDamping => _compensateDriveDamping;
    public float ExitMaxDrop => _exitMaxDrop;
    public float ExitRadius => _exitRadius;
    public float ExitHeight => _exitHeight;
    public float MaxReverseSpeed => _maxReverseSpeed;
    public float ReverseAccelerationMultiplier => _reverseAccelerationMultiplier;
    public float Acceleration => _acceleration;
    public float Braking => _braking;
    public float RollingDrag => _rollingDrag;
    public float SteerAngleLow => _steerAngleLow;
    public float SteerAngleHigh => _steerAngleHigh;
    public float SteerSpeed => _steerSpeed;
    public float SteerReferenceSpeed => _steerReferenceSpeed;
    public float SteerSpeedHigh => _steerSpeedHigh;
    public float StabilityStartSpeed => _stabilityStartSpeed;
    public float StabilityFullSpeed => _stabilityFullSpeed;
    public float RearGripHighSpeed => _rearGripHighSpeed;
    public float DriveGripLossHighSpeed => _driveGripLossHighSpeed;
    public bool CounterSteerAssist => _counterSteerAssist;
    public float CounterSteerMinSpeed => _counterSteerMinSpeed;
    public float CounterSteerMinSlip => _counterSteerMinSlip;
    public float DriftRecoverySeconds => _driftRecoverySeconds;
    public float DriftRecoveryYawDamping => _driftRecoveryYawDamping;
    public float DriftRecoveryMaxYawAcceleration => _driftRecoveryMaxYawAcceleration;
    public float DriftRecoveryRearGrip => _driftRecoveryRearGrip;
    public float FrontGrip => _frontGrip;
    public float RearGrip => _rearGrip;
    public float SlipStiffness => _slipStiffness;
    public float DriveGripLoss => _driveGripLoss;
    public float HandbrakeGripFactor => _handbrakeGripFactor;
    public float SuspensionLength => _suspensionLength;
    public float SpringStiffness => _springStiffness;
    public float SpringDamping => _springDamping;
    public float EnterDistance => _enterDistance;
    public float MinHitSpeed => _minHitSpeed;
    public float HitImpulsePerSpeed => _hitImpulsePerSpeed;
    public float FlipRecoverSeconds => _flipRecoverSeconds;
    public string EngineVoice => _engineVoice;
    public float EngineIdleRpm => _engineIdleRpm;
    public float EngineMidRpm => _engineMidRpm;
    public float EngineTopRpm => _engineTopRpm;
    public float DriftSoundVolume => _driftSoundVolume;
    public float FirstGearStartSpeed => _firstGearStartSpeed;
    public float FirstGearEndSpeed => _firstGearEndSpeed;
    public float FirstGearMinAcceleration => _firstGearMinAcceleration;
    public float FirstGearVolume => _firstGearVolume;
    public float ShiftSoundVolume => _shiftSoundVolume;
    public float SoundFadeSeconds => _soundFadeSeconds;
    /// <summary>
    /// The check is "greater than zero", so a stored 0, or a negative value, returns 5. For
    /// example, 3 returns 3, while 0 or -1 returns 5.
    /// </summary>
    public float EngineStillShutoffSeconds => _engineStillShutoffSeconds > 0f ? _engineStillShutoffSeconds : 5f;
}
}
