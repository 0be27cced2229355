/*
 * Holds the crowd's tuning values as a Unity asset. The values cover readable warnings, role,
 * schedule, reputation, sound and encounter tables, dance and laugh reactions, group fights,
 * chats, spitting and brawls, the car, and the walking capsule. Each value is a private serialized
 * field with a Min or Range bound that applies to Inspector edits, and each is exposed through a
 * read-only property. Several max properties return Mathf.Max of the max and min fields, so a
 * reversed pair yields a fixed value rather than an inverted range. SetProps is the only member
 * that writes after load.
 */
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Настройка ассетом: встречи толпы, групповой бой, реквизит, реакции на технику.
    /// </summary>
    [CreateAssetMenu(fileName = "TolobCrowdConfig", menuName = "MineRex/Activities/Tolob Crowd Config")]
    public sealed class TolobCrowdConfig : ScriptableObject
    {
        /// <summary>
        /// Timing and reach for the warning shown before a crowd shove. The Min and Range
        /// attributes bound only values typed in the Inspector, so code reading these fields should
        /// not assume the bounds hold for values set any other way.
        /// </summary>
        [Header("Читаемое предупреждение")]
        [Min(0.2f)]
        [SerializeField] private float _shoveWarningSeconds = 1.3f;

        [Min(1f)]
        [SerializeField] private float _intentHintSeconds = 4f;

        [Min(1f)]
        [SerializeField] private float _shoveReach = 3.2f;

        [Min(0.2f)]
        [SerializeField] private float _idleStateHeartbeat = 0.5f;

        /// <summary>
        /// The nested tables are created with new instances here, so a freshly created asset
        /// already carries their default contents instead of null references.
        /// </summary>
        [Header("Роли и черты (7.4c-2)")]
        [Tooltip("Роли толпы: вес выпадения и черты (вспыльчивость, трусость, болтливость, плевки)")]
        [SerializeField] private TolobRolesTable _roles = new TolobRolesTable();

        [Header("Расписание (7.4c-3)")]
        [Tooltip("Части суток, слоты «где и чем заняты», уклон ролей к местам")]
        [SerializeField] private TolobScheduleTable _schedule = new TolobScheduleTable();

        /// <summary>
        /// Dance reaction: a car playing music within this radius can draw tolobs into a ring
        /// between DanceRingMin and DanceRingMax metres around it.
        /// </summary>
        [Header("Реакции (7.4c-6c)")]
        [Tooltip("Машина с музыкой, стоящая не дальше, зовёт толобов танцевать, м")]
        [Min(2f)]
        [SerializeField] private float _danceRadius = 30f;

        [Tooltip("Базовый шанс пойти танцевать (болтливые охотнее)")]
        [Range(0f, 1f)]
        [SerializeField] private float _danceChance = 0.75f;

        [Tooltip("Кольцо вокруг машины, где танцуют, м")]
        [Min(2f)]
        [SerializeField] private float _danceRingMin = 3.4f;

        /// <summary>
        /// Unlike the chat, spit, brawl and encounter interval pairs, the ring bounds are returned
        /// as stored, with no Mathf.Max pairing.
        /// </summary>
        [Min(2f)]
        [SerializeField] private float _danceRingMax = 6.5f;

        /// <summary>
        /// Laugh reaction around a fallen player: up to Laughers tolobs within LaughRadius, each
        /// with LaughChance, for LaughSeconds, and then LaughCooldown before it can happen again.
        /// </summary>
        [Tooltip("Над упавшим игроком смеются: радиус, сколько толобов, шанс, сколько секунд и пауза до следующего раза")]
        [Min(2f)]
        [SerializeField] private float _laughRadius = 18f;

        [Min(1)]
        [SerializeField] private int _laughers = 3;

        [Range(0f, 1f)]
        [SerializeField] private float _laughChance = 0.8f;

        [Min(1f)]
        [SerializeField] private float _laughSeconds = 5f;

        [Min(0f)]
        [SerializeField] private float _laughCooldown = 12f;

        /// <summary>
        /// Group fight values: who counts as a neighbour of the one hit, how long the neighbours
        /// stay busy, how often one of the ring shoves, and how long helping takes.
        /// </summary>
        [Header("Групповой бой (7.4c-6a)")]
        [Tooltip("Насколько близко к ударенному должны стоять соседи, чтобы вступиться или помочь, м")]
        [Min(2f)]
        [SerializeField] private float _groupReactRadius = 14f;

        [Tooltip("Сколько секунд соседи заняты дракой или помощью")]
        [Min(2f)]
        [SerializeField] private float _groupReactSeconds = 9f;

        [Tooltip("Как часто толоб в кольце толкает обидчика, с")]
        [Min(0.5f)]
        [SerializeField] private float _groupShoveSeconds = 2.5f;

        [Tooltip("Сколько секунд помощник возится с упавшим, и сколько тому остаётся лежать после помощи")]
        [Min(0.5f)]
        [SerializeField] private float _helpSeconds = 2f;

        [Min(0f)]
        [SerializeField] private float _helpedDownSeconds = 1f;

        /// <summary>
        /// TolobGroupRules.CanHelp takes a limit like this and needs cowardice strictly below it.
        /// With 0.7, a tolob at exactly 0.7 cowardice does not come to help, but one at 0.69 does.
        /// </summary>
        [Tooltip("Трусливее этого толоб к упавшему не подходит")]
        [Range(0f, 1f)]
        [SerializeField] private float _helpCowardiceLimit = 0.7f;

        [Header("Репутация (7.4c-5)")]
        [SerializeField] private TolobReputationTable _reputation = new TolobReputationTable();

        /// <summary>
        /// This field has no initializer, unlike the tables, so Props stays null until it is
        /// assigned in the Inspector or through SetProps.
        /// </summary>
        [Header("Реквизит (7.4c-6b)")]
        [Tooltip("Модели и числа бутылки, палки, ножа, сигареты; создаёт MineRex/Setup/Tolob Props")]
        [SerializeField] private TolobPropsConfig _props;

        [Header("Звук (7.4c-7b)")]
        [Tooltip("Громкость, дальность, пауза и высота голоса по ролям; голоса — синтез без слов")]
        [SerializeField] private TolobSoundTable _sounds = new TolobSoundTable();

        [Header("Встречи и разговоры (7.4c-4)")]
        [Tooltip("Поводы встречи с игроком: вес, шансы ответов, кто чаще затевает")]
        [SerializeField] private TolobEncounterTable _encounters = new TolobEncounterTable();

        /// <summary>
        /// Chats between two tolobs: the interval and length are each drawn from a min–max pair,
        /// and ChatMaxInterval and ChatMaxSeconds clamp their max up to the min.
        /// </summary>
        [Tooltip("Как часто двое толобов у места заводят разговор между собой, с")]
        [Min(2f)]
        [SerializeField] private float _chatMinInterval = 12f;

        [Min(2f)]
        [SerializeField] private float _chatMaxInterval = 30f;

        [Min(2f)]
        [SerializeField] private float _chatMinSeconds = 8f;

        [Min(2f)]
        [SerializeField] private float _chatMaxSeconds = 15f;

        /// <summary>
        /// TolobEncounterRules.TryPickChatPair accepts a partner whose flat XZ distance is at most
        /// the range it is given. TolobEncounterRules.Speaker alternates the speaker every turn
        /// length: with 3 s, an elapsed 7 s gives (int)(7/3)=2, and 2 % 2 = 0, so the first speaker
        /// talks.
        /// </summary>
        [Tooltip("Насколько близко должны стоять собеседники, м, и сколько секунд говорит каждый по очереди")]
        [Min(1f)]
        [SerializeField] private float _chatRange = 7f;

        [Min(0.5f)]
        [SerializeField] private float _chatTurnSeconds = 3f;

        /// <summary>
        /// Spitting and unprovoked brawls are timed by random intervals. The brawl minimum is
        /// floored at 10 s in the Inspector, against 2 s for spitting.
        /// </summary>
        [Header("Повадки (7.4c)")]
        [Tooltip("Как часто кто-нибудь из толпы харкает на землю, с (случайно в диапазоне)")]
        [Min(2f)]
        [SerializeField] private float _spitMinInterval = 8f;

        [Min(2f)]
        [SerializeField] private float _spitMaxInterval = 20f;

        [Tooltip("Как часто один толоб ни с того ни с сего бьёт другого, с")]
        [Min(10f)]
        [SerializeField] private float _brawlMinInterval = 50f;

        [Min(10f)]
        [SerializeField] private float _brawlMaxInterval = 120f;

        [Tooltip("Бьёт только того, кто не дальше стольких метров")]
        [Min(2f)]
        [SerializeField] private float _brawlRange = 12f;

        /// <summary>
        /// An attacker who has not reached the victim within this time gives up. The next three
        /// values set the windup before contact, how long the victim lies down, and how long the
        /// attacker runs off.
        /// </summary>
        [Tooltip("Если не дошёл до жертвы за столько секунд — передумал")]
        [Min(2f)]
        [SerializeField] private float _brawlApproachSeconds = 10f;

        [Tooltip("Сколько обидчик замахивается до касания, с (клип Fight_SneakHit: касание на 18-м кадре из 30)")]
        [Min(0.1f)]
        [SerializeField] private float _brawlHitSeconds = 0.6f;

        [Tooltip("Сколько жертва лежит после удара, с")]
        [Min(1f)]
        [SerializeField] private float _brawlDownSeconds = 6f;

        [Tooltip("Сколько обидчик бежит прочь после удара, с")]
        [Min(1f)]
        [SerializeField] private float _brawlFleeSeconds = 7f;

        /// <summary>
        /// Car-related values: the music gathering radius, the speed above which a rider falls off
        /// the roof, and the mass each rider adds.
        /// </summary>
        [Header("Priora (10.8d)")]
        [Tooltip("Музыка играет, машина стоит не дальше стольких метров от их места — сходятся")]
        [Min(2f)]
        [SerializeField] private float _carGatherRadius = 30f;

        [Tooltip("Быстрее этого с крыши падают, м/с")]
        [Min(1f)]
        [SerializeField] private float _roofFallSpeed = 11f;

        [Tooltip("Вес одного толоба — машина проседает, кг")]
        [Min(0f)]
        [SerializeField] private float _riderMass = 75f;

        /// <summary>
        /// Plain pass-through accessors. Only the paired maxima below add logic.
        /// </summary>
        public float ShoveWarningSeconds => _shoveWarningSeconds;
        public float IntentHintSeconds => _intentHintSeconds;
        public float ShoveReach => _shoveReach;
        public float IdleStateHeartbeat => _idleStateHeartbeat;
        public TolobRolesTable Roles => _roles;
        public TolobScheduleTable Schedule => _schedule;
        public TolobEncounterTable Encounters => _encounters;
        public TolobReputationTable Reputation => _reputation;
        public TolobSoundTable Sounds => _sounds;
        public float DanceRadius => _danceRadius;
        public float DanceChance => _danceChance;
        public float DanceRingMin => _danceRingMin;
        public float DanceRingMax => _danceRingMax;
        public float LaughRadius => _laughRadius;
        public int Laughers => _laughers;
        public float LaughChance => _laughChance;
        public float LaughSeconds => _laughSeconds;
        public float LaughCooldown => _laughCooldown;
        public TolobPropsConfig Props => _props;
        /// <summary>
        /// Writes into the asset object itself, so every component reading this same config asset
        /// sees the new props.
        /// </summary>
        public void SetProps(TolobPropsConfig props) => _props = props;
        public float GroupReactRadius => _groupReactRadius;
        public float GroupReactSeconds => _groupReactSeconds;
        public float GroupShoveSeconds => _groupShoveSeconds;
        public float HelpSeconds => _helpSeconds;
        public float HelpedDownSeconds => _helpedDownSeconds;
        public float HelpCowardiceLimit => _helpCowardiceLimit;
        public float ChatMinInterval => _chatMinInterval;
        /// <summary>
        /// If the stored max is below the min, the min wins. For example, min 12 with max 10 gives
        /// 12, so the interval becomes a fixed 12 s.
        /// </summary>
        public float ChatMaxInterval => Mathf.Max(_chatMaxInterval, _chatMinInterval);
        public float ChatMinSeconds => _chatMinSeconds;
        /// <summary>
        /// Same pairing for chat length: min 8 with max 6 returns 8.
        /// </summary>
        public float ChatMaxSeconds => Mathf.Max(_chatMaxSeconds, _chatMinSeconds);
        public float ChatRange => _chatRange;
        public float ChatTurnSeconds => _chatTurnSeconds;

        /// <summary>Пауза между встречами, с (случайно в диапазоне)</summary>
        [Tooltip("Пауза между встречами, с (случайно в диапазоне)")]
        [Min(5f)]
        [SerializeField] private float _minInterval = 45f;

        /// <summary>
        /// Upper end of the pause between player encounters. MaxInterval below clamps it up to
        /// _minInterval in the same way.
        /// </summary>
        [Min(5f)]
        [SerializeField] private float _maxInterval = 90f;

        public float MinInterval => _minInterval;
        public float MaxInterval => Mathf.Max(_maxInterval, _minInterval);

        /// <summary>Подходят к игроку не дальше стольких метров от своего места</summary>
        [Tooltip("Подходят к игроку не дальше стольких метров от своего места")]
        [Min(2f)]
        [SerializeField] private float _triggerRadius = 14f;

        /// <summary>Если за столько секунд не дошли — бросают</summary>
        [Tooltip("Если за столько секунд не дошли — бросают")]
        [Min(2f)]
        [SerializeField] private float _approachSeconds = 12f;

        /// <summary>
        /// TriggerRadius and ApproachSeconds bound when an encounter starts and when the approach
        /// is abandoned.
        /// </summary>
        public float TriggerRadius => _triggerRadius;
        public float ApproachSeconds => _approachSeconds;

        /// <summary>Сколько ждут ответа на «Есть закурить?», с</summary>
        [Tooltip("Сколько ждут ответа на «Есть закурить?», с")]
        [Min(2f)]
        [SerializeField] private float _askSeconds = 8f;

        /// <summary>
        /// TolobGroupRules.SurroundSpot places slot i of count at angle 2π·i/count on a circle of
        /// the radius it is given. With 1.6 m and four slots, slot 1 sits at π/2, 1.6 m along +z
        /// from the centre.
        /// </summary>
        [Min(0.5f)]
        [SerializeField] private float _surroundRadius = 1.6f;

        /// <summary>Убежал дальше стольких метров от толпы — отстали</summary>
        [Tooltip("Убежал дальше стольких метров от толпы — отстали")]
        [Min(2f)]
        [SerializeField] private float _escapeDistance = 7f;

        /// <summary>Другой игрок ближе стольких метров — «свои пришли», отстали</summary>
        [Tooltip("Другой игрок ближе стольких метров — «свои пришли», отстали")]
        [Min(0.5f)]
        [SerializeField] private float _friendDistance = 3f;

        public float AskSeconds => _askSeconds;
        public float SurroundRadius => _surroundRadius;
        public float EscapeDistance => _escapeDistance;
        public float FriendDistance => _friendDistance;

        /// <summary>
        /// These are probabilities for the player's two answers, kept within 0–1 by Range.
        /// </summary>
        [Range(0f, 1f)]
        [SerializeField] private float _talkChance = 0.6f;

        [Range(0f, 1f)]
        [SerializeField] private float _noSmokeShoveChance = 0.5f;

        /// <summary>Сколько секунд «свита» ходит следом</summary>
        [Tooltip("Сколько секунд «свита» ходит следом")]
        [Min(5f)]
        [SerializeField] private float _escortSeconds = 60f;

        /// <summary>
        /// Escort values: how long the escort follows, the gap it keeps, and the movement speed.
        /// </summary>
        [Min(0.5f)]
        [SerializeField] private float _followDistance = 2.5f;

        [Min(0.5f)]
        [SerializeField] private float _speed = 2.6f;

        /// <summary>Толчок при «не прокатило», Н·с (порог рэгдолла — 55)</summary>
        [Tooltip("Толчок при «не прокатило», Н·с (порог рэгдолла — 55)")]
        [Min(0f)]
        [SerializeField] private float _shoveImpulse = 75f;

        /// <summary>
        /// Accessors for the answer chances, escort and shove values, returned as stored.
        /// </summary>
        public float TalkChance => _talkChance;
        public float NoSmokeShoveChance => _noSmokeShoveChance;
        public float EscortSeconds => _escortSeconds;
        public float FollowDistance => _followDistance;
        public float Speed => _speed;
        public float ShoveImpulse => _shoveImpulse;

        /// <summary>
        /// Each of the spit and brawl maxima is clamped up to its min, the same way as the chat
        /// pair.
        /// </summary>
        public float SpitMinInterval => _spitMinInterval;
        public float SpitMaxInterval => Mathf.Max(_spitMaxInterval, _spitMinInterval);

        public float BrawlMinInterval => _brawlMinInterval;
        public float BrawlMaxInterval => Mathf.Max(_brawlMaxInterval, _brawlMinInterval);
        public float BrawlRange => _brawlRange;
        public float BrawlApproachSeconds => _brawlApproachSeconds;

        public float BrawlHitSeconds => _brawlHitSeconds;
        public float BrawlDownSeconds => _brawlDownSeconds;
        public float BrawlFleeSeconds => _brawlFleeSeconds;

        public float CarGatherRadius => _carGatherRadius;
        public float RoofFallSpeed => _roofFallSpeed;
        public float RiderMass => _riderMass;

        /// <summary>
        /// Capsule used for walking collisions: its radius, its height, and the step height it can
        /// climb.
        /// </summary>
        [Header("Коллизии ходьбы")]
        [Min(0.1f)]
        [SerializeField] private float _collisionRadius = 0.3f;
        [Min(1f)]
        [SerializeField] private float _collisionHeight = 1.8f;
        [Min(0f)]
        [SerializeField] private float _stepHeight = 0.35f;

        public float CollisionRadius => _collisionRadius;
        public float CollisionHeight => _collisionHeight;
        public float StepHeight => _stepHeight;
    }
}
