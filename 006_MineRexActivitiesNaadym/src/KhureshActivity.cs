/*
 * Runs a knockout wrestling tournament on the server and mirrors its state to all peers through
 * SyncVars. ServerStart builds a KhureshBracket from the participants and opens the first match.
 * Each ServerTick counts the stage timer down and moves through Intro, Fight and Pause, then on to
 * the next bracket match or the end of the activity. In a fight, fall counters and horizontal
 * distances from the ring centre go to KhureshRules.Decide, and a decided bout advances the
 * bracket, eliminates the loser and sets the winner's score. ServerParticipantLeft and ServerStop
 * adjust the bracket and stage when a player leaves or the activity stops.
 */
using System.Collections.Generic;
using MineRex.Interaction;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Хуреш — борьба на открытой площадке, мини-игра Наадыма
    /// </summary>
    public sealed class KhureshActivity : NetworkBehaviour, IActivity
    {
        public const string ActivityId = "naadym.khuresh";

        public const byte StageIdle = 0; //ожидание
        public const byte StageIntro = 1; //«борцы, на круг!» перед схваткой
        public const byte StageFight = 2; //схватка
        public const byte StagePause = 3; //пауза после схватки: кто победил

        /// <summary>
        /// Only RingRadius falls back when this is missing; the stage and fight code reads it
        /// directly, which is why Awake logs an error.
        /// </summary>
        [SerializeField] private NaadymConfig _config;
        [SerializeField] private Transform _ringCenter; //центр круга, уровень арены

        [SerializeField] private Transform _startA;
        [SerializeField] private Transform _startB;

        [Tooltip("Лавки болельщиков: куда встают те, кто не бьётся")]
        [SerializeField] private Transform[] _benches = new Transform[0];

        private ActivityContext _context;
        private KhureshBracket _bracket;

        /// <summary>
        /// Avatar fall counters captured when the fight starts; a fall is a counter that has risen
        /// above this snapshot. These exist only on the server and are not synced.
        /// </summary>
        private int _fallsA;
        private int _fallsB;

        public readonly SyncVar<int> _fighterA = new(-1);
        public readonly SyncVar<int> _fighterB = new(-1);
        public readonly SyncVar<byte> _stage = new();
        public readonly SyncVar<float> _stageLeft = new();
        public readonly SyncVar<int> _lastWinner = new(-1);
        /// <summary>
        /// Counts matches started since ServerStart; NextMatch increments it before the intro, so
        /// the first bout is match 1.
        /// </summary>
        public readonly SyncVar<int> _match = new();

        public string Id => ActivityId;
        public int FighterA => _fighterA.Value;
        public int FighterB => _fighterB.Value;
        public byte Stage => _stage.Value;
        public float StageLeft => _stageLeft.Value;
        public int LastWinner => _lastWinner.Value;
        public int Match => _match.Value;

        public float RingRadius => _config != null ? _config.RingRadius : 4f;

        private NetworkObject _networkObject;
        public bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        public override void Awake()
        {
            base.Awake();
            _networkObject = GetComponent<NetworkObject>();
            if (_config == null || _ringCenter == null || _startA == null || _startB == null)
            {
                Debug.LogError($"[Activity] {name}: у хуреша не заданы конфиг, круг или стартовые точки.", this);
            }
        }

        public void ServerStart(ActivityContext context)
        {
            _context = context;
            // The seed drives the bracket's shuffle, so the pairing order differs between runs.
            _bracket = new KhureshBracket(context.Participants, Random.Range(1, int.MaxValue));
            _match.Value = 0;
            _lastWinner.Value = -1;
            // With fewer than two players no match exists, and the activity ends at once without
            // FinishTournament, so a lone player gets no champion score.
            if (!NextMatch()) { context.Finish(ActivityStopReason.Finished); }
        }

        public void ServerTick(float deltaTime)
        {
            if (_context == null || _bracket == null) { return; }
            // Clamped at zero: 0.5 s left with a 0.7 s tick gives 0, not -0.2.
            float left = Mathf.Max(0f, _stageLeft.Value - deltaTime);
            _stageLeft.Value = left;

            switch (_stage.Value)
            {
                case StageIntro:
                    if (left <= 0f) { StartFight(); }
                    break;
                case StageFight:
                    CheckFight(left <= 0f);
                    break;
                case StagePause:
                    if (left <= 0f && !NextMatch()) { FinishTournament(); }
                    break;
            }
        }

        public void ServerParticipantLeft(int clientId)
        {
            if (_bracket == null) { return; }
            // Checked before Remove, because Remove may give the walkover win to the opponent and
            // move the bracket on, while the fighter SyncVars still hold the old pair.
            bool wasFighting = clientId == _fighterA.Value || clientId == _fighterB.Value;
            _bracket.Remove(clientId);
            // In Pause the bout is already decided, so only a leave during Intro or Fight names
            // the remaining fighter as winner.
            if (wasFighting && _stage.Value != StagePause)
            {
                _lastWinner.Value = clientId == _fighterA.Value ? _fighterB.Value : _fighterA.Value;
                // Remove has already counted the walkover through ReportWinner, so WinsOf includes
                // it.
                _context.Scores.Set(_lastWinner.Value, _bracket.WinsOf(_lastWinner.Value));
                SetStage(StagePause, _config.PauseSeconds);
            }
        }

        public void ServerStop(ActivityStopReason reason)
        {
            // With context and bracket cleared, ServerTick and ServerParticipantLeft return early;
            // _lastWinner and _match keep their last values.
            _context = null;
            _bracket = null;
            _stage.Value = StageIdle;
            _fighterA.Value = -1;
            _fighterB.Value = -1;
        }

        private bool NextMatch()
        {
            if (!_bracket.TryGetMatch(out int a, out int b)) { return false; }
            _fighterA.Value = a;
            _fighterB.Value = b;
            _match.Value++;

            Teleport(a, _startA);
            Teleport(b, _startB);
            // Seats cycle through the benches: with 3 benches and 5 spectators, they take seats 0,
            // 1, 2, 0, 1.
            int seat = 0;
            foreach (int id in _context.Participants)
            {
                if (id != a && id != b && _benches.Length > 0)
                {
                    Teleport(id, _benches[seat++ % _benches.Length]);
                }
            }
            SetStage(StageIntro, _config.IntroSeconds);
            return true;
        }

        private void StartFight()
        {
            // Falls taken before the fight, including those during the intro, are ignored this
            // way; a missing avatar counts as 0.
            _fallsA = FallsOf(_fighterA.Value);
            _fallsB = FallsOf(_fighterB.Value);
            SetStage(StageFight, _config.MatchSeconds);
        }

        private void CheckFight(bool timeUp)
        {
            if (!_context.TryGetAvatar(_fighterA.Value, out var avatarA)
                || !_context.TryGetAvatar(_fighterB.Value, out var avatarB))
            {
                return; //борцы ещё не прогрузили аватар, проверка на следующем тике
            }
            float dA = Flat(avatarA.Position - _ringCenter.position);
            float dB = Flat(avatarB.Position - _ringCenter.position);
            // Decide returns 0 or 1 for the winning side, or -1 to continue. If both lose or time
            // is up, the fighter nearer the centre wins and a tie goes to A. With radius 4, dA 4.5
            // and dB 4.2 are both out, so B wins.
            int verdict = KhureshRules.Decide(avatarA.Falls > _fallsA, dA > _config.RingRadius, dA,
                                              avatarB.Falls > _fallsB, dB > _config.RingRadius, dB, timeUp);
            if (verdict < 0) { return; }

            int winner = verdict == 0 ? _fighterA.Value : _fighterB.Value;
            _bracket.ReportWinner(winner);
            _context.Eliminate(winner == _fighterA.Value ? _fighterB.Value : _fighterA.Value);
            _context.Scores.Set(winner, _bracket.WinsOf(winner));
            _lastWinner.Value = winner;
            Debug.Log($"[Activity] {Id}: схватка {_match.Value} — победил #{winner}.");
            SetStage(StagePause, _config.PauseSeconds);
        }

        private void FinishTournament()
        {
            if (_bracket.Champion >= 0)
            {
                // The champion's score is set one above its win count: 3 bout wins give a score of
                // 4.
                _context.Scores.Set(_bracket.Champion, _bracket.WinsOf(_bracket.Champion) + 1);
                Debug.Log($"[Activity] {Id}: чемпион — #{_bracket.Champion}.");
            }
            _context.Finish(ActivityStopReason.Finished);
        }

        private void SetStage(byte stage, float seconds)
        {
            _stage.Value = stage;
            _stageLeft.Value = seconds;
        }

        private int FallsOf(int clientId)
        {
            return _context.TryGetAvatar(clientId, out var avatar) ? avatar.Falls : 0;
        }

        private void Teleport(int clientId, Transform point)
        {
            if (point == null || !_context.TryGetAvatar(clientId, out var avatar)) { return; }
            avatar.ServerTeleport(point.position, point.rotation);
        }

        private static float Flat(Vector3 offset)
        {
            return new Vector2(offset.x, offset.z).magnitude;
        }
    }
}
