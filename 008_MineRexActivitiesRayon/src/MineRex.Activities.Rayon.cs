/*
 * Runs a yard contest on the server: ServerStart seats each participant on a cardboard, a sit-down
 * countdown runs, and then every ServerTick judges each sitter and now and then sends a free Tolob
 * agent toward a sitter no agent is chasing yet. Sitters judged out move from _sitters to the
 * synced _out list, and CheckOver ends the round through the context once SquatRules.IsOver
 * agrees, giving the remaining sitters a bonus. Separately, Update steps the agents on the server,
 * shoves the target an agent reaches, and broadcasts agent poses to observers, which copy them
 * into the _shown arrays and draw them every frame. Hits on Tolob NPCs make agents chase the
 * attacker, or make the hit Tolob flee.
 */
using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using MineRex.Activities;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Networking;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// «Сиди на картонке»: участники садятся на картонки двора, Толобы подходят и толкают
    /// сидящих. Кто упал, встал или сошёл с картонки — выбыл; оставшиеся сидеть — чемпионы двора.
    /// </summary>
    public sealed class SquatActivity : NetworkBehaviour, IActivity
    {
        public const string ActivityId = "rayon.squat";

        /// <summary>
        /// Idle before a round and after ServerStop, SitDown during the countdown, Playing while
        /// sitters are judged and shoved.
        /// </summary>
        public const byte PhaseIdle = 0;
        public const byte PhaseSitDown = 1;
        public const byte PhasePlaying = 2;

        public const string BubbleName = "Bubble";
        public const string BodyName = "Body";
        public const string BubbleKey = "rayon.tolob.smoke";

        /// <summary>
        /// While any agent moves, poses go out about ten times a second; a final broadcast also
        /// goes out as soon as none moves.
        /// </summary>
        private const float BroadcastInterval = 0.1f;

        [Tooltip("Картонки: участник i садится на i-ю")]
        [SerializeField] private Transform[] _cardboards = Array.Empty<Transform>();
        [Tooltip("Толобы двора: где стоят в сцене — там и сидят, когда никого не толкают")]
        [SerializeField] private Transform[] _tolobs = Array.Empty<Transform>();
        [SerializeField] private RayonConfig _config;

        private ActivityContext _context;
        private NetworkObject _networkObject;
        /// <summary>
        /// Seconds until the next Tolob is sent; refilled from the config's ShoveInterval for the
        /// current elapsed time.
        /// </summary>
        private float _nextShove;
        private float _broadcastTimer;
        /// <summary>
        /// Lets ServerStepAgents skip stepping while every agent is idle; hits and sends set it,
        /// and a step in which no agent moves clears it.
        /// </summary>
        private bool _agentsMoving;

        /// <summary>
        /// _phaseLeft counts down in every phase, _elapsed grows only during Playing, and _out
        /// holds the client ids judged out, cleared only by ServerStart.
        /// </summary>
        public readonly SyncVar<byte> _phase = new();
        public readonly SyncVar<float> _phaseLeft = new();
        public readonly SyncVar<float> _elapsed = new();
        public readonly SyncList<int> _out = new();

        /// <summary>
        /// Only participants still in the round, keyed by client id.
        /// </summary>
        private readonly Dictionary<int, Sitter> _sitters = new();
        /// <summary>
        /// Collects ids judged out during enumeration, so _sitters is changed only after the
        /// foreach has finished.
        /// </summary>
        private readonly List<int> _scratch = new();

        /// <summary>
        /// These arrays run parallel to _tolobs and share its index; Awake sizes them all.
        /// </summary>
        private TolobAgent[] _agents = Array.Empty<TolobAgent>();
        private TolobNpc[] _npcs = Array.Empty<TolobNpc>();
        /// <summary>
        /// Time until which a Tolob reacts to a hit; zero means it is not reacting.
        /// </summary>
        private float[] _reactUntil = Array.Empty<float>();
        /// <summary>
        /// Client-side copies of the last agent broadcast, drawn every frame by ShowAgents.
        /// </summary>
        private Vector3[] _shownPositions = Array.Empty<Vector3>();
        private byte[] _shownStates = Array.Empty<byte>();
        private float[] _shownYaws = Array.Empty<float>();
        private bool[] _shownSitting = Array.Empty<bool>();
        private float[] _bubbleUntil = Array.Empty<float>();

        public string Id => ActivityId;
        public byte Phase => _phase.Value;
        public float PhaseLeft => _phaseLeft.Value;
        public float Elapsed => _elapsed.Value;
        public bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;
        public IReadOnlyList<Transform> Cardboards => _cardboards;
        public IReadOnlyList<Transform> Tolobs => _tolobs;

        public bool IsOut(int clientId) => _out.Contains(clientId);
        public event Action<int, SquatOut> PlayerOut;
        public event Action<int> TolobSpoke;

        /// <summary>
        /// Turns off the timed Tolob sends in ServerTick, while judging goes on as usual.
        /// </summary>
        internal bool QuietForTests { get; set; }
        internal int StillSitting => _sitters.Count;

        /// <summary>
        /// Creates one agent per Tolob at its scene position and hooks its NPC's hit event; each
        /// Tolob starts out shown as sitting in its scene pose.
        /// </summary>
        public override void Awake()
        {
            _networkObject = GetComponent<NetworkObject>();
            if (_config == null || _cardboards.Length == 0)
            {
                Debug.LogError("[Activity] " + name + ": у «Района» не заданы конфиг или картонки.", this);
            }

            _agents = new TolobAgent[_tolobs.Length];
            _npcs = new TolobNpc[_tolobs.Length];
            _reactUntil = new float[_tolobs.Length];
            _shownPositions = new Vector3[_tolobs.Length];
            _shownYaws = new float[_tolobs.Length];
            _shownSitting = new bool[_tolobs.Length];
            _shownStates = new byte[_tolobs.Length];
            _bubbleUntil = new float[_tolobs.Length];
            for (int i = 0; i < _tolobs.Length; i++)
            {
                _agents[i] = new TolobAgent(_tolobs[i].position);
                _npcs[i] = _tolobs[i].GetComponent<TolobNpc>();
                if (_npcs[i] != null) _npcs[i].ServerHit += OnNpcHit;
                _shownPositions[i] = _tolobs[i].position;
                _shownYaws[i] = _tolobs[i].eulerAngles.y;
                _shownSitting[i] = true;
            }
        }

        /// <summary>
        /// Unhooks the same NPCs that Awake subscribed to.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var npc in _npcs)
            {
                if (npc != null) npc.ServerHit -= OnNpcHit;
            }
        }

        /// <summary>Удар по Толобу двора: при смертельном ударе свободные Толобы идут к ударившему,
        /// сам ударенный либо даёт сдачи, либо убегает.</summary>
        private void OnNpcHit(TolobNpc npc, MineRex.Interaction.NpcHit hit)
        {
            // A killing hit rouses the whole yard, while any other hit affects only the Tolob that
            // was hit.
            var kill = TolobNpc.IsKilling(hit, npc.Outcome);
            for (int i = 0; i < _npcs.Length; i++)
            {
                // The mob branch comes first, so on a killing hit the hit Tolob itself joins the
                // chase if it is still standing and free, and fights back or flees only when it is
                // down or busy.
                if (kill && _npcs[i] != null && !_npcs[i].IsDown && _agents[i].IsFree)
                {
                    _agents[i].Send(hit.AttackerId);
                    _reactUntil[i] = Time.time + npc.MobSeconds;
                }
                else if (_npcs[i] == npc)
                {
                    // A downed Tolob keeps reacting for 60 s, others for 6 s; Reacting also stays
                    // true while the NPC is down, whatever the timer says.
                    _reactUntil[i] = Time.time + (npc.IsDown ? 60f : 6f);
                    if (npc.FightsBack())
                    {
                        _agents[i].Send(hit.AttackerId);
                    }
                    else
                    {
                        _agents[i].Flee(npc.FleePoint(hit.AttackerPosition));
                    }
                }
            }
            // Wakes the stepping loop and pushes the new state at once, rather than waiting for
            // the broadcast timer.
            _agentsMoving = true;
            BroadcastAgents();
        }

        /// <summary>
        /// A Tolob without a TolobNpc component never counts as reacting.
        /// </summary>
        private bool Reacting(int index) => _npcs[index] != null
            && (_npcs[index].IsDown || Time.time < _reactUntil[index]);

        /// <summary>
        /// Clears what the last round left, seats everyone, and starts the sit-down countdown.
        /// </summary>
        public void ServerStart(ActivityContext context)
        {
            _context = context;
            _sitters.Clear();
            _out.Clear();
            _elapsed.Value = 0f;

            int seatIndex = 0;
            foreach (var owner in context.Participants)
            {
                // Seats wrap round when there are more participants than cardboards: five
                // participants on three cardboards take seats 0, 1, 2, 0, 1.
                var cardboard = _cardboards[seatIndex % _cardboards.Length];
                if (context.TryGetAvatar(owner, out var ava))
                {
                    ava.ServerTeleport(cardboard.position + Vector3.up * 0.1f, cardboard.rotation);
                }
                // The cardboard's centre is where the distance check measures from; FallsAtStart
                // is zero when no avatar was found.
                _sitters[owner] = new Sitter
                {
                    Cardboard = cardboard.position,
                    FallsAtStart = ava?.Falls ?? 0
                };
                seatIndex++;
            }

            _phase.Value = PhaseSitDown;
            _phaseLeft.Value = _config.SitDownSeconds;
        }

        /// <summary>
        /// Does nothing until ServerStart sets a context, or after ServerStop clears it.
        /// </summary>
        public void ServerTick(float deltaTime)
        {
            if (_context == null) return;

            // Clamped so the countdown never goes below zero.
            _phaseLeft.Value = Mathf.Max(0f, _phaseLeft.Value - deltaTime);

            if (_phase.Value == PhaseSitDown)
            {
                if (_phaseLeft.Value <= 0f)
                {
                    foreach (var kv in _sitters)
                    {
                        // Takes the fall count again when sitting down ends, so falls during the
                        // teleport or the sit-down don't put anyone out.
                        kv.Value.FallsAtStart = _context.TryGetAvatar(kv.Key, out var ava) ? ava.Falls : 0;
                    }

                    _phase.Value = PhasePlaying;
                    // The first shove interval is computed for elapsed time zero.
                    _nextShove = _config.ShoveInterval(0f);
                }

                // Returns even when the phase has just switched, so judging starts on the next
                // tick.
                return;
            }

            _elapsed.Value += deltaTime;
            JudgeSitters(deltaTime);
            // Judging can end the round through CheckOver; if the context has been cleared
            // meanwhile, no Tolob is sent.
            if (_context == null) return;

            if (!QuietForTests)
            {
                _nextShove -= deltaTime;
                if (_nextShove <= 0f)
                {
                    // The interval is taken from the elapsed time, so the config can change the
                    // pace as the round goes on.
                    _nextShove = _config.ShoveInterval(_elapsed.Value);
                    SendTolob();
                }
            }
        }

        /// <summary>
        /// A leaving player is dropped from the sitters without being put into _out; CheckOver acts
        /// only during Playing.
        /// </summary>
        public void ServerParticipantLeft(int clientId)
        {
            _sitters.Remove(clientId);
            CheckOver();
        }

        /// <summary>
        /// _out is kept as it is until the next ServerStart; every agent is recalled.
        /// </summary>
        public void ServerStop(ActivityStopReason reason)
        {
            _context = null;
            _sitters.Clear();
            _phase.Value = PhaseIdle;
            foreach (var agent in _agents) agent.Recall();
        }

        /// <summary>
        /// Sitters whose avatar can't be found are skipped for this tick, and their StandingFor
        /// stays as it was.
        /// </summary>
        private void JudgeSitters(float deltaTime)
        {
            _scratch.Clear();
            foreach (var kv in _sitters)
            {
                if (!_context.TryGetAvatar(kv.Key, out var avatar)) continue;

                var sitter = kv.Value;
                // Standing time adds up while the avatar isn't crouching and resets on any crouch:
                // four 0.05 s ticks upright give 0.2 s.
                sitter.StandingFor = avatar.IsCrouching ? 0f : sitter.StandingFor + deltaTime;
                var offset = avatar.Position - sitter.Cardboard;
                // Only the horizontal distance counts, so height above the cardboard is ignored.
                float distance = new Vector2(offset.x, offset.z).magnitude;
                // Any rise of the fall count above the baseline counts as a fall.
                var verdict = SquatRules.Judge(avatar.Falls > sitter.FallsAtStart, distance,
                    _config.CardboardRadius, sitter.StandingFor, _config.StandTolerance);
                // Score is the elapsed time rounded to tenths (12.34 s gives 12.3); a player who
                // goes out keeps the score from his last tick.
                _context.Scores.Set(kv.Key, Mathf.Round(_elapsed.Value * 10f) / 10f);
                if (verdict != SquatOut.None)
                {
                    _scratch.Add(kv.Key);
                    ObserversOutRpc(kv.Key, (byte)verdict);
                    Debug.Log("[Activity] " + $"{Id}: #{kv.Key} выбыл ({verdict}) на {_elapsed.Value:0.0} с.");
                }
            }

            // Removal happens here, after the enumeration of _sitters has ended.
            foreach (int clientId in _scratch)
            {
                _sitters.Remove(clientId);
                _out.Add(clientId);
            }
            CheckOver();
        }

        /// <summary>
        /// Checks whether the round is over from the participant count and the number still
        /// sitting, as SquatRules.IsOver decides.
        /// </summary>
        private void CheckOver()
        {
            if (_context == null || _phase.Value != PhasePlaying
                || !SquatRules.IsOver(_context.Participants.Count, _sitters.Count))
                return;

            foreach (int clientId in _sitters.Keys)
            {
                // Each remaining sitter gets the rounded time plus ChampionBonus, overwriting this
                // tick's plain time score.
                _context.Scores.Set(clientId, Mathf.Round(_elapsed.Value * 10f) / 10f + _config.ChampionBonus);
                Debug.Log("[Activity] " + $"{Id}: чемпион двора — #{clientId}.");
            }
            _context.Finish(ActivityStopReason.Finished);
        }

        /// <summary>
        /// Free agents are those neither busy nor reacting; targets are sitters no agent is after
        /// yet, so a new send never doubles up on a sitter.
        /// </summary>
        private void SendTolob()
        {
            var free = new List<int>();
            for (int i = 0; i < _agents.Length; i++)
            {
                if (_agents[i].IsFree && !Reacting(i)) free.Add(i);
            }

            var targets = new List<int>();
            foreach (int clientId in _sitters.Keys)
            {
                if (Array.TrueForAll(_agents, agent => agent.Target != clientId)) targets.Add(clientId);
            }

            // Nothing happens when either list is empty.
            if (free.Count == 0 || targets.Count == 0) return;

            int index = free[UnityEngine.Random.Range(0, free.Count)];
            _agents[index].Send(targets[UnityEngine.Random.Range(0, targets.Count)]);
            _agentsMoving = true;
            // Shows the chosen Tolob's speech bubble on the clients.
            ObserversSayRpc(index);
        }

        /// <summary>
        /// On a host both branches run in the same frame.
        /// </summary>
        private void Update()
        {
            if (IsNetworkSpawned && IsServerInitialized) ServerStepAgents(Time.deltaTime);
            if (IsNetworkSpawned && IsClientInitialized) ShowAgents(Time.deltaTime);
        }

        /// <summary>
        /// NPC ticks run every frame even while agents are idle; if only an NPC changed, a single
        /// broadcast goes out.
        /// </summary>
        private void ServerStepAgents(float deltaTime)
        {
            bool npcChanged = false;
            for (int i = 0; i < _npcs.Length; i++)
            {
                npcChanged |= _npcs[i] != null && _npcs[i].ServerTick();
            }

            if (!_agentsMoving)
            {
                if (npcChanged) BroadcastAgents();
                return;
            }

            bool moving = false;
            for (int i = 0; i < _agents.Length; i++)
            {
                var agent = _agents[i];
                // The agent of a downed Tolob stays frozen in place.
                if (_npcs[i] != null && _npcs[i].IsDown) continue;

                // When the reaction ends the agent is recalled, and the timer is reset to zero so
                // this happens only once.
                if (_reactUntil[i] > 0f && Time.time >= _reactUntil[i])
                {
                    _reactUntil[i] = 0f;
                    agent.Recall();
                }

                IPlayerAvatar avatar = null;
                int target = agent.Target;
                Vector3? targetPosition = null;
                // A sitter is chased while he still sits; one who hit a Tolob is chased while the
                // reaction lasts, sitter or not. Otherwise the step receives no position.
                if (target >= 0 && (_sitters.ContainsKey(target) && _context != null || _reactUntil[i] > 0f)
                    && ServerManager.Clients.TryGetValue(target, out var connection) && connection.FirstObject != null
                    && connection.FirstObject.TryGetComponent(out avatar))
                {
                    targetPosition = avatar.Position;
                }

                // Fleeing or reacting Tolobs run at their NPC's RunSpeed; the rest, and Tolobs
                // without an NPC, use the config's TolobSpeed.
                float speed = (agent.State == TolobAgent.Mode.Fleeing || _reactUntil[i] > 0f) && _npcs[i] != null
                    ? _npcs[i].RunSpeed
                    : _config.TolobSpeed;
                // A shove happens only when Step reports one and an avatar was found this frame;
                // HardChance of the elapsed time is compared against a random value in [0, 1].
                if (agent.Step(deltaTime, targetPosition, speed, _config.ShoveReach) && avatar != null)
                {
                    Shove(agent.Position, avatar, UnityEngine.Random.value < _config.HardChance(_elapsed.Value));
                }
                // An agent that isn't free keeps the loop awake for the next frame.
                moving |= !agent.IsFree;
            }

            _broadcastTimer -= deltaTime;
            // When the last agent stops, the broadcast goes out at once, so clients get the final
            // pose before stepping stops.
            if (_broadcastTimer <= 0f || !moving)
            {
                _broadcastTimer = BroadcastInterval;
                BroadcastAgents();
            }
            _agentsMoving = moving;
        }

        /// <summary>
        /// The sitting flag is true only for agents that are free and not reacting; Tolobs without
        /// an NPC send state 0.
        /// </summary>
        private void BroadcastAgents()
        {
            var positions = new Vector3[_agents.Length];
            var yaws = new float[_agents.Length];
            var sitting = new bool[_agents.Length];
            var states = new byte[_agents.Length];
            for (int i = 0; i < _agents.Length; i++)
            {
                positions[i] = _agents[i].Position;
                yaws[i] = _agents[i].Yaw;
                sitting[i] = _agents[i].IsFree && !Reacting(i);
                states[i] = _npcs[i] != null ? _npcs[i].ShownState : (byte)0;
            }
            ObserversAgentsRpc(positions, yaws, sitting, states, Channel.Unreliable);
        }

        /// <summary>
        /// Pushes horizontally away from the agent, with world forward used when the two are almost
        /// on top of each other.
        /// </summary>
        internal void Shove(Vector3 from, IPlayerAvatar avatar, bool hard)
        {
            var direction = avatar.Position - from;
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            // A small upward part is added before scaling: direction (1, 0, 0) with a shove of 5
            // gives (5, 0.75, 0).
            var impulse = (direction + Vector3.up * 0.15f) * (hard ? _config.HardShove : _config.WeakShove);
            var receiver = (avatar as Component)?.GetComponentInChildren<IImpactReceiver>();
            // An avatar with no impact receiver in its hierarchy isn't pushed at all.
            if (receiver == null) return;
            receiver.ReceiveImpact(impulse);
        }

        [ObserversRpc]
        private void ObserversOutRpc(int clientId, byte reason)
        {
            // Each observer raises PlayerOut with the reason cast back to SquatOut.
            PlayerOut?.Invoke(clientId, (SquatOut)reason);
        }

        [ObserversRpc]
        private void ObserversSayRpc(int index)
        {
            if (index < 0 || index >= _bubbleUntil.Length) return;

            // Without a config the bubble lasts 2 s.
            _bubbleUntil[index] = Time.time + (_config != null ? _config.BubbleSeconds : 2f);
            var text = _tolobs[index] != null ? _tolobs[index].GetComponentInChildren<TMP_Text>(true) : null;
            if (text != null) text.text = Loc.T(BubbleKey);
            TolobSpoke?.Invoke(index);
        }

        /// <summary>
        /// BufferLast lets clients who join later get the latest snapshot; arrays of another length
        /// are cut to the shorter one, and missing states show as 0.
        /// </summary>
        [ObserversRpc(BufferLast = true)]
        private void ObserversAgentsRpc(Vector3[] positions, float[] yaws, bool[] sitting, byte[] states,
            Channel channel = Channel.Unreliable)
        {
            int count = Mathf.Min(positions.Length, _shownPositions.Length);
            for (int i = 0; i < count; i++)
            {
                _shownPositions[i] = positions[i];
                _shownYaws[i] = yaws[i];
                _shownSitting[i] = sitting[i];
                _shownStates[i] = i < states.Length ? states[i] : (byte)0;
            }
        }

        private void ShowAgents(float deltaTime)
        {
            for (int i = 0; i < _tolobs.Length; i++)
            {
                TolobView.Show(_tolobs[i], _shownPositions[i], _shownYaws[i], _shownSitting[i],
                    Time.time < _bubbleUntil[i], deltaTime, _shownStates[i]);
            }
        }

        /// <summary>
        /// A class rather than a struct, so changes made through kv.Value stay in the dictionary.
        /// </summary>
        private sealed class Sitter
        {
            public Vector3 Cardboard;
            public int FallsAtStart;
            public float StandingFor;
        }
    }
}
