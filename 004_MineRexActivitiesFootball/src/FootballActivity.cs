/*
 * Runs a football match with the server in control. ServerStart splits the participants into two
 * teams in a synced dictionary, resets the scores and centres the ball. Each ServerTick first lets
 * players running into the ball push it, then checks the ball's position in field-local space for
 * a goal or for leaving the stadium. RequestKick and RequestPass reach the server as RPCs, which
 * check team membership, the kickoff pause, distance to the ball and a per-player cooldown that
 * both actions share, then set the ball's velocity. A goal updates the synced score and writes
 * each participant's team total into the context. It also broadcasts the Goal event, announces the
 * goal in chat, re-centres the ball and may finish the activity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MineRex.Activities;
using MineRex.Core;
using MineRex.Networking;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MineRex.Activities.Football
{
    /// <summary>
    /// Футбол: две команды пинают мяч в ворота. Мяч физический на сервере, удары и пасы — RPC.
    /// Бегущий игрок сам подталкивает мяч перед собой (ведение).
    /// Сервер считает голы, отдаёт очки участникам по счёту их команды и объявляет голы в чат.
    /// </summary>
    public sealed class FootballActivity : NetworkBehaviour, IActivity
    {
        /// <summary>Id в FrameworkConfig.ActivityIds и ActivityConfig.Id (<see cref="Id"/>).</summary>
        public const string ActivityId = "football";

        /// <summary>
        /// Largest horizontal move between ticks, in metres, still read as running; a bigger jump
        /// counts as a teleport and gives zero speed for that tick.
        /// </summary>
        private const float MaxStepPerFrame = 3f;
        /// <summary>
        /// Field-local limits beyond which the ball returns to the centre; the X limit grows to
        /// PitchHalfLength + 3 when that is larger, e.g. half-length 11 gives max(20, 14) = 20.
        /// </summary>
        private const float OutOfBoundsX = 20f;
        private const float OutOfBoundsZ = 14f;

        [SerializeField] private FootballConfig _config;

        [Tooltip("Корень стадиона: в его координатах считаются ворота и центр поля")]
        [SerializeField] private Transform _field;

        [SerializeField] private Rigidbody _ball;

        /// <summary>
        /// Synced scores, written only by the server in ServerStart and on a goal.
        /// </summary>
        public readonly SyncVar<int> _scoreRed = new SyncVar<int>();
        public readonly SyncVar<int> _scoreBlue = new SyncVar<int>();

        /// <summary>Клиент → команда (0 красные, 1 синие).</summary>
        public readonly SyncDictionary<int, byte> _teams = new SyncDictionary<int, byte>();

        /// <summary>
        /// Each participant's avatar position from the previous Dribble pass; a player with no
        /// entry yet has zero speed on that tick.
        /// </summary>
        private readonly Dictionary<int, Vector3> _lastPositions = new Dictionary<int, Vector3>();
        /// <summary>
        /// Server time at which each client may kick or pass again; kicks and passes share this
        /// cooldown.
        /// </summary>
        private readonly Dictionary<int, float> _nextKick = new Dictionary<int, float>();

        private ActivityContext _context;
        /// <summary>
        /// Default radius until MeasureBall reads the sphere collider; used by the goal test and
        /// the reset height.
        /// </summary>
        private float _ballRadius = 0.35f;
        /// <summary>
        /// Time.time before which dribbling, goal counting, kicks and passes are all ignored.
        /// </summary>
        private float _kickoffUntil;
        private int _goalsToWin;
        /// <summary>
        /// Client id credited as scorer; -1 means nobody touched the ball since the last reset.
        /// </summary>
        private int _lastToucher = -1;

        /// <inheritdoc />
        public string Id { get { return ActivityId; } }

        /// <summary>Очки команды 0 (красные).</summary>
        public int ScoreRed { get { return _scoreRed.Value; } }

        /// <summary>Очки команды 1 (синие).</summary>
        public int ScoreBlue { get { return _scoreBlue.Value; } }

        /// <summary>Мяч.</summary>
        public Rigidbody Ball { get { return _ball; } }

        /// <summary>Параметры матча.</summary>
        public FootballConfig Config { get { return _config; } }

        /// <summary>Забит гол: команда забившего (0/1), его имя и счёт. На сервере и у зрителей.</summary>
        public event Action<int, string, int, int> Goal;

        /// <summary>Задать настройки, стадион и мяч.</summary>
        public void Configure(FootballConfig config, Transform field, Rigidbody ball)
        {
            // Only stores references; MeasureBall runs in Awake alone, so a ball set here keeps
            // the radius measured earlier or the default.
            _config = config;
            _field = field;
            _ball = ball;
        }

        /// <summary>Команда игрока (0/1) или -1, если объект не заспавнен или игрока нет в раскладке.</summary>
        public int TeamOf(int clientId)
        {
            byte team;
            // Gives -1 before spawn instead of reading the synced dictionary.
            return IsNetworkSpawned && _teams.TryGetValue(clientId, out team) ? team : -1;
        }

        /// <summary>Объект заспавнен в сети.</summary>
        public bool IsNetworkSpawned { get { return NetworkObject != null && NetworkObject.IsSpawned; } }

        /// <summary>Тест может переопределить число голов до победы (0 — берётся из конфига).</summary>
        internal int GoalsToWinForTests { get; set; }

        public override void Awake()
        {
            base.Awake();
            MeasureBall();
        }

        public void ServerStart(ActivityContext context)
        {
            _context = context;
            // A positive test override wins; otherwise the config value, which the inspector keeps
            // within 1 to 15.
            _goalsToWin = GoalsToWinForTests > 0 ? GoalsToWinForTests : _config.GoalsToWin;
            _scoreRed.Value = 0;
            _scoreBlue.Value = 0;
            _teams.Clear();
            // Team comes from the participant's index in the list through FootballMath.TeamOf, not
            // from the client id.
            for (int i = 0; i < context.Participants.Count; i++)
                _teams[context.Participants[i]] = (byte)FootballMath.TeamOf(i);
            _lastPositions.Clear();
            _nextKick.Clear();
            _lastToucher = -1;
            ResetBall();
            // Start uses a fixed one-second pause, independent of KickoffPause.
            _kickoffUntil = Time.time + 1f;
            UnityEngine.Debug.Log("[Activity] " + string.Format("{0}: старт, игроков {1}, до {2} голов.", Id, context.Participants.Count, _goalsToWin));
        }

        public void ServerTick(float deltaTime)
        {
            // Does nothing after ServerStop clears the context or when no ball is assigned.
            if (_context == null || _ball == null)
                return;

            // Dribble runs before the goal check, so a touch in this tick already sets
            // _lastToucher when a goal is credited.
            Dribble(deltaTime);
            CheckGoalAndBounds();
        }

        public void ServerParticipantLeft(int clientId)
        {
            // Drops the stored position so no speed is later derived from a stale point.
            _lastPositions.Remove(clientId);
        }

        public void ServerStop(ActivityStopReason reason)
        {
            // With the context cleared, ServerTick and both RPCs return early.
            _context = null;
            ResetBall();
        }

        // ------------------------------------------------------------ матч (сервер)

        /// <summary>Игрок, бегущий рядом с мячом, сам толкает мяч перед собой: скорость толчка
        /// считается из его скорости.</summary>
        private void Dribble(float deltaTime)
        {
            if (Time.time < _kickoffUntil)
                return;

            foreach (int clientId in _context.Participants)
            {
                IPlayerAvatar avatar;
                if (!_context.TryGetAvatar(clientId, out avatar))
                    continue;

                Vector3 position = avatar.Position;

                Vector3 velocity = Vector3.zero;
                if (_lastPositions.TryGetValue(clientId, out Vector3 last) && deltaTime > 0f)
                {
                    // Speed is horizontal only: a 0.1 m step over a 0.02 s tick gives 5 m/s, while
                    // a step over 3 m gives zero.
                    Vector3 step = position - last;
                    step.y = 0f;
                    // слишком большой шаг (телепорт) — не скорость
                    if (step.magnitude <= MaxStepPerFrame)
                        velocity = step / deltaTime;
                }
                // Stored even when the ball is out of reach, so the next tick measures speed from
                // here.
                _lastPositions[clientId] = position;

                // Reach is measured horizontally against DribbleRadius; height only rules out a
                // ball more than 1.4 m above the avatar position.
                Vector3 toBall = _ball.position - position;
                toBall.y = 0f;
                // до мяча не дотянуться / он над головой — толчка нет
                if (toBall.magnitude > _config.DribbleRadius || _ball.position.y > position.y + 1.4f)
                    continue;

                // FootballMath.DribbleVelocity derives the push from the player's speed with the
                // config threshold and factor; a zero result means no push.
                Vector3 touch = FootballMath.DribbleVelocity(velocity, _ball.linearVelocity, _config.DribbleMinSpeed, _config.DribbleFactor);
                // игрок тормозит перед мячом или бежит не к нему — не толкаем
                if (touch == Vector3.zero || Vector3.Dot(touch.normalized, toBall.normalized) <= 0.2f)
                    continue;

                // Only the horizontal velocity is replaced; the ball keeps its vertical speed.
                _ball.linearVelocity = new Vector3(touch.x, _ball.linearVelocity.y, touch.z);
                // Several players in range can push in one tick; the last one in participant order
                // keeps the touch.
                _lastToucher = clientId;
            }
        }

        private void CheckGoalAndBounds()
        {
            // Goal and bounds tests run in the stadium's local frame, so the field may be moved or
            // rotated.
            Vector3 local = _field.InverseTransformPoint(_ball.position);

            // ушёл за пределы стадиона — обратно в центр, мяч живой не теряем
            if (local.y < -3f || Mathf.Abs(local.x) > Mathf.Max(OutOfBoundsX, _config.PitchHalfLength + 3f) || Mathf.Abs(local.z) > OutOfBoundsZ)
            {
                ResetBall();
                return;
            }

            // -1 means no goal; otherwise the team to credit.
            int scored = FootballMath.GoalScoredBy(local, _ballRadius, _config.PitchHalfLength, _config.GoalHalfWidth, _config.GoalHeight);
            // A ball lying in the goal during the kickoff pause is not counted.
            if (scored == -1 || Time.time < _kickoffUntil)
                return;

            if (scored == FootballMath.TeamRed) _scoreRed.Value++;
            else _scoreBlue.Value++;

            // очки участникам — счёт их команды
            foreach (int clientId in _context.Participants)
            {
                byte team;
                // Each participant gets their own team's total; anyone not listed as red in _teams
                // gets the blue total.
                _context.Scores.Set(clientId, _teams.TryGetValue(clientId, out team) && team == FootballMath.TeamRed ? _scoreRed.Value : _scoreBlue.Value);
            }

            // A name is looked up only when someone touched the ball since the last reset;
            // otherwise observers get an empty string and chat shows a dash.
            string scorer = _lastToucher >= 0 ? NameOf(_lastToucher) : string.Empty;
            ObserversGoalRpc(scored, scorer, _scoreRed.Value, _scoreBlue.Value);

            // Chat is optional: without a registered ITextChat the goal is still counted and
            // broadcast.
            if (ServiceLocator.TryGet<ITextChat>(out ITextChat chat))
                chat.ServerSystem("activity.football.goal",
                    scorer.Length > 0 ? scorer : "—",
                    scored == FootballMath.TeamRed ? "@football.team.red" : "@football.team.blue",
                    _scoreRed.Value.ToString(CultureInfo.InvariantCulture),
                    _scoreBlue.Value.ToString(CultureInfo.InvariantCulture));

            // Cleared so the next goal needs a fresh touch.
            _lastToucher = -1;
            ResetBall();
            _kickoffUntil = Time.time + _config.KickoffPause;

            // достигнут счёт — можно закруглять матч, не дожидаясь конца времени
            if (_scoreRed.Value >= _goalsToWin || _scoreBlue.Value >= _goalsToWin)
                _context.Finish(ActivityStopReason.Finished);
        }

        /// <summary>
        /// Puts the ball at rest at the field centre, raised by its radius plus 0.12 m (0.47 m with
        /// the default radius); does nothing without ball or field.
        /// </summary>
        private void ResetBall()
        {
            if (_ball == null || _field == null)
                return;
            _ball.linearVelocity = Vector3.zero;
            _ball.angularVelocity = Vector3.zero;
            _ball.position = _field.TransformPoint(new Vector3(0f, _ballRadius + 0.12f, 0f));
        }

        /// <summary>Поставить мяч (сервер) — для тестов.</summary>
        internal void ServerPutBall(Vector3 world)
        {
            // Skips the kickoff gate and leaves _lastToucher unchanged; it only moves and stops
            // the ball.
            _ball.linearVelocity = Vector3.zero;
            _ball.angularVelocity = Vector3.zero;
            _ball.position = world;
        }

        // ------------------------------------------------------------ клиент → сервер

        public void RequestKick(Vector3 aim, float charge) { ServerKickRpc(aim, charge); }

        /// <summary>
        /// Any client may call; the caller connection identifies the kicker, who must have an entry
        /// in _teams.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerKickRpc(Vector3 aim, float charge, NetworkConnection caller = null)
        {
            if (caller == null || _context == null || _ball == null
                || float.IsNaN(charge) || float.IsNaN(aim.x + aim.z)
                || !_teams.ContainsKey(caller.ClientId))
                return;
            if (Time.time < _kickoffUntil)
                return;
            if (!_context.TryGetAvatar(caller.ClientId, out IPlayerAvatar avatar))
                return;

            float ready;
            // Same cooldown entry as passes.
            if (_nextKick.TryGetValue(caller.ClientId, out ready) && Time.time < ready)
                return;

            // бить можно только по мячу, который рядом
            if (Vector3.Distance(avatar.Position + Vector3.up * 0.9f, _ball.position) > _config.KickRange)
                return;

            // FootballMath.KickVelocity turns aim and charge into a velocity using the config
            // speed bounds and lift; a zero result rejects the kick before the cooldown starts.
            Vector3 velocity = FootballMath.KickVelocity(aim, charge, _config.MinKickSpeed, _config.MaxKickSpeed, _config.KickLift);
            if (velocity == Vector3.zero)
                return;

            _nextKick[caller.ClientId] = Time.time + _config.KickCooldown;
            _ball.linearVelocity = velocity;
            // Random spin vector of length up to 6.
            _ball.angularVelocity = UnityEngine.Random.insideUnitSphere * 6f;
            _lastToucher = caller.ClientId;
        }

        // ------------------------------------------------------------ пасы (сервер)

        public void RequestPass(Vector3 aim) { ServerPassRpc(aim); }

        /// <summary>
        /// Checks the same things as a kick, plus finite aim components, before choosing a target.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerPassRpc(Vector3 aim, NetworkConnection caller = null)
        {
            if (caller == null || _context == null || _ball == null
                || !float.IsFinite(aim.x) || !float.IsFinite(aim.z)
                || !_teams.TryGetValue(caller.ClientId, out byte team))
                return;
            if (Time.time < _kickoffUntil)
                return;
            if (!_context.TryGetAvatar(caller.ClientId, out IPlayerAvatar avatar))
                return;

            float nextKick;
            if (_nextKick.TryGetValue(caller.ClientId, out nextKick) && Time.time < nextKick)
                return;

            // бить можно только по мячу, который рядом
            if (Vector3.Distance(avatar.Position + Vector3.up * 0.9f, _ball.position) > _config.KickRange)
                return;

            aim.y = 0f;
            // An aim with almost no horizontal part is rejected.
            if (aim.sqrMagnitude < 0.001f)
                return;
            aim.Normalize();

            // A teammate qualifies only within PassAngle of the aim; at 45° the dot must exceed
            // about 0.707, and each better-aligned one replaces the previous choice.
            float bestDot = Mathf.Cos(_config.PassAngle * Mathf.Deg2Rad);
            // With no qualifying teammate the ball goes straight along the aim, as if to a
            // receiver PassFallbackDistance away.
            Vector3 bestDir = aim;
            float bestDistance = _config.PassFallbackDistance;

            foreach (int otherClient in _context.Participants)
            {
                if (otherClient == caller.ClientId || !_teams.TryGetValue(otherClient, out byte otherTeam) || otherTeam != team) continue;
                if (!_context.TryGetAvatar(otherClient, out IPlayerAvatar otherAvatar)) continue;
                Vector3 dirToOther = otherAvatar.Position - _ball.position;
                dirToOther.y = 0f;
                // Distance is horizontal and measured from the ball, not from the passer.
                if (dirToOther.magnitude < 2f || dirToOther.magnitude > _config.PassRange) continue;           // слишком близко или слишком далеко
                float dot = Vector3.Dot(aim, dirToOther.normalized);
                if (dot <= bestDot) continue;
                bestDot = dot;
                bestDir = dirToOther.normalized;
                bestDistance = dirToOther.magnitude;
            }

            // Speed grows with distance: 10 m × 0.8 = 8 m/s within [6, 16]; the 8 m fallback gives
            // 6.4 m/s.
            float speed = Mathf.Clamp(bestDistance * _config.PassSpeedPerMeter, _config.PassMinSpeed, _config.PassMaxSpeed);

            // Lift is a fraction of that speed, e.g. 8 × 0.025 = 0.2 m/s upward; spin is cleared.
            _ball.linearVelocity = bestDir * speed + Vector3.up * (speed * _config.PassLift);
            _ball.angularVelocity = Vector3.zero;
            _lastToucher = caller.ClientId;
            _nextKick[caller.ClientId] = Time.time + _config.KickCooldown;
        }

        // ------------------------------------------------------------ итог (сервер → все)

        [ObserversRpc]
        private void ObserversGoalRpc(int team, string scorer, int red, int blue)
        {
            // Passes the scoring team, scorer name and both totals on to Goal listeners.
            Goal?.Invoke(team, scorer, red, blue);
        }

        /// <summary>
        /// Falls back to "#" plus the id, e.g. client 7 becomes "#7", when no session or no name is
        /// found.
        /// </summary>
        private static string NameOf(int clientId)
        {
            return ServiceLocator.TryGet<PlayerSession>(out PlayerSession session)
                && session.TryGet(clientId, out PlayerSessionEntry entry) && !string.IsNullOrEmpty(entry.Name)
                ? entry.Name
                : "#" + clientId.ToString();
        }

        // ------------------------------------------------------------ разное

        private void MeasureBall()
        {
            if (_ball == null)
                return;
            // Radius is scaled by the X component of lossyScale only; without a SphereCollider the
            // 0.35 m default stays.
            SphereCollider ball = _ball.GetComponent<SphereCollider>();
            if (ball != null)
                _ballRadius = ball.radius * _ball.transform.lossyScale.x;
        }
    }
}
