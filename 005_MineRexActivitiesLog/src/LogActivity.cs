/*
 * Runs the rotating-log game on the server and mirrors its state on every client. The server seeds
 * the round, records the start tick and spin flag, then each tick tests every remaining player for
 * arrival, falling and log hits. Scores are survival seconds. Clients never receive the log's
 * angle: every instance rebuilds it from the synced seed, direction, start tick and judge event
 * lists, so all instances compute the same rotation and warnings. Eliminated players on a client
 * can ask the server to add a reversal or surge, which goes into those synced lists.
 */
using System.Collections.Generic;
using MineRex.Interaction;
using MineRex.Networking;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using UnityEngine;
using UnityEngine.InputSystem;
using MineRex.UiKit;

using UiHint = MineRex.UiKit.UiHint;
using UiLayer = MineRex.UiKit.UiLayer;
using UiCorner = MineRex.UiKit.UiCorner;

namespace MineRex.Activities.Log
{
    /// <summary>
    /// Активность «Вращающееся бревно»: игроки стоят на помосте, над которым вращается бревно —
    /// удар отбрасывает. Кто упал с помоста или не добрался до него — выбывает; очки — время на помосте,
    /// выиграл тот, кто продержался дольше всех.
    ///
    /// Угол бревна каждый считает сам — из семени, направления и тика запуска
    /// (<see cref="LogMath.AngleWithEvents"/>): развороты следуют из семени, а выбывшие-судьи
    /// (<see cref="ServerJudge"/>) добавляют свои развороты и ускорения.
    ///
    /// • сложность выбирает конфиг и показанный префаб, число осей — сложность +1 (<see cref="Config"/>,
    ///   <see cref="AxisCount"/>);
    /// • попадание ловит <see cref="LogMath.SweepAxisHits"/> — по всем осям и по всему углу, пройденному за шаг.
    ///
    /// Запускает на сервере ActivityRunner.
    /// </summary>
    public sealed class LogActivity : NetworkBehaviour, IActivity, IActivityDifficulty
    {
        public const string ActivityId = "log";

        /// <summary>
        /// Seconds from the round start, counted by _elapsed, within which a participant must reach
        /// the platform; after that an unarrived player is eliminated.
        /// </summary>
        private const float ArrivalTimeout = 10f;

        /// <summary>
        /// Feet may sit up to half a metre below the platform top and still count as arrived, which
        /// allows for step height and landing jitter.
        /// </summary>
        private const float ArrivalTolerance = 0.5f;

        [SerializeField] private LogConfig[] _difficultyConfigs = System.Array.Empty<LogConfig>();
        [SerializeField] private GameObject[] _difficultyVisuals = System.Array.Empty<GameObject>();
        /// <summary>
        /// Synced difficulty index. It may exceed the config or visual arrays; Config clamps it,
        /// and ApplyBeamHeights returns early when it is out of range.
        /// </summary>
        public readonly SyncVar<int> _difficulty = new();
        /// <summary>
        /// Starts at -1 so the first FixedUpdate always sees a change, applying visuals and beam
        /// heights even when the difficulty stays 0.
        /// </summary>
        private int _seenDifficulty = -1;

        private static string ReverseText => MineRex.Core.Loc.T("log.reverse");
        private static string ShrinkText => MineRex.Core.Loc.T("log.shrink");
        private static string SurgeText => MineRex.Core.Loc.T("log.surge");

        [SerializeField] private LogConfig _config;
        [Tooltip("Вращающаяся часть (бревно): кинематическое тело, поворачивается вокруг вертикали")]
        [SerializeField] private Rigidbody _rotor;
        [Tooltip("Центр помоста на уровне его верха")]
        [SerializeField] private Transform _platformTop;
        [Tooltip("Радиус помоста, м (дальше конца бревна не бьём)")]
        [SerializeField, Min(0.5f)] private float _platformRadius = 6f;
        [Tooltip("Сам помост (цилиндр с коллайдером) — сужается во время игры (5.5b). Пусто — не сужается")]
        [SerializeField] private Transform _platform;

        private const int JudgeHintOrder = 31;

        /// <summary>
        /// Together with _spinStartTick, _direction and _seed, this is all the state clients need
        /// to rebuild the angle locally.
        /// </summary>
        public readonly SyncVar<bool> _spinning = new();
        public readonly SyncVar<uint> _spinStartTick = new();
        /// <summary>
        /// Base rotation sign, +1 or -1. ServerStart flips it each round, so consecutive rounds
        /// spin opposite ways.
        /// </summary>
        public readonly SyncVar<sbyte> _direction = new(1);
        /// <summary>
        /// Seed for the reversal schedule. Changing it invalidates the cached reversals through the
        /// Reversals getter.
        /// </summary>
        public readonly SyncVar<int> _seed = new();

        private const float ShrinkNoticeSeconds = 3f;
        private const float WarningFontSize = 56f;
        public string WarningText =>
            _warning != null && _warning.IsShown ? _warning.Text : string.Empty;

        /// <summary>
        /// Reversal times in spin seconds, derived from the seed on every instance instead of being
        /// synced.
        /// </summary>
        private readonly List<float> _reversals = new();
        /// <summary>
        /// Judge-ordered events live in SyncLists so every client merges the same extra reversals
        /// and surges into its event list.
        /// </summary>
        public readonly SyncList<float> _judgeReversals = new();
        public readonly SyncList<float> _judgeSurges = new();

        /// <summary>
        /// Merged event cache. _eventsSeed holds the _reversalsVersion it was built from, not a
        /// seed; _eventsJudgeCount holds the judge list total at build time.
        /// </summary>
        private readonly List<LogEvent> _events = new();
        private int _eventsSeed = -1;
        private int _eventsJudgeCount = -1;

        /// <summary>
        /// Reversal times are generated only up to this many spin seconds.
        /// </summary>
        private const float ReversalHorizon = 600f;

        private int _reversalsSeed;
        /// <summary>
        /// Incremented on each reversal rebuild, so Events can detect a new schedule even if the
        /// seed value repeats.
        /// </summary>
        private int _reversalsVersion;
        private bool _hasReversals;

        /// <summary>
        /// Both cooldowns use server Time.time: one shared by all judges and one per client id.
        /// </summary>
        private float _judgeGlobalReady;
        private readonly Dictionary<int, float> _judgeReady = new();
        private UiHint _judgeHint;

        private const float SurgeWarningSeconds = 1.3f;

        /// <summary>Исходный масштаб помоста — от него отсчитываем его сужение.</summary>
        private Vector3 _platformFullScale;

        private readonly LogRound _round = new();
        /// <summary>
        /// Time.time of each player's last direct hit, used for the per-player hit cooldown.
        /// </summary>
        private readonly Dictionary<int, float> _lastHitTime = new();
        /// <summary>
        /// Players who have reached the platform. Only they are checked for falls and hits.
        /// </summary>
        private readonly HashSet<int> _arrived = new();
        /// <summary>
        /// Snapshot of the remaining players, because Eliminate changes _round.Remaining during the
        /// loop.
        /// </summary>
        private readonly List<int> _buffer = new();

        private ActivityRunner _runner;
        private UiBanner _warning;

        private ActivityContext _context;
        private NetworkObject _networkObject;
        private float _elapsed;
        /// <summary>
        /// _elapsed as it was before the current tick, recorded as the score of anyone eliminated
        /// in that tick.
        /// </summary>
        private float _lastSafeTime;
        /// <summary>
        /// Angle at the end of the previous tick. Together with the new angle it spans the arc the
        /// axes swept in one tick.
        /// </summary>
        private float _previousAngle;

        public string Id => ActivityId;

        /// <summary>Конфиг текущей сложности; без списка сложностей — основной конфиг.</summary>
        public LogConfig Config =>
            _difficultyConfigs.Length == 0 ? _config
                : _difficultyConfigs[Mathf.Clamp(_difficulty.Value, 0, _difficultyConfigs.Length - 1)];

        /// <summary>Текущая сложность.</summary>
        public int Difficulty => _difficulty.Value;

        /// <summary>Переключать сложность можно до игры и в конце, пока идёт — нельзя.</summary>
        public bool CanChangeDifficulty => _runner != null &&
            (_runner.State == ActivityState.Idle || _runner.State == ActivityState.Lobby || _runner.State == ActivityState.Results);

        public void RequestCycleDifficulty() => CycleDifficultyRpc();

        [ServerRpc(RequireOwnership = false)]
        private void CycleDifficultyRpc(NetworkConnection caller = null)
        {
            // Only a caller connection that is the local client is accepted, and only while
            // CanChangeDifficulty allows it and difficulty configs exist.
            if (caller == null || !caller.IsLocalClient || !CanChangeDifficulty ||
                _difficultyConfigs.Length == 0) return;

            // Wraps around: with 3 configs, difficulty 2 becomes 0.
            _difficulty.Value = (_difficulty.Value + 1) % _difficultyConfigs.Length;

            _hasReversals = false; // развороты зависят от конфига — пересчитать
        }

        /// <summary>Развороты ЭТОЙ игры: по семени — клиенты считают те же самые, без синхрона списка.</summary>
        private IReadOnlyList<float> Reversals
        {
            get
            {
                // Rebuilt when flagged dirty, either by a difficulty change or by FixedUpdate, or
                // when the seed differs from the one last used.
                if (!_hasReversals || _reversalsSeed != _seed.Value)
                {
                    _reversalsSeed = _seed.Value;
                    // The version bump forces Events to re-merge on its next read.
                    _reversalsVersion++;
                    _hasReversals = true;
                    LogMath.ReversalTimes(_seed.Value, Config.ReverseMinGap, Config.ReverseMaxGap, ReversalHorizon, _reversals);
                }

                return _reversals;
            }
        }

        /// <summary>Игроки, ещё оставшиеся на помосте (на сервере).</summary>
        public IReadOnlyList<int> Remaining => _round.Remaining;

        /// <summary>Текущий угол бревна, °.</summary>
        public float CurrentAngle
        {
            get
            {
                if (Config == null) return 0f;
                if (!IsSpinning) return Config.RestAngle;

                // The angle is RestAngle plus the signed distance travelled, including
                // acceleration, events, surges and the speed cap, all as a function of SpinTime.
                return Config.RestAngle + _direction.Value *
                    LogMath.AngleWithEvents(SpinTime, Config.StartSpeed, Config.Acceleration, Config.MaxSpeed, Events,
                        Config.SurgeFactor, Config.MaxSpeedMultiplier);
            }
        }

        /// <summary>Текущее направление вращения с учётом всех разворотов; до старта/в покое — исходное.</summary>
        public int CurrentDirection =>
            _direction.Value * (IsSpinning ? LogMath.DirectionAtEvents(SpinTime, Events) : 1);

        /// <summary>Текущая скорость бревна, °/с: разгонная скорость с множителем ускорений.</summary>
        public float CurrentAngularSpeed =>
            Config != null && IsSpinning
                ? LogMath.BaseSpeedAt(SpinTime, Config.StartSpeed, Config.Acceleration, Config.MaxSpeed) *
                  LogMath.SpeedMultiplierAt(SpinTime, Events, Config.SurgeFactor, Config.MaxSpeedMultiplier)
                : 0f;

        /// <summary>Число осей бревна: по сложности, от 1 до 3; без префабов сложностей — одна.</summary>
        public int AxisCount
        {
            get
            {
                if (_difficultyVisuals.Length == 0) return 1;

                // Difficulty 0 gives 1 axis, 1 gives 2, and 2 or more gives 3.
                return Mathf.Clamp(Difficulty + 1, 1, 3);
            }
        }

        /// <summary>События игры: развороты по семени вместе с заказами судей; пересобираются при их изменении.</summary>
        private IReadOnlyList<LogEvent> Events
        {
            get
            {
                IReadOnlyList<float> reversals = Reversals;
                int judgeCount = _judgeReversals.Count + _judgeSurges.Count;
                // Re-merges only when the reversal version or the total judge-event count changes.
                // Judge lists only grow during a round, so the count reveals any addition.
                if (_eventsSeed != _reversalsVersion || _eventsJudgeCount != judgeCount)
                {
                    _eventsSeed = _reversalsVersion;
                    _eventsJudgeCount = judgeCount;
                    LogMath.MergeEvents(reversals, _judgeReversals, _judgeSurges, _events);
                }

                return _events;
            }
        }

        /// <summary>Текущий радиус помоста, м (во время игры — с сужением).</summary>
        public float CurrentPlatformRadius =>
            Config != null && IsSpinning
                ? LogMath.PlatformRadius(SpinTime, _platformRadius, Config.ShrinkDelay, Config.ShrinkSpeed, Config.MinPlatformRadius)
                : _platformRadius;

        /// <summary>Секунд до ближайшего разворота; бревно не крутится — бесконечность.</summary>
        public float TimeToReversal => IsSpinning
            ? LogMath.TimeToNext(SpinTime, Events, LogEventKind.Reverse)
            : float.PositiveInfinity;

        /// <summary>Секунд до ближайшего ускорения; бревно не крутится — бесконечность.</summary>
        public float TimeToSurge => IsSpinning
            ? LogMath.TimeToNext(SpinTime, Events, LogEventKind.Surge)
            : float.PositiveInfinity;

        /// <summary>
        /// False before the object is network-spawned or when no config resolves, so every derived
        /// property falls back to its resting value.
        /// </summary>
        private bool IsSpinning => Config != null && IsNetworkSpawned && _spinning.Value;

        /// <summary>Секунд с запуска — по тикам сервера, одинаково у всех.</summary>
        private float SpinTime
        {
            get
            {
                uint tick = TimeManager.Tick;
                // Guards the unsigned subtraction: a tick at or before the start tick gives 0
                // instead of wrapping to a huge value. With a start tick of 1000 and a current
                // tick of 1060, the result is TicksToTime(60).
                return tick <= _spinStartTick.Value ? 0f : (float)TimeManager.TicksToTime(tick - _spinStartTick.Value);
            }
        }

        /// <summary>7.7: выбывший игрок-судья заказывает разворот или ускорение через JudgeLead секунд; есть личный и общий перерыв. Возвращает, принят ли заказ.</summary>
        public bool ServerJudge(int clientId, LogEventKind kind)
        {
            if (_context == null || !IsSpinning || _runner == null || !_runner.IsEliminated(clientId) || !base.IsServerInitialized)
            {
                return false;
            }

            float now = Time.time;
            // The global cooldown is checked first. A personal cooldown applies only if this
            // client has judged before.
            if (now < _judgeGlobalReady || _judgeReady.TryGetValue(clientId, out float ready) && now < ready)
            {
                return false; // глобальный или личный
            }

            // Both cooldowns start only when an order is accepted; rejected requests do not extend
            // them.
            _judgeGlobalReady = now + Config.JudgeGlobalCooldown;
            _judgeReady[clientId] = now + Config.JudgeCooldown;
            // The event is scheduled in spin time, not in Time.time. At SpinTime 20 with JudgeLead
            // 3, it fires at spin second 23 on every instance.
            float when = SpinTime + Config.JudgeLead;
            if (kind == LogEventKind.Reverse) _judgeReversals.Add(when);
            else _judgeSurges.Add(when);

            Debug.Log("[Activity] " + string.Format(
                "{0}: судья #{1} — {2} через {3:0.0} с.",
                Id, clientId, kind == LogEventKind.Reverse ? "разворот" : "ускорение", Config.JudgeLead));
            return true;
        }

        public void RequestJudge(LogEventKind kind)
        {
            if (IsNetworkSpawned) JudgeRpc((byte)kind);
        }

        [ServerRpc(RequireOwnership = false)]
        private void JudgeRpc(byte kind, NetworkConnection caller = null)
        {
            // A raw byte from the network is accepted only up to the Surge value before casting,
            // so out-of-range kinds are dropped. A null caller is ignored.
            if (caller != null && kind <= (byte)LogEventKind.Surge) ServerJudge(caller.ClientId, (LogEventKind)kind);
        }

        private bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        public override void Awake()
        {
            base.Awake();
            _networkObject = GetComponent<NetworkObject>();
            _runner = GetComponent<ActivityRunner>();
            // Captured once before any shrinking, because FixedUpdate scales the platform relative
            // to this value.
            if (_platform != null) _platformFullScale = _platform.localScale;

            if (Config == null || _rotor == null || _platformTop == null)
                Debug.LogError(
                    $"[Activity] {name}: у «Бревна» не заданы конфиг, бревно или помост.", this);
        }

        public void ServerStart(ActivityContext context)
        {
            _context = context;
            _round.Start(context.Participants);
            _lastHitTime.Clear();
            _arrived.Clear();
            _elapsed = 0f;
            _lastSafeTime = 0f;
            _judgeReversals.Clear();
            _judgeSurges.Clear();
            _judgeReady.Clear();
            _judgeGlobalReady = 0f;
            // Flips the previous sign: 1 becomes -1, and -1 or 0 becomes 1.
            _direction.Value = (sbyte)(_direction.Value > 0 ? -1 : 1);
            // Unity's integer Random.Range excludes its maximum, so the seed is always positive.
            _seed.Value = Random.Range(1, int.MaxValue);
            // The start tick anchors SpinTime. It is set before _spinning so the angle is defined
            // from the first spinning frame.
            _spinStartTick.Value = TimeManager.Tick;
            _spinning.Value = true;
            // Sets the sweep start to the current angle so the first tick does not sweep from a
            // stale angle.
            _previousAngle = CurrentAngle;

            Debug.Log("[Activity] " + string.Format(
                "{0}: бревно закрутилось, на помосте {1}.", Id, _round.StartedWith));
        }

        public void ServerTick(float deltaTime)
        {
            if (_context == null) return;
            // Saves the time before adding this tick. With _elapsed at 12.4 and deltaTime at 0.02,
            // a player who falls now scores 12.4 while survivors score 12.42.
            _lastSafeTime = _elapsed;
            _elapsed += deltaTime;

            float angle = CurrentAngle;

            _buffer.Clear();
            // Iterates over a copy, since Eliminate removes entries from _round.Remaining.
            _buffer.AddRange(_round.Remaining);

            foreach (int clientId in _buffer)
            {
                // A player without an avatar is skipped this tick and is not eliminated.
                if (!_context.TryGetAvatar(clientId, out IPlayerAvatar avatar)) continue;

                Vector3 offset = avatar.Position - _platformTop.position;
                bool crouching = avatar.IsCrouching;
                float feetHeight = offset.y - Config.FeetBelowRoot; // высота ступней над верхом помоста

                if (!_arrived.Contains(clientId))
                {
                    // Arrival uses the full _platformRadius, not the shrunk radius.
                    if (feetHeight > -ArrivalTolerance && new Vector2(offset.x, offset.z).magnitude <= _platformRadius)
                    {
                        _arrived.Add(clientId);
                    }
                    else if (_elapsed > ArrivalTimeout)
                    {
                        // Players still on their way are neither fall-checked nor hit; they
                        // continue to the next player either way.
                        Eliminate(clientId, "не добрался до помоста");
                    }

                    continue;
                }

                // Falling more than FallDepth below the platform top eliminates the player before
                // any hit test.
                if (feetHeight < -Config.FallDepth)
                {
                    Eliminate(clientId, "свалился");
                    continue;
                }

                // Passes _previousAngle, not the current angle, as the sweep start so that fast
                // rotation cannot jump over a player between ticks.
                TryHit(clientId, avatar, offset, feetHeight, crouching, _previousAngle, angle);
            }

            // Updated after all players are tested, so each player sees the same arc this tick.
            _previousAngle = angle;

            // Survivors' scores track _elapsed every tick, so an early finish still leaves current
            // times.
            foreach (int clientId in _round.Remaining) _context.Scores.Set(clientId, _elapsed);

            if (_round.IsOver) _context.Finish(ActivityStopReason.Finished);
        }

        public void ServerParticipantLeft(int clientId) => Eliminate(clientId, "вышел");

        public void ServerStop(ActivityStopReason reason)
        {
            // Records final times before _context is cleared; without a context there is nothing
            // to write.
            if (_context != null)
                foreach (int clientId in _round.Remaining) _context.Scores.Set(clientId, _elapsed);
            // Clearing the synced flag stops the angle on every client, which returns it to
            // RestAngle.
            _spinning.Value = false;
            _context = null;

            Debug.Log("[Activity] " + string.Format(
                "{0}: бревно остановлено ({1}), продержались до конца: {2}.", Id, reason, _round.Remaining.Count));
        }

        private void Eliminate(int clientId, string why)
        {
            // A second elimination of the same player, for example a fall followed by leaving,
            // returns here and keeps the first score.
            if (!_round.Eliminate(clientId)) return;

            // Null-conditional because a player can leave after ServerStop has cleared _context.
            _context?.Scores.Set(clientId, _lastSafeTime);
            _context?.Eliminate(clientId);

            Debug.Log("[Activity] " + string.Format(
                "{0}: игрок #{1} {2} на {3:0.0} с, осталось {4}.", Id, clientId, why, _lastSafeTime, _round.Remaining.Count));
        }

        private void TryHit(int clientId, IPlayerAvatar avatar,
            Vector3 offset, float feetHeight, bool crouching, float from, float to)
        {
            float distance = new Vector2(offset.x, offset.z).magnitude;
            // Skips players beyond the current, possibly shrunk, radius plus body radius, and
            // players within 0.1 m of the centre, where the horizontal direction, and so their
            // angle, is not well defined.
            if (distance > CurrentPlatformRadius + Config.PlayerRadius || distance < 0.1f) return;

            // Per-player cooldown, so one contact lasting several ticks yields a single push.
            if (_lastHitTime.TryGetValue(clientId, out float last) && Time.time - last < Config.HitCooldown) return;

            // По высоте — тело (от ступней) против бревна, по углу — всё, что ось прошла за шаг, с учётом ширины тела
            float logTop = Config.LogHeight + Config.LogRadius;          // выше — мимо
            float bodyTop = feetHeight + (crouching ? Config.CrouchHeight : Config.StandingHeight);
            float angle = LogMath.AngleOf(offset);
            // The angular half-width depends on distance, so the same log and body widths cover
            // more degrees near the centre.
            float halfWidth = LogMath.HalfWidth(distance, Config.LogRadius, Config.PlayerRadius);

            int axes = AxisCount;
            bool hit = false;
            // An axis hits only if its height band overlaps the body and its swept arc covers the
            // player's angle. The loop stops at the first axis that hits.
            for (int a = 0; a < axes && !hit; ++a)
            {
                hit = LogMath.BeamTouchesBody(LogMath.IsHighAxis(Config.HighBeamMask, a),
                    feetHeight, bodyTop, logTop, Config.HighBeamBottom, Config.HighBeamTop) &&
                    LogMath.SweepAxisHits(from, to, angle, halfWidth, a, axes);
            }
            if (!hit) return;

            IImpactReceiver receiver = ((Component)avatar).GetComponentInChildren<IImpactReceiver>();
            // Without a receiver the hit is dropped and no cooldown is stamped, so the player is
            // tested again next tick.
            if (receiver == null) return;

            // The cooldown is stamped before pushing. Neighbours hit by ShockNeighbours get no
            // stamp, so they remain open to a direct hit.
            _lastHitTime[clientId] = Time.time;
            // 9.3: линейная скорость бревна в точке игрока масштабирует толчок
            float speedScale = LogMath.ImpactScale(CurrentAngularSpeed * Mathf.Deg2Rad * distance,
                Config.ImpactSpeedReference, Config.ImpactMinScale, Config.ImpactMaxScale);
            // Толчок — по ходу вращения бревна, с подъёмом.
            Vector3 sweep = LogMath.SweepDirection(offset, CurrentDirection);
            // Speed scales the push fully but the lift only partly: at scale 1 the lift is full,
            // and at scale 0 it keeps 60%.
            receiver.ReceiveImpact(sweep * (Config.HitImpulse * speedScale) + Vector3.up * Config.HitLift * (0.6f + 0.4f * speedScale));
            // Takes the avatar position as the centre of the shockwave.
            ShockNeighbours(clientId, avatar.Position, sweep, speedScale); 
            Debug.Log("[Activity] " + string.Format(
                "{0}: бревно задело игрока #{1} (сила ×{2:0.0}).", Id, clientId, speedScale));
        }
        /// <summary>Соседи задетого игрока в радиусе ShockRadius получают ослабленный толчок (без своего перерыва).</summary>
        private void ShockNeighbours(int victimId, Vector3 victimPosition, Vector3 direction, float scale)
        {
            // A zero or negative radius or scale switches shockwaves off. Called only from TryHit
            // inside ServerTick, where _context is set.
            if (Config.ShockRadius <= 0f || Config.ShockScale <= 0f) return;
            foreach (int otherId in _round.Remaining)
            {
                if (otherId == victimId || !_context.TryGetAvatar(otherId, out IPlayerAvatar otherAvatar)) continue;
                // Distance is measured horizontally only; the height difference is ignored.
                Vector3 spread = otherAvatar.Position - victimPosition; spread.y = 0f;
                if (spread.magnitude > Config.ShockRadius) continue; // дальше — не задевает
                IImpactReceiver otherReceiver = ((Component)otherAvatar).GetComponentInChildren<IImpactReceiver>();
                if (otherReceiver == null) continue;
                // Blends the log's sweep direction with half of the outward direction from the
                // victim, then normalises, so neighbours are pushed along and away.
                Vector3 n = (direction + spread.normalized * 0.5f).normalized;
                // Lift is scaled by ShockScale only, not by the log's speed.
                otherReceiver.ReceiveImpact(n * (Config.HitImpulse * scale * Config.ShockScale) + Vector3.up * Config.HitLift * Config.ShockScale);
            }
        }

        private void FixedUpdate()
        {
            // Runs on server and clients alike, so each instance reacts to the synced difficulty
            // on its own.
            if (_seenDifficulty != Difficulty)
            {
                _seenDifficulty = Difficulty;

                _hasReversals = false;
                // Only the visual matching the difficulty stays active. With no visual for that
                // index, all of them are hidden.
                for (int i = 0; i < _difficultyVisuals.Length; ++i)
                    if (_difficultyVisuals[i] != null) _difficultyVisuals[i].SetActive(i == Difficulty);
                // Beam heights are applied only after the new visual is activated.
                ApplyBeamHeights();
            }

            // The rotor is a kinematic body, so MoveRotation lets physics carry players standing
            // on it instead of teleporting it.
            if (_rotor != null && Config != null)
                _rotor.MoveRotation(Quaternion.Euler(0f, CurrentAngle, 0f));

            if (_platform != null && _platformRadius > 0f)
            {
                // Сужается только по горизонтали, высота та же
                float platform = CurrentPlatformRadius / _platformRadius;
                // Shrinks X and Z by the radius ratio: radius 6 shrunk to 4.5 gives 0.75, while Y
                // keeps its original value.
                Vector3 scale = new(_platformFullScale.x * platform, _platformFullScale.y, _platformFullScale.z * platform);
                if (_platform.localScale != scale) _platform.localScale = scale;
            }
        }
        
        /// <summary>Поднимает высокие оси (по HighBeamMask) показанного префаба на их высоту.</summary>
        private void ApplyBeamHeights()
        {
            // Returns when the difficulty has no visual, which also covers the case with no
            // visuals at all.
            if (Config == null || Difficulty < 0 || Difficulty >= _difficultyVisuals.Length || _difficultyVisuals[Difficulty] == null) return;

            Transform visual = _difficultyVisuals[Difficulty].transform;
            // Child beams are offset from the normal log height, so HighBeamCenter equal to
            // LogHeight gives an offset of 0.
            float level = Config.HighBeamCenter - Config.LogHeight; // относительно обычной высоты бревна
            for (int i = 0; i < AxisCount; ++i)
            {
                // Beams are looked up by the child names Axis_0, Axis_1 and so on; a missing child
                // is skipped.
                Transform beam = visual.Find("Axis_" + i);
                if (beam == null) continue;
                Vector3 p = beam.localPosition;
                // Non-high axes are reset to 0 so that switching difficulty does not leave them
                // raised.
                p.y = LogMath.IsHighAxis(Config.HighBeamMask, i) ? level : 0f;
                beam.localPosition = p;
            }
        }
        
        /// <summary>При выключении прячем подсказку и предупреждение.</summary>
        private void OnDisable()
        {
            if (_warning != null) _warning.Hide();
            if (_judgeHint != null) _judgeHint.Hide();
        }

        private void OnDestroy()
        {
            if (_warning != null) Destroy(_warning.gameObject);
            if (_judgeHint != null) Destroy(_judgeHint.gameObject);
        }

        private void Update()
        {
            RefreshWarning();
            RefreshJudge();
        }

        private void RefreshJudge()
        {
            // The hint is shown only to a locally eliminated player while the log spins; in every
            // other case it is hidden.
            if (!IsSpinning || _runner == null || !_runner.IsLocalEliminated)
            {
                if (_judgeHint != null) _judgeHint.Hide();
                return;
            }

            // The hint is created lazily on first need and placed in the bottom-left HUD corner.
            if (_judgeHint == null)
            {
                UiCanvas canvas = UiCanvas.GetOrCreate();
                _judgeHint = UiBuilder.Hint(canvas.Layer(UiLayer.Hud), "LogJudgeHint", 460f);
                canvas.Corner(UiCorner.BottomLeft).Add((RectTransform)_judgeHint.transform, JudgeHintOrder);
            }
            _judgeHint.Show(MineRex.Core.Loc.T("log.judge", UiSkin.Key("Q"), UiSkin.Key("E")));

            // Q — разворот, E — ускорение; без клавиатуры — ничего.
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            // Else-if sends at most one request per frame. The server decides acceptance and
            // cooldowns, so repeated presses may be rejected silently.
            if (keyboard.qKey.wasPressedThisFrame) RequestJudge(LogEventKind.Reverse);
            else if (keyboard.eKey.wasPressedThisFrame) RequestJudge(LogEventKind.Surge);
        }

        /// <summary>Предупреждение участнику о скором развороте, ускорении или сужении помоста; мигает, кроме сужения.</summary>
        private void RefreshWarning()
        {
            if (!IsSpinning || _runner == null || !_runner.IsLocalParticipant)
            {
                if (_warning != null) _warning.Hide();
                return;
            }

            // LogWarningRules picks a single warning from the time to the next reversal, the time
            // to the next surge and the shrink timing.
            LogWarningRules.Warning warning = LogWarningRules.Current(
                TimeToReversal, Config.ReverseWarning, TimeToSurge, SurgeWarningSeconds,
                SpinTime, Config.ShrinkSpeed, Config.ShrinkDelay, ShrinkNoticeSeconds);
            string text = warning switch
            {
                LogWarningRules.Warning.Surge => SurgeText,
                LogWarningRules.Warning.Reverse => ReverseText,
                LogWarningRules.Warning.Shrink => ShrinkText,
                _ => null
            };
            // Hides when there is no warning or during the blink-off phase. The blink uses
            // unscaled time and is not applied to the shrink warning.
            if (text == null || warning != LogWarningRules.Warning.Shrink &&
                LogWarningRules.BlinkHidden(Time.unscaledTime))
            {
                if (_warning != null) _warning.Hide();
                return;
            }

            // The banner is created lazily and reused afterwards; OnDestroy destroys it.
            if (_warning == null)
            {
                _warning = UiBuilder.Banner(UiCanvas.GetOrCreate().Layer(UiLayer.Hud), "LogWarning", WarningFontSize, 0.7f);
            }

            _warning.Show(text, new Color(1f, 0.85f, 0.2f));
        }
    }
}
