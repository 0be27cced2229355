/*
 * Holds the inspector-tuned numbers the football activity reads: goals to win and kickoff pause,
 * field and goal sizes in stadium-local metres, kick speeds, lift, range and cooldown, dribble
 * thresholds and pass targeting. Each value is exposed through a read-only property, and only
 * MaxKickSpeed changes what it returns compared with the stored field.
 */
using UnityEngine;

namespace MineRex.Activities.Football
{
    /// <summary>
    /// Настройки футбола: правила матча, размеры поля, сила ударов, ведение и пасы.
    /// Поле задаёт сцена: ворота и центр — в координатах объекта стадиона.
    /// </summary>
    [CreateAssetMenu(fileName = "FootballConfig", menuName = "MineRex/Activities/Football Config")]
    public sealed class FootballConfig : ScriptableObject
    {
        /// <summary>
        /// GoalsToWin is used only when the activity's test override is not positive.
        /// </summary>
        [Header("Матч")]
        [Tooltip("Сколько голов до победы (иначе — по времени, ActivityConfig.MaxDuration)")]
        [SerializeField, Range(1, 15)] private int _goalsToWin = 3;

        /// <summary>
        /// The same pause also blocks dribbling, passes and goal counting in the activity.
        /// </summary>
        [Tooltip("После гола мяч возвращается в центр, удары на это время запрещены, с")]
        [SerializeField, Min(0f)] private float _kickoffPause = 1.5f;

        /// <summary>
        /// PitchHalfLength also widens the activity's out-of-bounds X limit to PitchHalfLength + 3
        /// m when that exceeds 20 m.
        /// </summary>
        [Header("Поле (в координатах стадиона)")]
        [Tooltip("Половина длины поля, м — линия ворот на этом расстоянии от центра")]
        [SerializeField, Min(1f)] private float _pitchHalfLength = 11f;
        /// <summary>
        /// Half-width and height of the goal mouth, passed with the ball radius to the goal test.
        /// </summary>
        [SerializeField, Min(0.5f)] private float _goalHalfWidth = 1.95f;
        [SerializeField, Min(0.5f)] private float _goalHeight = 2.2f;

        [Header("Удар")]
        [Tooltip("Скорость мяча при слабом и сильном ударе, м/с")]
        [SerializeField, Min(1f)] private float _minKickSpeed = 6f;
        /// <summary>
        /// Read through MaxKickSpeed, which never returns less than the minimum; min 10 and max 8
        /// give 10.
        /// </summary>
        [SerializeField, Min(1f)] private float _maxKickSpeed = 16f;

        [Tooltip("Подъём удара: часть скорости вверх")]
        [SerializeField, Range(0f, 1f)] private float _kickLift = 0.22f;

        [Tooltip("Сервер: бить можно, если мяч не дальше, м")]
        [SerializeField, Min(0.5f)] private float _kickRange = 2.4f;
        /// <summary>
        /// Seconds before the same player may kick or pass again; both actions set it.
        /// </summary>
        [SerializeField, Min(0.05f)] private float _kickCooldown = 0.45f;

        [Header("Ведение")]
        [Tooltip("Бегущий игрок ближе этого к мячу подталкивает его, м")]
        [SerializeField, Min(0.3f)] private float _dribbleRadius = 1.2f;

        [Tooltip("Медленнее этого не подталкивает, м/с")]
        [SerializeField, Min(0f)] private float _dribbleMinSpeed = 1.2f;

        [Tooltip("Скорость мяча при ведении относительно скорости игрока")]
        [SerializeField, Min(0.1f)] private float _dribbleFactor = 1.15f;

        /// <summary>
        /// Teammates farther than this from the ball, or closer than 2 m, are never pass targets.
        /// </summary>
        [Header("Пас")]
        [SerializeField, Min(2f)] private float _passRange = 40f;

        /// <summary>
        /// Half-angle in degrees of the cone around the aim in which a teammate is picked.
        /// </summary>
        [SerializeField, Range(5f, 80f)] private float _passAngle = 45f;

        /// <summary>
        /// Lower and upper clamp for distance × PassSpeedPerMeter.
        /// </summary>
        [SerializeField, Min(1f)] private float _passMinSpeed = 6f;

        [SerializeField, Min(1f)] private float _passMaxSpeed = 16f;

        /// <summary>
        /// Upward velocity as a fraction of the pass speed.
        /// </summary>
        [SerializeField, Range(0f, 0.3f)] private float _passLift = 0.025f;

        /// <summary>
        /// Distance assumed when no teammate qualifies; with the defaults it gives 8 × 0.8 = 6.4
        /// m/s.
        /// </summary>
        [SerializeField, Min(1f)] private float _passFallbackDistance = 8f;

        [SerializeField, Min(0.1f)] private float _passSpeedPerMeter = 0.8f;

        /// <summary>
        /// Pass settings, read only by the activity's pass RPC.
        /// </summary>
        public float PassFallbackDistance { get { return _passFallbackDistance; } }
        public float PassSpeedPerMeter { get { return _passSpeedPerMeter; } }
        public float PassRange { get { return _passRange; } }
        public float PassAngle { get { return _passAngle; } }
        public float PassMinSpeed { get { return _passMinSpeed; } }
        public float PassMaxSpeed { get { return _passMaxSpeed; } }
        public float PassLift { get { return _passLift; } }

        /// <inheritdoc cref="_goalsToWin"/>
        public int GoalsToWin { get { return _goalsToWin; } }
        /// <inheritdoc cref="_kickoffPause"/>
        public float KickoffPause { get { return _kickoffPause; } }
        /// <inheritdoc cref="_pitchHalfLength"/>
        public float PitchHalfLength { get { return _pitchHalfLength; } }
        /// <inheritdoc cref="_goalHalfWidth"/>
        public float GoalHalfWidth { get { return _goalHalfWidth; } }
        /// <inheritdoc cref="_goalHeight"/>
        public float GoalHeight { get { return _goalHeight; } }
        /// <inheritdoc cref="_minKickSpeed"/>
        public float MinKickSpeed { get { return _minKickSpeed; } }
        /// <inheritdoc cref="_maxKickSpeed"/>
        public float MaxKickSpeed { get { return Mathf.Max(_maxKickSpeed, _minKickSpeed); } }
        /// <inheritdoc cref="_kickLift"/>
        public float KickLift { get { return _kickLift; } }
        /// <inheritdoc cref="_kickRange"/>
        public float KickRange { get { return _kickRange; } }
        /// <inheritdoc cref="_kickCooldown"/>
        public float KickCooldown { get { return _kickCooldown; } }
        /// <inheritdoc cref="_dribbleRadius"/>
        public float DribbleRadius { get { return _dribbleRadius; } }
        /// <inheritdoc cref="_dribbleMinSpeed"/>
        public float DribbleMinSpeed { get { return _dribbleMinSpeed; } }
        /// <inheritdoc cref="_dribbleFactor"/>
        public float DribbleFactor { get { return _dribbleFactor; } }
    }
}
