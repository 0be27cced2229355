/*
 * Runs a crowd of scene NPCs that sit at their posts, wander, chat, dance by a parked car whose
 * radio plays, laugh at players who fall, spit and brawl among themselves, and now and then walk
 * up to a nearby player to ask something, then escort, leave or shove them. On the server, Update
 * calls ServerTick, which advances a byte state machine and then moves each walker that is not
 * down through CrowdWalker stepping, collision resolution, detour steering and stuck tracking.
 * Per-tolob data lives in parallel arrays indexed like _tolobs, allocated once in Awake. The
 * server publishes poses in revision-numbered observer snapshots, which clients copy into the
 * _shown arrays and render every frame along with sound cues. Target RPCs carry the ask countdown,
 * outcome, reputation and intent hints to the one player involved.
 */
using System;
using System.Collections.Generic;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Networking;
using MineRex.Vehicles;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    public sealed class TolobCrowd : NetworkBehaviour
    {
        /// <summary>
        /// Values of the server state machine run by ServerTick, also exposed through ServerState.
        /// The flow is Idle, Approach, Ask, then Escort, Warning or Leave. Chase is entered from a
        /// kill, and Leave returns to Idle once every walker reports IsSitting.
        /// </summary>
        public const byte StateIdle = 0;
        public const byte StateApproach = 1;
        public const byte StateAsk = 2;
        public const byte StateEscort = 3;
        public const byte StateLeave = 4;
        public const byte StateChase = 5;
        public const byte StateWarning = 6;

        /// <summary>
        /// Yaw offsets in degrees that SteerAround tries, in this order, first on the preferred
        /// side and then on the other side, when the straight step makes too little progress.
        /// </summary>
        private static readonly float[] DetourAngles = { 50f, 90f, 130f };
        /// <summary>
        /// Seconds a chosen detour side is kept before SteerAround may reset it. Follow reuses the
        /// same value as a distance threshold in metres.
        /// </summary>
        private const float DetourHold = 0.8f;
        /// <summary>
        /// Horizontal distance at which a walker counts as arrived, for steering and for stuck
        /// tracking. Chase adds it to SurroundRadius to get the shove reach.
        /// </summary>
        private const float ArriveClose = 0.3f;
        /// <summary>
        /// Distance at which a brawl aggressor stops approaching and winds up. It is also the upper
        /// bound of the random spit distance.
        /// </summary>
        private const float BrawlReach = 1.1f;
        /// <summary>
        /// Snapshot period while any walker moves. A still crowd uses the config's
        /// IdleStateHeartbeat instead.
        /// </summary>
        private const float BroadcastInterval = 0.1f;
        private const float WanderPause = 4f;
        private const float WanderRadius = 9f;
        /// <summary>
        /// Candidate wander points tried per pick; if all fail, the walker waits two seconds before
        /// trying again.
        /// </summary>
        private const int WanderAttempts = 8;
        /// <summary>
        /// Seconds of too little progress before TrackStuck drops the goal or snaps the walker
        /// home.
        /// </summary>
        private const float StuckSeconds = 1f;
        /// <summary>
        /// Per-walker pause between shoves during a chase.
        /// </summary>
        private const float ChaseShoveCooldown = 1.5f;

        [Tooltip("Толобы: где стоят в сцене — там и сидят")]
        [SerializeField] private Transform[] _tolobs = Array.Empty<Transform>();
        /// <summary>
        /// Almost all tuning comes from this asset. Awake only logs when it is missing and falls
        /// back to a default reputation table and default traits, while the server tick methods
        /// read it directly.
        /// </summary>
        [SerializeField] private TolobCrowdConfig _config;

        /// <summary>
        /// Per-tolob parallel arrays. After Awake each holds _tolobs.Length entries, and index i
        /// refers to the same tolob in all of them, on both server and client.
        /// </summary>
        private CrowdWalker[] _walkers = Array.Empty<CrowdWalker>();
        private TolobNpc[] _npcs = Array.Empty<TolobNpc>();
        /// <summary>
        /// Time until which walker i is reacting and is skipped by wander, chat, schedule and the
        /// group logic. Zero means nothing is pending; when a positive time runs out, ServerTick
        /// clears flee, assist, facing, weapon and goal.
        /// </summary>
        private float[] _reactUntil = Array.Empty<float>();
        private bool[] _fleeing = Array.Empty<bool>();
        private float[] _wanderUntil = Array.Empty<float>();
        private float[] _stuckFor = Array.Empty<float>();
        private int[] _wanderStep = Array.Empty<int>();
        private float[] _shoveUntil = Array.Empty<float>();
        /// <summary>
        /// Client id chased after a kill, -1 at start. Leave does not clear it and falls back to it
        /// for the leaving hint when no ask target is set.
        /// </summary>
        private int _chaseTarget = -1;
        /// <summary>
        /// Until this time a chase only threatens: no chase shoves happen, and Broadcast sends
        /// activity 16 for every walker that is not down.
        /// </summary>
        private float _chaseWarningUntil;
        private TolobTraits[] _traits = Array.Empty<TolobTraits>();
        private int _mainTalker;
        private int[] _detourSide = Array.Empty<int>();
        private float[] _detourUntil = Array.Empty<float>();
        /// <summary>
        /// Longest stuck streak seen, read only through MaxStuckForTests.
        /// </summary>
        private float _maxStuck;
        private MineRex.Core.IWorldClock _clock;
        /// <summary>
        /// Scene placement captured in Awake. Camp slots and StopDance send walkers back to these
        /// homes.
        /// </summary>
        private Vector3[] _originHomes = Array.Empty<Vector3>();
        private float[] _originYaws = Array.Empty<float>();
        private int[] _activity = Array.Empty<int>();
        private bool[] _squat = Array.Empty<bool>();
        /// <summary>
        /// Time of each walker's next schedule replan. float.MaxValue means none until a day-part
        /// change or StopDance sets a time.
        /// </summary>
        private float[] _replanAt = Array.Empty<float>();
        private float[] _wanderRadius = Array.Empty<float>();
        private TolobPlaceMarker[] _markers = Array.Empty<TolobPlaceMarker>();
        /// <summary>
        /// Last day part seen by Schedule. Null makes the next idle tick count as a part change and
        /// restagger all replans.
        /// </summary>
        private TolobDayPart? _lastPart;
        private int _statePartChanges;
        /// <summary>
        /// Assist roles used by group reactions: attacking the hitter, helping a downed comrade up,
        /// or laughing at a fallen player.
        /// </summary>
        private const byte AssistNone = 0;
        private const byte AssistAttack = 1;
        private const byte AssistHelp = 2;
        private const byte AssistLaugh = 3;
        private byte[] _assist = Array.Empty<byte>();
        /// <summary>
        /// Ring slot of each attack assister. Together with _ringCount it spreads the attackers
        /// around _assistTarget.
        /// </summary>
        private int[] _ringSlot = Array.Empty<int>();
        private float[] _helpFor = Array.Empty<float>();
        private int _assistTarget = -1;
        /// <summary>
        /// Index of the downed tolob that the helper is walking to; -1 before any help is assigned.
        /// </summary>
        private int _assistComrade = -1;
        private int _ringCount;
        private int _groupShoves;
        /// <summary>
        /// Client-side snapshot bookkeeping. The first snapshot after start or after OnStopClient
        /// is always taken, later ones only if their revision is newer.
        /// </summary>
        private bool _walkersReceived;
        private uint _walkersRevision;
        private uint _receivedWalkersRevision;
        private TolobWeapon[] _weapon = Array.Empty<TolobWeapon>();
        private MineRex.Vehicles.Vehicle _danceCar;
        private float _danceScanTimer;
        /// <summary>
        /// Last fall counter seen per client id. A fall is detected as a change between two
        /// WatchFalls passes, so a player's first pass only records a baseline.
        /// </summary>
        private readonly Dictionary<int, int> _knownFalls = new Dictionary<int, int>();
        private float _laughCooldownUntil;
        /// <summary>
        /// Previous-frame values on the client, compared in WatchSounds so that sounds play only on
        /// transitions.
        /// </summary>
        private byte[] _soundState = Array.Empty<byte>();
        private byte[] _soundActivity = Array.Empty<byte>();
        private byte[] _soundWeapon = Array.Empty<byte>();
        private bool[] _soundTalking = Array.Empty<bool>();
        private float[] _soundReadyAt = Array.Empty<float>();
        private bool _soundPrimed;
        private bool[] _dancing = Array.Empty<bool>();
        private byte[] _shownWeapons = Array.Empty<byte>();
        private TolobProps[] _props = Array.Empty<TolobProps>();
        /// <summary>
        /// Current chat pair and the one speaking; all are -1 while no chat runs.
        /// </summary>
        private int _chatA = -1;
        private int _chatB = -1;
        private int _chatSpeaker = -1;
        private bool[] _chatting = Array.Empty<bool>();
        /// <summary>
        /// Brawl pair, -1 when none. While set, both count as busy for spitting and for new brawls.
        /// </summary>
        private int _brawlAggressor = -1;
        private int _brawlVictim = -1;
        private TolobReputation _reputation;
        /// <summary>
        /// Index of the tolob that speaks the ask line, chosen in ChooseEncounter.
        /// </summary>
        private int _asker;
        private TolobEncounter _encounter;
        private float _chatStart;
        private float _chatUntil;
        private float _chatTimer;
        private float _spitTimer;
        private float _brawlTimer;
        private bool _brawlStruck;
        private bool _brawlWinding;
        private float _brawlStrikeAt;
        private float _brawlEnd;
        private float _chaseUntil;
        /// <summary>
        /// Client id of the player being approached, asked, warned or escorted; -1 outside an
        /// encounter.
        /// </summary>
        private int _target = -1;
        /// <summary>Кого оставили в последний раз: его репутация задаёт паузу до следующей встречи.</summary>
        private int _leftTarget = -1;

        private NetworkObject _networkObject;

        /// <summary>
        /// Current server state; only the server writes it.
        /// </summary>
        private byte _state;
        /// <summary>
        /// General countdown whose meaning depends on _state: time to the next ask in Idle,
        /// approach limit, ask window, escort length or warning length.
        /// </summary>
        private float _timer;
        /// <summary>
        /// The asked player's answer, reset to None on entering Ask. ServerChoiceRpc accepts only
        /// the first answer.
        /// </summary>
        private SmokeChoice _choice;
        private float _broadcastTimer;
        /// <summary>
        /// Whether anything moved last tick, so one more fast snapshot goes out after the crowd
        /// stops and clients receive the final rest pose.
        /// </summary>
        private bool _wasMoving;

        /// <summary>
        /// Client copies of the last accepted snapshot. Update renders from them every frame,
        /// independent of snapshot timing.
        /// </summary>
        private Vector3[] _shownPositions = Array.Empty<Vector3>();
        private float[] _shownYaws = Array.Empty<float>();
        private bool[] _shownSitting = Array.Empty<bool>();
        private byte[] _shownStates = Array.Empty<byte>();
        private byte[] _shownActivities = Array.Empty<byte>();
        private byte[] _appliedActivities = Array.Empty<byte>();
        private bool[] _shownTalking = Array.Empty<bool>();
        private int _shownAsker = -1;
        /// <summary>
        /// End of the ask-line talking window for _shownAsker, set by ObserversTalkRpc and cleared
        /// by TargetOutcomeRpc.
        /// </summary>
        private float _talkUntil;
        private float _localAskUntil;
        /// <summary>
        /// Intent hint window for the local player. An ask or outcome RPC zeroes it, and an intent
        /// RPC zeroes the ask countdown, so only one of the two is shown at a time.
        /// </summary>
        private float _localIntentUntil;
        private string _localIntentKey;
        private TolobAnimator[] _animators = Array.Empty<TolobAnimator>();
        /// <summary>
        /// The hint key while its window is open, null afterwards.
        /// </summary>
        public string LocalIntentKey
            => Time.time < _localIntentUntil ? _localIntentKey : null;

        /// <summary>
        /// Wrap-safe comparison of revisions. With current 4294967295 and incoming 1, the
        /// difference wraps to 2, so the snapshot is newer; with current 7 and incoming 3, the
        /// difference 4294967292 casts to -4, so it is dropped. Equal revisions give 0 and are
        /// dropped too.
        /// </summary>
        internal static bool IsNewerSnapshot(uint incoming, uint current)
            => unchecked((int)(incoming - current)) > 0;
        public bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;
        public IReadOnlyList<Transform> Tolobs => _tolobs;
        public byte ServerState => _state;

        /// <summary>
        /// Seconds left on the local ask countdown, recomputed in Update from _localAskUntil while
        /// positive.
        /// </summary>
        public float LocalAskLeft { get; private set; }
        public TolobEncounter LocalEncounter { get; private set; }
        public int LocalReputation { get; private set; }

        internal float ReputationForTests(int clientId) => _reputation.Get(clientId);
        internal void AddReputationForTests(int clientId, float delta) => _reputation.Add(clientId, delta);
        public event Action<SmokeOutcome> LocalOutcome;

        internal float? ForcedRollForTests { get; set; }

        public override void Awake()
        {
            _networkObject = GetComponent<NetworkObject>();
            if (_config == null) { Debug.LogError(name + ": у толпы толобов не задан конфиг.", this); }
            _reputation = new TolobReputation(_config != null ? _config.Reputation : new TolobReputationTable());
            _walkers = new CrowdWalker[_tolobs.Length];
            _npcs = new TolobNpc[_tolobs.Length];
            _reactUntil = new float[_tolobs.Length];
            _fleeing = new bool[_tolobs.Length];
            _wanderUntil = new float[_tolobs.Length];
            _stuckFor = new float[_tolobs.Length];
            _wanderStep = new int[_tolobs.Length];
            _traits = new TolobTraits[_tolobs.Length];
            // Traits come from the config's role entries by index. Without a config every tolob
            // gets TolobTraits.Default.
            for (var i = 0; i < _traits.Length; i++) { _traits[i] = _config != null ? TolobRoleRules.Assign(i, _config.Roles.Entries) : TolobTraits.Default; }
            // MainTalker may return a negative index; it is clamped to 0 so it can index the
            // arrays when _tolobs is not empty.
            _mainTalker = Mathf.Max(0, TolobRoleRules.MainTalker(_traits));
            _detourSide = new int[_tolobs.Length];
            _detourUntil = new float[_tolobs.Length];
            _shoveUntil = new float[_tolobs.Length];
            _shownPositions = new Vector3[_tolobs.Length];
            _shownYaws = new float[_tolobs.Length];
            _shownSitting = new bool[_tolobs.Length];
            _shownStates = new byte[_tolobs.Length];
            _shownActivities = new byte[_tolobs.Length];
            _appliedActivities = new byte[_tolobs.Length];
            _shownTalking = new bool[_tolobs.Length];
            _chatting = new bool[_tolobs.Length];
            _assist = new byte[_tolobs.Length];
            _ringSlot = new int[_tolobs.Length];
            _helpFor = new float[_tolobs.Length];
            _weapon = new TolobWeapon[_tolobs.Length];
            _dancing = new bool[_tolobs.Length];
            _soundState = new byte[_tolobs.Length];
            _soundActivity = new byte[_tolobs.Length];
            _soundWeapon = new byte[_tolobs.Length];
            _soundTalking = new bool[_tolobs.Length];
            _soundReadyAt = new float[_tolobs.Length];
            _shownWeapons = new byte[_tolobs.Length];
            _props = new TolobProps[_tolobs.Length];
            _animators = new TolobAnimator[_tolobs.Length];
            _originHomes = new Vector3[_tolobs.Length];
            _originYaws = new float[_tolobs.Length];
            _activity = new int[_tolobs.Length];
            _squat = new bool[_tolobs.Length];
            _replanAt = new float[_tolobs.Length];
            _wanderRadius = new float[_tolobs.Length];
            // Seeds every per-tolob record from where the tolob stands in the scene. The camp
            // layout is therefore set by scene placement, and clients show the scene pose until
            // the first snapshot arrives.
            for (var i = 0; i < _tolobs.Length; i++)
            {
                _animators[i] = _tolobs[i].GetComponent<TolobAnimator>();
                _props[i] = _config != null ? TolobProps.Attach(_tolobs[i], _config.Props) : null;
                _originHomes[i] = _tolobs[i].position;
                _originYaws[i] = _tolobs[i].eulerAngles.y;
                // Each tolob starts squatting, with no replan scheduled and the default wander
                // radius.
                _squat[i] = true;
                _replanAt[i] = float.MaxValue;
                _wanderRadius[i] = WanderRadius;
                _walkers[i] = new CrowdWalker(_tolobs[i].position, _tolobs[i].eulerAngles.y);
                _npcs[i] = _tolobs[i].GetComponent<TolobNpc>();
                _shownPositions[i] = _tolobs[i].position;
                _shownYaws[i] = _tolobs[i].eulerAngles.y;
                _shownSitting[i] = true;
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Revisions restart at zero each server session. The first Broadcast sends 1, and a
            // client that went through OnStopClient accepts it unconditionally.
            _walkersRevision = 0;
            _state = StateIdle;
            // Delay before the first ask attempt.
            _timer = UnityEngine.Random.Range(_config.MinInterval, _config.MaxInterval);
            // Independent delays for the first spit and the first brawl.
            _spitTimer = TolobMischiefRules.NextDelay(_config.SpitMinInterval, _config.SpitMaxInterval, UnityEngine.Random.value);
            _brawlTimer = TolobMischiefRules.NextDelay(_config.BrawlMinInterval, _config.BrawlMaxInterval, UnityEngine.Random.value);
            foreach (var npc in _npcs)
            {
                // Hits on any tolob feed OnNpcHit; OnStopServer removes the same handlers.
                if (npc != null) { npc.ServerHit += OnNpcHit; }
            }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            // Forgetting the last revision lets snapshots of a new session, which count from 1
            // again, be accepted.
            _walkersReceived = false;
            _receivedWalkersRevision = 0;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            foreach (var npc in _npcs)
            {
                if (npc != null) { npc.ServerHit -= OnNpcHit; }
            }
        }

        private void OnNpcHit(TolobNpc npc, NpcHit hit)
        {
            // Reputation changes only for an attacker who is a connected client. A killing hit
            // costs KillDelta; any other hit that left the tolob down costs KnockDownDelta.
            if (hit.AttackerId >= 0 && ServerManager.Clients.ContainsKey(hit.AttackerId))
            {
                var rep = _config.Reputation;
                if (TolobNpc.IsKilling(hit, npc.Outcome)) { _reputation.Add(hit.AttackerId, rep.KillDelta); }
                else if (npc.IsDown) { _reputation.Add(hit.AttackerId, rep.KnockDownDelta); }
            }

            // A kill turns the whole crowd on the attacker for npc.MobSeconds, even in the middle
            // of another encounter. Each new kill extends the chase.
            if (TolobNpc.IsKilling(hit, npc.Outcome))
            {
                // The no-shove warning period and the chase hint start only when a chase begins or
                // switches to another attacker, so repeated kills by the same player do not
                // restart it.
                if (_state != StateChase || _chaseTarget != hit.AttackerId) { _chaseWarningUntil = Time.time + _config.ShoveWarningSeconds; ShowIntent(hit.AttackerId, "tolobs.intent.chase"); }
                _state = StateChase;
                _chaseTarget = hit.AttackerId;
                _chaseUntil = Time.time + npc.MobSeconds;
            }

            // Finds the index of the hit tolob; the handler stops after it, and a tolob not in the
            // list gets no reaction.
            for (var i = 0; i < _npcs.Length; i++)
            {
                if (_npcs[i] != npc) { continue; }

                var mob = _state == StateChase;
                // During a chase the hit tolob joins the mob. Otherwise it flees unless its NPC
                // decides to fight back with its traits, and the attacker then gets the flee hint.
                _fleeing[i] = !mob && !npc.FightsBack(_traits[i]);
                if (_fleeing[i]) { ShowIntent(hit.AttackerId, "tolobs.intent.flee"); }
                // A downed tolob is held out of other routines for 60 seconds, a standing one for
                // 6. The reaction goal is the attacker, or a flee point away from them.
                _reactUntil[i] = Time.time + (npc.IsDown ? 60f : 6f);
                _walkers[i].Goal = mob ? hit.AttackerPosition
                    : (_fleeing[i] ? npc.FleePoint(hit.AttackerPosition) : hit.AttackerPosition);

                //Паника и массовка: сосед
                //переворачивается — стая его обступает, разбегается или...
                if (!mob) { GroupReact(i, hit); }
                // A reliable snapshot makes sure clients see the reaction even if unreliable
                // packets drop.
                Broadcast(true);
                return;
            }
        }

        /// <summary>
        /// A walker without a TolobNpc never counts as reacting. One that is down counts as
        /// reacting regardless of its timer.
        /// </summary>
        private bool Reacting(int index) => _npcs[index] != null && (_npcs[index].IsDown || Time.time < _reactUntil[index]);

        private Vector3 SteerAround(int index, Vector3 before, Vector3 straight,
            float deltaTime, float speed)
        {
            var walker = _walkers[index];
            // Measures to the current goal, or home when there is none, on the horizontal plane
            // only.
            var toGoal = (walker.Goal ?? walker.Home) - before;
            toGoal.y = 0f;
            var distance = toGoal.magnitude;
            // At or inside the arrival distance the straight result is kept, so a walker never
            // swerves around its own target.
            if (distance <= ArriveClose) { return straight; }

            // The step is capped at the remaining distance. Example: speed 2, deltaTime 0.1 gives
            // a step of 0.2; if collision resolution still let the walker cover at least 0.1, the
            // straight move stands.
            var step = Mathf.Min(speed * deltaTime, distance);
            if (Flat(straight - before) >= step * 0.5f)
            {
                // Progress is fine again, so once the hold time has passed the side choice is
                // forgotten and the next blockage picks it afresh.
                if (Time.time >= _detourUntil[index]) { _detourSide[index] = 0; }
                return straight;
            }

            var direction = toGoal / distance;
            // Keeps the side used last; otherwise the NPC seed's parity picks it (seed 7 is odd
            // and gives -1), or the index when there is no NPC, so neighbours tend to split in
            // different directions.
            var preferred = _detourSide[index] != 0
                ? _detourSide[index] : (_npcs[index] != null ? _npcs[index].Seed : index) % 2 == 0 ? 1 : -1;
            // Tries 50, 90 and 130 degrees on the preferred side, then on the opposite side. The
            // first trial that still makes half a step of progress after collision resolution
            // wins.
            foreach (var side in new[] { preferred, -preferred })
            {
                foreach (var angle in DetourAngles)
                {
                    var sideways = Quaternion.Euler(0f, side * angle, 0f) * direction;
                    var trial = before + sideways * step;
                    var resolved = NpcGroundMotion.Resolve(_tolobs[index], before, trial,
                        _config.CollisionRadius, _config.CollisionHeight, _config.StepHeight);
                    if (Flat(resolved - before) < step * 0.5f) { continue; }
                    // The chosen side is kept for DetourHold seconds so the walker does not flip
                    // between sides on consecutive frames.
                    _detourSide[index] = side;
                    _detourUntil[index] = Time.time + DetourHold;
                    // Faces along the detour rather than the goal.
                    walker.Face(before + sideways);
                    return resolved;
                }
            }
            // When every detour is blocked the blocked straight result is returned, and TrackStuck
            // deals with the lack of progress.
            return straight;
        }
        public IReadOnlyList<TolobTraits> Traits => _traits;
        public int MainTalker => _mainTalker;

        internal void SendWalkerForTests(int index, Vector3 goal)
        {
            _walkers[index].Goal = goal;
            _reactUntil[index] = Time.time + 60f;
            _fleeing[index] = false;
        }
        internal Vector3 WalkerPositionForTests(int index) => _walkers[index].Position;

        internal void TriggerNowForTests() { _timer = 0f; }

        /// <summary>
        /// Sends the local player's answer to the server; any client may call it, and the server
        /// filters by caller.
        /// </summary>
        public void RequestChoice(SmokeChoice choice)
        {
            ServerChoiceRpc((byte)choice);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerChoiceRpc(byte choice, NetworkConnection caller = null)
        {
            // The answer counts only from the player being asked, only in Ask, and only once.
            // Zeroing the timer makes the next ServerTick resolve the encounter at once.
            if (caller == null || caller.ClientId != _target || _state != StateAsk || _choice != SmokeChoice.None) { return; }
            _choice = (SmokeChoice)choice;
            _timer = 0f;
        }

        private void Update()
        {
            // A host runs both this server branch and the client branch below in the same frame.
            if (IsNetworkSpawned && IsServerInitialized) { ServerTick(Time.deltaTime); }

            if (IsNetworkSpawned && IsClientInitialized)
            {
                // The countdown runs only while positive and stops at zero.
                if (LocalAskLeft > 0f) { LocalAskLeft = Mathf.Max(0f, _localAskUntil - Time.time); }
                for (var i = 0; i < _tolobs.Length; i++)
                {
                    // A tolob shows talking during the ask-line window if it is the asker, or
                    // while the snapshot marks it as the current chat speaker.
                    var talking = (i == _shownAsker && Time.time < _talkUntil) || _shownTalking[i];
                    TolobView.Show(_tolobs[i], _shownPositions[i], _shownYaws[i],
                        _shownSitting[i], talking, Time.deltaTime, _shownStates[i]);

                    WatchSounds(i);

                    // The animator variant changes only when the shown activity changes, so a
                    // running clip is not restarted each frame.
                    if (_shownActivities[i] != _appliedActivities[i])
                    {
                        _appliedActivities[i] = _shownActivities[i];
                        if (_animators[i] != null)
                        {
                            _animators[i].SetVariant(_shownActivities[i],
                                Mathf.Max(0f, TolobAnimIds.SecondsOf(_shownActivities[i])));
                        }
                    }
                }
            }
        }

        private void ServerTick(float deltaTime)
        {
            // Every timer runs down before the state logic. TickGroup runs ahead of the walker
            // loop so the assist reactions it ends are cleared in the same tick.
            _timer -= deltaTime;
            _reputation.Tick(deltaTime);
            TickGroup(deltaTime);
            IPlayerAvatar targetAvatar = null;
            // A chase follows the chase target; every other state follows the ask target.
            var followClient = _state == StateChase ? _chaseTarget : _target;
            // Losing the followed player's avatar switches to Leave before the switch, so the
            // active cases below only run with a non-null targetAvatar.
            if (_state != StateIdle && _state != StateLeave
                && !TryGetAvatar(followClient, out targetAvatar)) { Leave(); }

            switch (_state)
            {
                case StateIdle:
                    // Time to ask: the state becomes Approach and idle activities pause until the
                    // crowd is idle again.
                    if (_timer <= 0f) { PickTarget(); break; }
                    // Idle activities run in this order each tick: schedule, dance scan, laugh
                    // check, chat, wander, then spit and brawl.
                    Schedule();
                    Dance(deltaTime);
                    WatchFalls();
                    Chat(deltaTime);
                    Wander();
                    Mischief(deltaTime);
                    break;

                case StateApproach:
                    Surround(targetAvatar.Position);
                    var centroid = Centroid();
                    // The 0.6 m allowance over the ring radius counts the group as arrived around
                    // the player before every walker is exactly on its ring spot.
                    if (Flat(centroid - targetAvatar.Position) <= _config.SurroundRadius + 0.6f)
                    {
                        _state = StateAsk;
                        _choice = SmokeChoice.None;
                        _timer = _config.AskSeconds;
                        // All observers see the asker talk. Only the asked player gets the
                        // countdown and the encounter kind.
                        ObserversTalkRpc(_asker, (byte)_encounter);
                        if (ServerManager.Clients.TryGetValue(_target, out var askConnection))
                        {
                            TargetAskRpc(askConnection, _config.AskSeconds, (byte)_encounter);
                        }
                    }
                    else if (_timer <= 0f) { Leave(); }
                    break;

                case StateAsk:
                    Surround(targetAvatar.Position);
                    // The player escapes by getting the group's centroid farther away than
                    // EscapeDistance. Another player within FriendDistance also ends the ask
                    // early.
                    var escaped = Flat(Centroid() - targetAvatar.Position) > _config.EscapeDistance;
                    var friend = FriendNear(targetAvatar.Position);
                    if (_timer <= 0f || escaped || friend) { Resolve(targetAvatar, escaped, friend); }
                    break;

                case StateEscort:
                    Follow(targetAvatar.Position);
                    // Escort ends on its timer or when the player outruns the group by three
                    // trigger radii.
                    if (_timer <= 0f || Flat(targetAvatar.Position - Centroid()) > _config.TriggerRadius * 3f) { Leave(); }
                    break;

                case StateWarning:
                    Surround(targetAvatar.Position);
                    // During the warning the player can still avoid the shove by walking off or by
                    // having a friend nearby; otherwise the shove lands when the timer runs out.
                    if (Flat(Centroid() - targetAvatar.Position) > _config.EscapeDistance || FriendNear(targetAvatar.Position))
                    {
                        SendEncounterOutcome(SmokeOutcome.LostInterest);
                        ShowIntent(_target, "tolobs.intent.leaving");
                        Leave();
                    }
                    else if (_timer <= 0f) { Shove(targetAvatar); SendEncounterOutcome(SmokeOutcome.Shoved); Leave(); }
                    break;

                case StateChase:
                    if (Time.time > _chaseUntil) { Leave(); } else { Chase(targetAvatar); }
                    break;

                case StateLeave:
                    var allThere = true;
                    // Leaving finishes only when every walker reports IsSitting. A single walker
                    // that cannot get home keeps the crowd in StateLeave.
                    foreach (var walker in _walkers) { allThere &= walker.IsSitting; }
                    if (allThere)
                    {
                        _state = StateIdle;
                        //Отказались — лагерь длиннее, согласились — чаще (ТЗ §3.3).
                        _timer = UnityEngine.Random.Range(_config.MinInterval, _config.MaxInterval)
                            * TolobReputation.IntervalScale(_reputation.Get(_leftTarget), _config.Reputation);
                    }
                    break;
            }

            var moving = false;
            for (var i = 0; i < _walkers.Length; i++)
            {
                // A state change reported by an NPC's own tick is sent reliably and at once.
                if (_npcs[i] != null && _npcs[i].ServerTick()) { Broadcast(true); }
                //Лежачий заново не планируется и не двигается.
                if (_npcs[i] != null && _npcs[i].IsDown) { continue; }

                // When a positive reaction time has passed, the walker's reaction state is cleared
                // and the walker falls back to wandering or its home.
                if (_reactUntil[i] > 0f && Time.time >= _reactUntil[i])
                {
                    _reactUntil[i] = 0f;
                    _fleeing[i] = false;
                    _assist[i] = AssistNone;
                    _walkers[i].FaceYaw = null;
                    _weapon[i] = TolobWeapon.None;
                    _walkers[i].Goal = null;
                }

                // During a chase every walker moves at NPC run speed, as do fleeing walkers; the
                // rest walk at the configured speed.
                var fleeing = _fleeing[i] || _state == StateChase;
                var before = _walkers[i].Position;
                // The walker steps toward its goal, collision resolution clamps the result, and
                // SteerAround may swap in a detour. Place commits the position and TrackStuck
                // judges progress against the same speed.
                _walkers[i].Step(deltaTime, _npcs[i] != null && fleeing ? _npcs[i].RunSpeed : _config.Speed);
                var resolved = NpcGroundMotion.Resolve(_tolobs[i], before, _walkers[i].Position,
                    _config.CollisionRadius, _config.CollisionHeight, _config.StepHeight);
                resolved = SteerAround(i, before, resolved, deltaTime,
                    fleeing
                        ? _npcs[i] != null ? _npcs[i].RunSpeed : _config.Speed
                        : _config.Speed);
                _walkers[i].Place(resolved, _walkers[i].Yaw);
                TrackStuck(i, before, deltaTime,
                    fleeing
                        ? _npcs[i] != null ? _npcs[i].RunSpeed : _config.Speed
                        : _config.Speed);
                // Any walker whose IsSitting is false counts as moving for snapshot pacing.
                moving |= !_walkers[i].IsSitting;
            }

            //Без движения — редкий снапшот.
            _broadcastTimer -= deltaTime;
            if (_broadcastTimer <= 0f)
            {
                // Moving crowds send every 0.1 s, and one more fast snapshot follows the tick
                // where motion stopped. A still crowd only sends at the configured heartbeat.
                _broadcastTimer = moving || _wasMoving ? BroadcastInterval : _config.IdleStateHeartbeat;
                Broadcast();
            }
            _wasMoving = moving;
        }

        private void Wander()
        {
            for (var i = 0; i < _walkers.Length; i++)
            {
                // Reacting, chatting and dancing walkers keep their goals and facing untouched.
                if (Reacting(i) || i == _chatA || i == _chatB || _dancing[i]) { continue; }

                //Дошёл — отдых; отдохнувшему — новая точка круга.
                if (_walkers[i].Goal != null && Flat(_walkers[i].Goal.Value - _walkers[i].Position) <= 0.25f)
                {
                    // A walker within 0.25 m of its wander point drops the goal and rests for
                    // WanderPause seconds.
                    _walkers[i].Goal = null;
                    _wanderUntil[i] = Time.time + WanderPause;
                    continue;
                }
                // New wander points go only to walkers whose IsSitting flag is set, and only after
                // their rest is over.
                if (!_walkers[i].IsSitting || Time.time < _wanderUntil[i]) { continue; }

                var goal = PickWanderGoal(i);
                _walkers[i].Goal = goal;
                // Every candidate was blocked, so the walker retries in two seconds.
                if (goal == null) { _wanderUntil[i] = Time.time + 2f; }
            }
        }

        private Vector3? PickWanderGoal(int index)
        {
            var seed = _npcs[index] != null ? _npcs[index].Seed : index;
            for (var attempt = 0; attempt < WanderAttempts; attempt++)
            {
                // The step counter advances on every attempt, including failed ones, so successive
                // calls walk through a fixed seed-based sequence of points instead of retrying the
                // same one.
                _wanderStep[index]++;
                var candidate = NpcRules.WanderPoint(_walkers[index].Home, seed,
                    _wanderStep[index], _wanderRadius[index]);
                if (NpcGroundMotion.CanWalk(_tolobs[index], _walkers[index].Position,
                    candidate, _config.CollisionRadius, _config.CollisionHeight,
                    _config.StepHeight)) { return candidate; }
            }
            return null;
        }

        private void TrackStuck(int index, Vector3 before, float deltaTime, float speed)
        {
            var walker = _walkers[index];
            var toGoal = Flat((walker.Goal ?? walker.Home) - walker.Position);
            var moved = Flat(walker.Position - before);
            // Progress counts when the walker has arrived or covered a quarter of its expected
            // step. Example: speed 2 and deltaTime 0.02 expect 0.04 m, so 0.01 m is enough.
            if (toGoal <= ArriveClose || moved >= speed * deltaTime * 0.25f)
            {
                _stuckFor[index] = 0f;
                return;
            }
            _stuckFor[index] += deltaTime;
            _maxStuck = Mathf.Max(_maxStuck, _stuckFor[index]);
            // Only one full second of poor progress triggers recovery, and the counter then
            // restarts.
            if (_stuckFor[index] < StuckSeconds) { return; }
            _stuckFor[index] = 0f;
            // A walker stuck on the way to a goal gives the goal up and waits one second before
            // wandering. A walker stuck while heading home is snapped straight to its home pose.
            if (walker.Goal != null)
            {
                walker.Goal = null;
                _wanderUntil[index] = Time.time + 1f;
            }
            else
            {
                walker.Place(walker.Home, walker.HomeYaw);
            }
        }

        internal float MaxStuckForTests => _maxStuck;

        private void PickTarget()
        {
            var nearest = -1;
            // Only players closer than TriggerRadius to their nearest tolob qualify, and
            // spectators are skipped; the closest one wins.
            var nearestDistance = _config.TriggerRadius;
            foreach (var connection in ServerManager.Clients.Values)
            {
                if (!TryGetAvatar(connection.ClientId, out var avatar) || avatar.IsSpectating) { continue; }
                var distance = NearestTolobDistance(avatar.Position);
                if (distance < nearestDistance) { nearest = connection.ClientId; nearestDistance = distance; }
            }
            // With nobody in range the crowd retries after half a normal interval.
            if (nearest < 0) { _timer = UnityEngine.Random.Range(_config.MinInterval, _config.MaxInterval) * 0.5f; return; }
            // Any brawl or chat is dropped before the approach, so their walkers are free to
            // surround the player.
            CancelBrawl();
            EndChat();
            ChooseEncounter();
            _target = nearest;
            _state = StateApproach;
            _timer = _config.ApproachSeconds;
        }

        private void Resolve(IPlayerAvatar target, bool escaped, bool friend)
        {
            // Tests can pin the roll; otherwise it is uniform in 0..1.
            var roll = ForcedRollForTests ?? UnityEngine.Random.value;
            var (talkChance, refuseChance) = EncounterChances(_encounter);
            // Base chances come from the encounter kind and are shifted by the player's
            // reputation. The asker's traits then adjust the talk chance before SmokeRules
            // decides.
            talkChance = TolobReputation.AgreeChance(talkChance, _reputation.Get(_target), _config.Reputation);
            refuseChance = TolobReputation.RefuseShoveChance(refuseChance, _reputation.Get(_target), _config.Reputation);
            // _choice may still be None here, when the ask timed out, the player escaped or a
            // friend came near; the escaped and friend flags travel with it.
            var outcome = SmokeRules.Resolve(_choice, friend, escaped,
                roll, TolobRoleRules.TalkChance(talkChance, _traits[_asker]), refuseChance);

            Debug.Log($"[Tolobs] #{_target}: {_encounter} (спросил №{_asker}), ответ {_choice}, "
                + $"убежал {escaped}, друг {friend}, репутация {_reputation.Get(_target):0.0} → {outcome}.");

            // Reputation moves only for LostInterest and Escort here; any other outcome adds zero.
            _reputation.Add(_target, outcome switch
            {
                SmokeOutcome.LostInterest => _config.Reputation.CalmDelta,
                SmokeOutcome.Escort => _config.Reputation.EscortDelta,
                _ => 0f,
            });
            // A shove is not sent as an outcome yet. The Warning state gives the player
            // ShoveWarningSeconds to get away, and that case reports either LostInterest or
            // Shoved.
            if (outcome == SmokeOutcome.Shoved)
            {
                _state = StateWarning;
                _timer = _config.ShoveWarningSeconds;
                ShowIntent(_target, "tolobs.intent.warning");
                Broadcast(true);
                return;
            }

            if (ServerManager.Clients.TryGetValue(_target, out var connection))
            {
                TargetOutcomeRpc(connection, (byte)outcome, (byte)_encounter, (sbyte)_reputation.Shown(_target));
            }

            // Escort keeps the group with the player for EscortSeconds; any other outcome sends
            // the crowd home.
            if (outcome == SmokeOutcome.Escort) { _state = StateEscort; _timer = _config.EscortSeconds; }
            else { Leave(); }
        }

        private void Shove(IPlayerAvatar target)
        {
            // The warning shove is measured from the first tolob, or from the crowd object when
            // there are none, so it lands only if that point is within ShoveReach.
            var from = _walkers.Length > 0 ? _walkers[0].Position : transform.position;
            ShoveFrom(from, target);
        }

        private void ShoveFrom(Vector3 from, IPlayerAvatar target, float scale = 1f)
        {
            // Spectators, players out of reach and seated players are left alone.
            if (target.IsSpectating || Flat(target.Position - from) > _config.ShoveReach) { return; }
            if (target is Component component
                && component.TryGetComponent<ISeatOccupant>(out var seat) && seat.IsSeated) { return; }
            var direction = target.Position - from;
            direction.y = 0f;
            // The push is horizontal with a slight lift. A player standing on the source point is
            // pushed along world forward.
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            if (!(target is Component t)) { return; }
            var receiver = t.GetComponentInChildren<IImpactReceiver>();
            if (receiver == null) { return; }
            // Example: direction (1,0,0), ShoveImpulse 10 and scale 1 give an impulse of (10, 1.5,
            // 0). The weapon scale from TickGroup multiplies the whole vector.
            receiver.ReceiveImpact((direction + Vector3.up * 0.15f) * (_config.ShoveImpulse * scale));
        }

        private void Chase(IPlayerAvatar target)
        {
            for (var i = 0; i < _walkers.Length; i++)
            {
                // Reacting walkers, such as a victim that is down or a fleeing brawler, stay out
                // of the mob.
                if (Reacting(i)) { continue; }
                _walkers[i].Goal = target.Position;
                _walkers[i].Face(target.Position);
                // After the warning period each walker within SurroundRadius plus 0.3 m shoves on
                // its own 1.5 s cooldown, so several nearby walkers can each land a shove.
                if (Time.time >= _chaseWarningUntil && Flat(_walkers[i].Position - target.Position) <= _config.SurroundRadius + ArriveClose && Time.time >= _shoveUntil[i])
                {
                    _shoveUntil[i] = Time.time + ChaseShoveCooldown;
                    ShoveFrom(_walkers[i].Position, target);
                }
            }
        }

        private void Mischief(float deltaTime)
        {
            _spitTimer -= deltaTime;
            _brawlTimer -= deltaTime;

            // A running brawl advances before any new mischief is rolled.
            if (_brawlAggressor >= 0) { TickBrawl(); }
            if (_spitTimer <= 0f)
            {
                _spitTimer = TolobMischiefRules.NextDelay(_config.SpitMinInterval, _config.SpitMaxInterval, UnityEngine.Random.value);
                TrySpit();
            }
            // A new brawl is rolled only when none is running. Its timer is reset even when no
            // pair qualifies.
            if (_brawlAggressor < 0 && _brawlTimer <= 0f)
            {
                _brawlTimer = TolobMischiefRules.NextDelay(_config.BrawlMinInterval, _config.BrawlMaxInterval, UnityEngine.Random.value);
                TryStartBrawl();
            }
        }

        /// <summary>
        /// Marks tolobs that cannot be picked for spitting or brawling: no NPC, reacting, or
        /// already in the brawl.
        /// </summary>
        private bool[] BusyFlags()
        {
            var busy = new bool[_walkers.Length];
            for (var i = 0; i < busy.Length; i++)
            {
                busy[i] = _npcs[i] == null || Reacting(i) || i == _brawlAggressor || i == _brawlVictim;
            }
            return busy;
        }

        private bool TrySpit()
        {
            var weights = new float[_traits.Length];
            for (var i = 0; i < weights.Length; i++) { weights[i] = _traits[i].SpitWeight; }
            // Picks a free tolob with probability weighted by its SpitWeight; a negative index
            // means nobody qualifies.
            var index = TolobRoleRules.PickWeighted(BusyFlags(), weights, UnityEngine.Random.value);
            if (index < 0) { return false; }
            // The spit lands 0.6 to 1.1 m from the spitter, with a random sideways factor between
            // -1 and 1 and the walker's yaw passed along.
            var spot = TolobMischiefRules.SpitSpot(_walkers[index].Position, _walkers[index].Yaw,
                UnityEngine.Random.Range(0.6f, BrawlReach), UnityEngine.Random.Range(-1f, 1f));
            ObserversSpitRpc(index, spot);
            return true;
        }

        private bool TryStartBrawl()
        {
            var positions = new Vector3[_walkers.Length];
            for (var i = 0; i < positions.Length; i++) { positions[i] = _walkers[i].Position; }
            var aggressors = new float[_traits.Length];
            var victims = new float[_traits.Length];
            for (var i = 0; i < aggressors.Length; i++)
            {
                aggressors[i] = TolobRoleRules.AggressorWeight(_traits[i]);
                victims[i] = TolobRoleRules.VictimWeight(_traits[i]);
            }
            // Needs a free aggressor and a free victim within BrawlRange of each other, each
            // picked by its role weight.
            if (!TolobMischiefRules.TryPickBrawlWeighted(positions, BusyFlags(), _config.BrawlRange,
                aggressors, victims, UnityEngine.Random.value, UnityEngine.Random.value,
                out var a, out var b)) { return false; }
            _brawlAggressor = a;
            _brawlVictim = b;
            _brawlStruck = false;
            // The aggressor gets BrawlApproachSeconds to reach the victim. Marking it as reacting
            // for that time keeps wander, chat and schedule from moving it elsewhere.
            _brawlEnd = Time.time + _config.BrawlApproachSeconds;
            _reactUntil[a] = _brawlEnd;
            _walkers[a].Goal = _walkers[b].Position;
            return true;
        }

        private void TickBrawl()
        {
            var a = _brawlAggressor;
            var b = _brawlVictim;
            // The aggressor going down cancels the brawl at any phase.
            if (_npcs[a] == null || _npcs[a].IsDown)
            {
                CancelBrawl();
                return;
            }
            // After the strike the pair stays registered until the flight time ends, which keeps
            // both busy for new mischief.
            if (_brawlStruck)
            {
                if (Time.time >= _brawlEnd) { _brawlAggressor = -1; _brawlVictim = -1; }
                return;
            }
            // Before the strike, a victim that goes down or an approach that overruns its deadline
            // cancels the brawl.
            if (_npcs[b] == null || _npcs[b].IsDown || Time.time >= _brawlEnd) { CancelBrawl(); return; }
            // While winding up the aggressor stands still and waits for _brawlStrikeAt; the hit
            // animation is already playing on clients.
            if (_brawlWinding)
            {
                if (_npcs[b] == null || _npcs[b].IsDown) { CancelBrawl(); return; }
                if (Time.time >= _brawlStrikeAt) { Strike(a, b); }
                return;
            }
            // Each tick retargets the victim's current position, because the victim may be
            // wandering.
            _walkers[a].Goal = _walkers[b].Position;
            if (Flat(_walkers[a].Position - _walkers[b].Position) > BrawlReach) { return; }
            // Within reach the aggressor stops on the spot, faces the victim and stays reacting
            // two seconds past the wind-up.
            _brawlWinding = true;
            _brawlStrikeAt = Time.time + _config.BrawlHitSeconds;
            _walkers[a].Goal = _walkers[a].Position;
            _walkers[a].Face(_walkers[b].Position);
            _reactUntil[a] = Time.time + _config.BrawlHitSeconds + 2f;
            ObserversSneakHitRpc(a);
        }

        private void Strike(int aggressor, int victim)
        {
            _walkers[aggressor].Face(_walkers[victim].Position);
            // The victim is knocked down and stays reacting one second longer than it stays down,
            // with its goal cleared.
            _npcs[victim].ServerKnockDown(_config.BrawlDownSeconds);
            //Жертва кувыркается; хулиган сам драпает и не подставляется.
            _reactUntil[victim] = Time.time + _config.BrawlDownSeconds + 1f;
            _walkers[victim].Goal = null;
            _brawlWinding = false;
            _brawlStruck = true;
            _brawlEnd = Time.time + _config.BrawlFleeSeconds;
            // The aggressor then runs off from the victim until the flight time ends, marked as
            // fleeing so it moves at run speed.
            _fleeing[aggressor] = true;
            _reactUntil[aggressor] = _brawlEnd;
            _walkers[aggressor].Goal = _npcs[aggressor].FleePoint(_walkers[victim].Position);
            Broadcast(true);
        }

        private void CancelBrawl()
        {
            _brawlWinding = false;
            // An aggressor still approaching or winding up is released at once. After a strike the
            // flight keeps running on its own timers.
            if (_brawlAggressor >= 0 && !_brawlStruck)
            {
                _walkers[_brawlAggressor].Goal = null;
                _reactUntil[_brawlAggressor] = 0f;
                _fleeing[_brawlAggressor] = false;
            }
            _brawlAggressor = -1;
            _brawlVictim = -1;
        }

        internal bool TriggerSpitForTests() => TrySpit();
        internal bool TriggerBrawlForTests() => TryStartBrawl();
        internal (int aggressor, int victim) BrawlForTests => (_brawlAggressor, _brawlVictim);
        internal bool IsFleeingForTests(int index) => _fleeing[index];

        private void Leave()
        {
            // In Warning the player already received LostInterest or Shoved, so no leaving hint is
            // sent.
            if (_state != StateWarning)
            {
                ShowIntent(_target >= 0 ? _target : _chaseTarget, "tolobs.intent.leaving");
            }
            _state = StateLeave;
            // The player just left decides, through reputation, how long Idle waits before the
            // next ask.
            _leftTarget = _target;
            _target = -1;
            // Every walker drops goal, reaction, flee, assist and weapon, so all head home,
            // including a tolob that is down.
            for (var i = 0; i < _walkers.Length; i++)
            {
                _walkers[i].Goal = null; _reactUntil[i] = 0f; _fleeing[i] = false;
                _assist[i] = AssistNone; _weapon[i] = TolobWeapon.None;
            }
        }

        private void Surround(Vector3 center)
        {
            for (var i = 0; i < _walkers.Length; i++)
            {
                if (Reacting(i)) { continue; }
                // Slots are spread evenly around the player with a 20 degree offset. With 4
                // walkers, walker 1 stands at 1 × 90 + 20 = 110 degrees, SurroundRadius from the
                // centre.
                var angle = (i * 360f / Mathf.Max(1, _walkers.Length) + 20f) * Mathf.Deg2Rad;
                var wanted = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * _config.SurroundRadius;
                _walkers[i].Goal = wanted;
                // Only a walker already within 0.15 m of its slot turns to face the player; others
                // face where they walk.
                if (Flat(wanted - _walkers[i].Position) < 0.15f) { _walkers[i].Face(center); }
            }
        }

        private void Follow(Vector3 center)
        {
            // The fan is centred on the direction from the player toward the crowd's centroid, so
            // the group trails on the side it already stands. It uses angle 0 when the centroid is
            // on the player.
            var ahead = Centroid() - center;
            ahead.y = 0f;
            var baseAngle = ahead.sqrMagnitude > 0.01f ? Mathf.Atan2(ahead.z, ahead.x) : 0f;
            for (var i = 0; i < _walkers.Length; i++)
            {
                if (Reacting(i)) { continue; }
                // Walkers fan out 0.5 radian apart around that direction. With 3 walkers the
                // offsets are -0.5, 0 and +0.5 radian, at FollowDistance from the player.
                var angle = baseAngle + (i - (_walkers.Length - 1) * 0.5f) * 0.5f;
                var wanted = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * _config.FollowDistance;
                // A walker within 0.8 m of its fan spot holds still, which stops it from jittering
                // as the player moves a little.
                _walkers[i].Goal = Flat(wanted - _walkers[i].Position) > DetourHold ? wanted : _walkers[i].Position;
            }
        }

        /// <summary>
        /// True when any other player who is not spectating stands within FriendDistance of the
        /// given point.
        /// </summary>
        private bool FriendNear(Vector3 position)
        {
            foreach (var connection in ServerManager.Clients.Values)
            {
                if (connection.ClientId == _target || !TryGetAvatar(connection.ClientId, out var avatar) || avatar.IsSpectating) { continue; }
                if (Flat(avatar.Position - position) <= _config.FriendDistance) { return true; }
            }
            return false;
        }

        private void WatchSounds(int index)
        {
            var state = _shownStates[index];
            var activity = _shownActivities[index];
            var weapon = _shownWeapons[index];
            var talking = _shownTalking[index];
            // The first call only starts after a snapshot has arrived, and none of the sounds
            // below play on that frame, so the initial state does not fire sounds; the previous
            // values are still recorded below.
            if (!_soundPrimed)
            {
                _soundPrimed = _walkersReceived;
            }
            else
            {
                // A fall plays its sound at the tolob's feet without cooldown; state value 1 adds
                // a grunt. Otherwise a flee start or a weapon appearing plays one shout.
                if (TolobVoiceRules.FellDown(_soundState[index], state))
                {
                    PlaySound(index, TolobSoundKind.Fall, 0, _tolobs[index].position, true);
                    if (state == 1) { PlaySound(index, TolobSoundKind.Grunt, 0); }
                }
                else if (TolobVoiceRules.StartedFleeing(_soundState[index], state) || (weapon != 0 && _soundWeapon[index] == 0))
                {
                    PlaySound(index, TolobSoundKind.Shout, 0);
                }
                if (TolobVoiceRules.LaughStarted(_soundActivity[index], activity)) { PlaySound(index, TolobSoundKind.Laugh, 0); }
                // A talking start plays a three-syllable murmur.
                if (talking && !_soundTalking[index]) { PlaySound(index, TolobSoundKind.Murmur, 3); }
            }
            // Previous values are stored on every call, including the priming call, so the next
            // frame compares against this one.
            _soundState[index] = state;
            _soundActivity[index] = activity;
            _soundWeapon[index] = weapon;
            _soundTalking[index] = talking;
        }

        private void PlaySound(int index, TolobSoundKind kind, int syllables, Vector3? at = null, bool noCooldown = false)
        {
            // Drops the request when there is no config or the index has no tolob. Spit and
            // sneak-hit RPCs pass indexes from the network.
            if (_config == null || index < 0 || index >= _tolobs.Length || _tolobs[index] == null) { return; }
            var table = _config.Sounds;
            // Fall sounds and calls with noCooldown skip the per-tolob cooldown check.
            if (!noCooldown && kind != TolobSoundKind.Fall && !TolobVoiceRules.IsReady(Time.time, _soundReadyAt[index])) { return; }
            // Sounds without a given position play 1.5 m above the tolob.
            var position = at ?? _tolobs[index].position + Vector3.up * 1.5f;
            var seed = _npcs[index] != null ? _npcs[index].Seed : index;
            // The cooldown starts only when a sound actually played and the call honoured the
            // cooldown.
            if (TolobSounds.Play(kind, position, _traits[index].Role, seed, syllables, table) && !noCooldown)
            {
                _soundReadyAt[index] = Time.time + table.Cooldown;
            }
        }

        internal bool SpitNowForTests() => TrySpit();
        internal void BroadcastNowForTests() => Broadcast(true);
        internal MineRex.Vehicles.Vehicle DanceCarForTests => _danceCar;
        internal bool IsDancingForTests(int index) => _dancing[index];
        internal bool IsLaughingForTests(int index) => _assist[index] == AssistLaugh;
        internal void ScanDanceNowForTests() { _danceScanTimer = 0f; }
        internal void LaughAtForTests(IPlayerAvatar avatar) => StartLaugh(avatar);

        private void Dance(float deltaTime)
        {
            _danceScanTimer -= deltaTime;
            // The car scan runs at most once a second.
            if (_danceScanTimer > 0f) { return; }
            _danceScanTimer = 1f;
            var car = FindDanceCar();
            // Nothing changes while the same car, or no car, stays chosen. A switch to another car
            // stops the old dance before starting the new one.
            if (car == _danceCar) { return; }
            if (_danceCar != null) { StopDance(); }
            if (car != null) { StartDance(car); }
        }

        private Vehicle FindDanceCar()
        {
            Vehicle best = null;
            var bestDistance = _config.DanceRadius;
            foreach (var vehicle in Vehicle.Active)
            {
                // Only a vehicle moving slower than 1 with a CarRadio that is playing qualifies.
                if (vehicle == null || vehicle.ServerSpeed >= 1f
                    || !vehicle.TryGetComponent<CarRadio>(out var radio) || !radio.IsPlaying) { continue; }
                var distance = NearestTolobDistance(vehicle.transform.position);
                // The car closest to any tolob within DanceRadius wins; on a tie the later one in
                // Vehicle.Active wins.
                if (distance <= bestDistance) { best = vehicle; bestDistance = distance; }
            }
            return best;
        }

        private void StartDance(Vehicle car)
        {
            _danceCar = car;
            var center = car.transform.position;
            for (var i = 0; i < _walkers.Length; i++)
            {
                // Each tolob within DanceRadius of the car that is not reacting dances only if a
                // random roll falls below its trait-adjusted dance chance. The others keep their
                // current activity.
                if (Flat(_walkers[i].Position - center) > _config.DanceRadius || Reacting(i)
                    || UnityEngine.Random.value >= TolobReactionRules.DanceChance(_config.DanceChance, _traits[i])) { continue; }
                var spot = TolobReactionRules.RingSpot(center, i, _config.DanceRingMin, _config.DanceRingMax);
                // The ring spot keeps the walker's own height, so dancing does not lift or sink
                // it.
                spot.y = _walkers[i].Position.y;
                _dancing[i] = true;
                // Dancing moves the walker's home to a ring spot facing the car, so the ordinary
                // home-seeking movement brings it there.
                _walkers[i].SetHome(spot, YawTo(spot, center));
                _walkers[i].Goal = null;
                _activity[i] = TolobReactionRules.DanceActivity(UnityEngine.Random.value);
                _squat[i] = false;
                // Dancers stand and are taken off the replan schedule, so Schedule cannot pull
                // them away.
                _replanAt[i] = float.MaxValue;
            }
            Broadcast(true);
        }

        private void StopDance()
        {
            _danceCar = null;
            for (var i = 0; i < _walkers.Length; i++)
            {
                if (!_dancing[i]) { continue; }
                _dancing[i] = false;
                _walkers[i].SetHome(_originHomes[i], _originYaws[i]);
                _activity[i] = 0;
                _squat[i] = true;
                _wanderRadius[i] = WanderRadius;
                // Replans are staggered over up to four seconds, so the former dancers do not all
                // pick new places on the same tick.
                _replanAt[i] = Time.time + UnityEngine.Random.value * 4f;
            }
            Broadcast(true);
        }

        private void WatchFalls()
        {
            foreach (var connection in ServerManager.Clients.Values)
            {
                if (!TryGetAvatar(connection.ClientId, out var avatar)) { continue; }
                var falls = avatar.Falls;
                // A laugh starts only when a known counter changed in a way HasFallen accepts and
                // the crowd-wide laugh cooldown has passed.
                if (_knownFalls.TryGetValue(connection.ClientId, out var known)
                    && TolobReactionRules.HasFallen(known, falls) && Time.time >= _laughCooldownUntil)
                {
                    StartLaugh(avatar);
                }
                // The counter is recorded even during cooldown, so a fall is not laughed at later.
                _knownFalls[connection.ClientId] = falls;
            }
        }

        private void StartLaugh(IPlayerAvatar avatar)
        {
            var count = _walkers.Length;
            var distances = new float[count];
            var busy = new bool[count];
            var chances = new float[count];
            var rolls = new float[count];
            for (var i = 0; i < count; i++)
            {
                distances[i] = Flat(_walkers[i].Position - avatar.Position);
                // Members of the current chat count as free unless they react or dance, so a fall
                // can interrupt a chat.
                busy[i] = ChatBusyIgnoringChat(i);
                chances[i] = TolobReactionRules.LaughChance(_config.LaughChance, _traits[i]);
                rolls[i] = ForcedRollForTests ?? UnityEngine.Random.value;
            }
            // PickLaughers chooses by distance within LaughRadius, free status, trait-adjusted
            // chance and roll, at most Laughers of them.
            var laughers = TolobReactionRules.PickLaughers(distances, busy, chances, rolls, _config.LaughRadius, _config.Laughers);
            if (laughers.Count == 0) { return; }
            _laughCooldownUntil = Time.time + _config.LaughCooldown;
            // Any chat is ended because its members may now be laughing.
            EndChat();
            foreach (var index in laughers)
            {
                _assist[index] = AssistLaugh;
                _reactUntil[index] = Time.time + _config.LaughSeconds;
                // Laughers turn toward the fallen player for LaughSeconds. Broadcast sends
                // activity 15 for a laugher whose IsSitting flag is set.
                _walkers[index].FaceYaw = YawTo(_walkers[index].Position, avatar.Position);
            }
            Broadcast(true);
        }

        /// <summary>
        /// Busy test for laughing: members of the chat pair count as busy only when reacting or
        /// dancing, everyone else as in ChatBusy.
        /// </summary>
        private bool ChatBusyIgnoringChat(int index) =>
            index != _chatA && index != _chatB ? ChatBusy(index) : Reacting(index) || _dancing[index];

        internal int GroupShovesForTests => _groupShoves;
        internal byte AssistForTests(int index) => _assist[index];
        internal void GroupReactForTests(int victim, NpcHit hit) => GroupReact(victim, hit);

        private void GroupReact(int victim, NpcHit hit)
        {
            // Group reactions happen only while idle and only against a known attacker.
            if (_state != StateIdle || hit.AttackerId < 0) { return; }
            var radius = _config.GroupReactRadius;
            var center = _walkers[victim].Position;
            var victimDown = _npcs[victim] != null && _npcs[victim].IsDown;
            var joiners = new List<int>();
            var distances = new float[_walkers.Length];
            var taken = new bool[_walkers.Length];
            for (var i = 0; i < _walkers.Length; i++)
            {
                distances[i] = Flat(_walkers[i].Position - center);
                // The victim and walkers already reacting take no part and are never chosen as
                // helpers.
                taken[i] = i == victim || Reacting(i);
                if (taken[i]) { continue; }
                // A tolob without an NPC uses a base fight-back chance of 0.5.
                // TolobGroupRules.Decide then weighs distance, fight-back chance, cowardice and
                // two rolls.
                var fightBack = TolobRoleRules.FightBackChance(_npcs[i] != null ? _npcs[i].FightBackChance : 0.5f, _traits[i]);
                var reaction = TolobGroupRules.Decide(distances[i], radius, fightBack, _traits[i].Cowardice,
                    ForcedRollForTests ?? UnityEngine.Random.value, ForcedRollForTests ?? UnityEngine.Random.value);
                if (reaction == TolobGroupReaction.Join)
                {
                    joiners.Add(i);
                    taken[i] = true;
                }
                else if (reaction == TolobGroupReaction.Flee)
                {
                    _fleeing[i] = true;
                    _reactUntil[i] = Time.time + 6f;
                    _walkers[i].Goal = _npcs[i] != null ? _npcs[i].FleePoint(hit.AttackerPosition) : hit.AttackerPosition;
                    taken[i] = true;
                }
                else if (!TolobGroupRules.CanHelp(distances[i], radius, _traits[i].Cowardice, _config.HelpCowardiceLimit))
                {
                    // Walkers that neither join nor flee and cannot help stay put, and are marked
                    // taken so they are not chosen as helpers.
                    taken[i] = true;
                }
            }

            // The attack ring is sized by the number of joiners, which fixes the spacing of the
            // slots TickGroup hands out.
            _assistTarget = hit.AttackerId;
            _ringCount = joiners.Count;
            for (var slot = 0; slot < joiners.Count; slot++)
            {
                var index = joiners[slot];
                _assist[index] = AssistAttack;
                // Joiners threaten first: their first shove waits ShoveWarningSeconds, and during
                // that time Broadcast shows activity 16.
                _shoveUntil[index] = Time.time + _config.ShoveWarningSeconds;
                _weapon[index] = PickWeapon(index);
                _ringSlot[index] = slot;
                _reactUntil[index] = Time.time + _config.GroupReactSeconds;
            }
            if (joiners.Count > 0) { ShowIntent(hit.AttackerId, "tolobs.intent.warning"); }

            // A helper is sent only for a victim that is down but not dead. It is picked among
            // walkers not yet taken, by distance.
            if (victimDown && _npcs[victim].Outcome != NpcRules.Outcome.Dead)
            {
                // A negative index means nobody was free to help.
                var helper = TolobGroupRules.PickHelper(distances, taken);
                if (helper >= 0)
                {
                    _assist[helper] = AssistHelp;
                    _assistComrade = victim;
                    _helpFor[helper] = 0f;
                    _reactUntil[helper] = Time.time + _config.GroupReactSeconds;
                    _walkers[helper].Goal = TolobGroupRules.HelpSpot(center, _walkers[helper].Position, 0.9f);
                }
            }
        }

        /// <summary>
        /// Without a props table no weapon is handed out; otherwise the role's weapon comes with
        /// probability WeaponChance.
        /// </summary>
        private TolobWeapon PickWeapon(int index)
        {
            var props = _config.Props;
            if (props == null) { return TolobWeapon.None; }
            return TolobPropsRules.PickWeapon(props.WeaponOf(_traits[index].Role), props.WeaponChance,
                ForcedRollForTests ?? UnityEngine.Random.value);
        }

        /// <summary>
        /// Shove strength multiplier from the walker's weapon, 1 when there is no props table.
        /// </summary>
        private float WeaponShoveScale(int index) =>
            _config.Props != null ? _config.Props.ShoveScale(_weapon[index]) : 1f;

        internal TolobWeapon WeaponForTests(int index) => _weapon[index];

        internal void SetWeaponForTests(int index, TolobWeapon weapon)
        {
            _weapon[index] = weapon;
            Broadcast(true);
        }

        internal TolobProps PropsForTests(int index) => _props[index];

        private void TickGroup(float deltaTime)
        {
            for (var i = 0; i < _walkers.Length; i++)
            {
                // Leaving Idle cancels every assist. Setting the reaction to now makes the expiry
                // check in ServerTick clear the walker in the same tick.
                if (_assist[i] != AssistNone && _state != StateIdle)
                {
                    _assist[i] = AssistNone;
                    _reactUntil[i] = Time.time;
                }
                else if (_assist[i] == AssistAttack)
                {
                    // An attacker whose target lost its avatar stops at once.
                    if (!TryGetAvatar(_assistTarget, out var target))
                    {
                        _reactUntil[i] = Time.time;
                        _assist[i] = AssistNone;
                        continue;
                    }
                    var ring = _config.SurroundRadius + 0.4f;
                    // Attackers hold evenly spaced spots 0.4 m outside SurroundRadius around the
                    // target.
                    _walkers[i].Goal = TolobGroupRules.SurroundSpot(target.Position, _ringSlot[i], _ringCount, ring);
                    // Shoves happen only within half a metre beyond that ring, each attacker on
                    // its own GroupShoveSeconds cooldown.
                    if (Flat(_walkers[i].Position - target.Position) > ring + 0.5f) { continue; }
                    _walkers[i].Face(target.Position);
                    if (Time.time >= _shoveUntil[i])
                    {
                        _shoveUntil[i] = Time.time + _config.GroupShoveSeconds;
                        _groupShoves++;
                        ShoveFrom(_walkers[i].Position, target, WeaponShoveScale(i));
                    }
                }
                else if (_assist[i] == AssistHelp)
                {
                    var comrade = _assistComrade;
                    // The helper gives up once the comrade is no longer down.
                    if (comrade < 0 || _npcs[comrade] == null || !_npcs[comrade].IsDown)
                    {
                        _reactUntil[i] = Time.time;
                        _assist[i] = AssistNone;
                        continue;
                    }
                    // The help spot is 0.9 m from the comrade on the helper's side; time counts
                    // only while the helper is within 0.5 m of it.
                    var spot = TolobGroupRules.HelpSpot(_walkers[comrade].Position, _walkers[i].Position, 0.9f);
                    _walkers[i].Goal = spot;
                    if (Flat(_walkers[i].Position - spot) > 0.5f) { continue; }
                    _walkers[i].Face(_walkers[comrade].Position);
                    _helpFor[i] += deltaTime;
                    // After HelpSeconds of help the comrade is helped up and the helper is
                    // released.
                    if (_helpFor[i] >= _config.HelpSeconds)
                    {
                        _npcs[comrade].ServerHelpUp(_config.HelpedDownSeconds);
                        _reactUntil[i] = Time.time;
                        _assist[i] = AssistNone;
                    }
                }
            }
        }

        internal TolobEncounter? ForcedEncounterForTests { get; set; }
        internal TolobEncounter EncounterForTests => _encounter;
        internal int AskerForTests => _asker;
        internal (int a, int b) ChatPairForTests => (_chatA, _chatB);
        internal void ChatNowForTests() { _chatTimer = 0f; }

        private void ChooseEncounter()
        {
            var busy = new bool[_npcs.Length];
            for (var i = 0; i < busy.Length; i++)
            {
                // Downed or reacting tolobs cannot ask. When none is free the main talker asks
                // regardless.
                busy[i] = (_npcs[i] != null && _npcs[i].IsDown) || Reacting(i);
            }
            var asker = TolobEncounterRules.PickAsker(_traits, busy, UnityEngine.Random.value);
            _asker = asker >= 0 ? asker : _mainTalker;
            var entries = _config.Encounters.Entries;
            var picked = TolobEncounterRules.Pick(entries, _traits[_asker].Role, UnityEngine.Random.value);
            // The encounter kind is picked by the asker's role. A test override wins, and no pick
            // falls back to Smoke.
            _encounter = ForcedEncounterForTests ?? (picked >= 0 ? entries[picked].Kind : TolobEncounter.Smoke);
        }

        private (float agree, float refuse) EncounterChances(TolobEncounter kind)
        {
            // Smoke always uses the base config chances. Other kinds use the first entry of that
            // kind, falling back to the base chances when none matches.
            if (kind == TolobEncounter.Smoke) { return (_config.TalkChance, _config.NoSmokeShoveChance); }
            foreach (var entry in _config.Encounters.Entries)
            {
                if (entry.Kind == kind) { return (entry.AgreeChance, entry.RefuseShoveChance); }
            }
            return (_config.TalkChance, _config.NoSmokeShoveChance);
        }

        /// <summary>
        /// A tolob can chat only when it is at rest, not reacting, not dancing and not in a brawl.
        /// </summary>
        private bool ChatBusy(int index) =>
            !_walkers[index].IsSitting || Reacting(index) || _dancing[index]
            || index == _brawlAggressor || index == _brawlVictim;

        private void Chat(float deltaTime)
        {
            if (_chatA >= 0)
            {
                // A chat ends on its timer or when either partner gets busy, for example by
                // standing up.
                if (Time.time >= _chatUntil || ChatBusy(_chatA) || ChatBusy(_chatB)) { EndChat(); return; }
                // Turns alternate by the time since the chat started. A snapshot goes out only
                // when the speaker changes, so the talking flags cost one reliable send per turn.
                var speaker = TolobEncounterRules.Speaker(Time.time - _chatStart, _config.ChatTurnSeconds) == 0 ? _chatA : _chatB;
                if (speaker != _chatSpeaker)
                {
                    _chatSpeaker = speaker;
                    _chatting[_chatA] = speaker == _chatA;
                    _chatting[_chatB] = speaker == _chatB;
                    Broadcast(true);
                }
                return;
            }

            _chatTimer -= deltaTime;
            if (_chatTimer > 0f) { return; }
            // The next pairing attempt is scheduled before trying, so a failed attempt waits a
            // full interval.
            _chatTimer = UnityEngine.Random.Range(_config.ChatMinInterval, _config.ChatMaxInterval);
            var busy = new bool[_walkers.Length];
            var positions = new Vector3[_walkers.Length];
            for (var i = 0; i < busy.Length; i++)
            {
                busy[i] = ChatBusy(i);
                positions[i] = _walkers[i].Position;
            }
            if (!TolobEncounterRules.TryPickChatPair(positions, _traits, busy, _config.ChatRange,
                UnityEngine.Random.value, out var a, out var b)) { return; }
            _chatA = a;
            _chatB = b;
            // Speaker -1 forces the first turn change on the next tick, which sets the talking
            // flags and broadcasts them.
            _chatSpeaker = -1;
            _chatStart = Time.time;
            _chatUntil = Time.time + UnityEngine.Random.Range(_config.ChatMinSeconds, _config.ChatMaxSeconds);
            // Partners turn to face each other, held until EndChat clears it.
            _walkers[a].FaceYaw = YawTo(positions[a], positions[b]);
            _walkers[b].FaceYaw = YawTo(positions[b], positions[a]);
        }

        private void EndChat()
        {
            if (_chatA < 0) { return; }
            foreach (var index in new[] { _chatA, _chatB })
            {
                _walkers[index].FaceYaw = null;
                _chatting[index] = false;
            }
            _chatA = _chatB = -1;
            _chatSpeaker = -1;
            // The cleared talking flags are sent at once.
            Broadcast(true);
        }

        /// <summary>
        /// Yaw in degrees measured from +Z toward +X. From the origin, a target at (1,0,0) gives 90
        /// and one at (0,0,1) gives 0.
        /// </summary>
        private static float YawTo(Vector3 from, Vector3 to) =>
            Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;

        /// <summary>
        /// Horizontal distance from the point to the closest tolob, or to the crowd object when
        /// there are no tolobs.
        /// </summary>
        private float NearestTolobDistance(Vector3 point)
        {
            var nearest = float.MaxValue;
            foreach (var walker in _walkers) { nearest = Mathf.Min(nearest, Flat(walker.Position - point)); }
            return _walkers.Length > 0 ? nearest : Flat(transform.position - point);
        }

        internal float? HourOverrideForTests { get; set; }
        internal int PartChangesForTests => _statePartChanges;
        internal Vector3 PostForTests(int index) => _walkers[index].Home;
        internal int ActivityForTests(int index) => _activity[index];
        internal void ReplanAllForTests() { _lastPart = null; }

        private float? CurrentHour()
        {
            if (HourOverrideForTests.HasValue) { return HourOverrideForTests; }
            // The clock is looked up once and cached. Without a clock or test override Schedule
            // does nothing.
            if (_clock == null && !ServiceLocator.TryGet<IWorldClock>(out _clock)) { return null; }
            return _clock.Hour;
        }

        private void Schedule()
        {
            var hour = CurrentHour();
            if (_config == null || hour == null) { return; }
            var table = _config.Schedule;
            var part = TolobScheduleRules.PartOf(hour.Value, table.DayStartHour, table.EveningStartHour, table.NightStartHour);
            // On a day-part change the markers are rescanned and every walker's replan is spread
            // over ChangeStaggerSeconds.
            if (_lastPart != part)
            {
                _lastPart = part;
                _statePartChanges++;
                _markers = FindObjectsByType<TolobPlaceMarker>(FindObjectsSortMode.None);
                for (var i = 0; i < _replanAt.Length; i++)
                {
                    _replanAt[i] = Time.time + UnityEngine.Random.value * table.ChangeStaggerSeconds;
                }
            }
            for (var i = 0; i < _walkers.Length; i++)
            {
                // Replans wait until due and skip reacting or dancing walkers; those keep their
                // old time and replan once free.
                if (Time.time >= _replanAt[i] && !Reacting(i) && !_dancing[i]) { Replan(i, part, table); }
            }
        }

        private void Replan(int index, TolobDayPart part, TolobScheduleTable table)
        {
            // The next replan is set first, so a walker that fails to pick a slot still waits a
            // full period.
            _replanAt[index] = Time.time + UnityEngine.Random.Range(table.ReplanMinSeconds, table.ReplanMaxSeconds);
            // Flags indexed by place kind. Camp is always available because it means the scene
            // home; other kinds need a marker from the last scan that still exists.
            var available = new bool[Enum.GetValues(typeof(TolobPlaceKind)).Length];
            available[(int)TolobPlaceKind.Camp] = true;
            foreach (var marker in _markers)
            {
                if (marker != null) { available[(int)marker.Kind] = true; }
            }
            var slotIndex = TolobScheduleRules.PickSlot(table, part, _traits[index], available, UnityEngine.Random.value);
            if (slotIndex < 0) { return; }
            var slot = table.Slots[slotIndex];
            _activity[index] = TolobScheduleRules.PickActivity(slot, UnityEngine.Random.value);
            _squat[index] = slot.Squat;
            var walker = _walkers[index];
            if (slot.Place == TolobPlaceKind.Camp)
            {
                walker.SetHome(_originHomes[index], _originYaws[index]);
                _wanderRadius[index] = WanderRadius;
            }
            else
            {
                var marker = PickMarker(slot.Place, index);
                var center = marker.transform.position;
                var spot = TolobScheduleRules.SpotAround(center, index, marker.Radius);
                walker.SetHome(spot, YawTo(spot, center));
                // Wandering around a marker is limited to the marker's radius, at most the normal
                // 9 m.
                _wanderRadius[index] = Mathf.Min(WanderRadius, marker.Radius);
            }
            // The old goal is dropped so the walker heads to its new home, then rests WanderPause
            // seconds before wandering.
            walker.Goal = null;
            _wanderUntil[index] = Time.time + WanderPause;
            Broadcast(true);
        }

        private TolobPlaceMarker PickMarker(TolobPlaceKind kind, int index)
        {
            var matching = new List<TolobPlaceMarker>();
            foreach (var marker in _markers)
            {
                if (marker != null && marker.Kind == kind) { matching.Add(marker); }
            }
            // Walkers are spread over matching markers by index: with 2 markers, walker 3 goes to
            // marker 3 % 2 = 1.
            return matching[index % matching.Count];
        }

        private Vector3 Centroid()
        {
            var sum = Vector3.zero;
            foreach (var walker in _walkers) { sum += walker.Position; }
            // Mean position of all walkers, or the crowd object's position when there are none.
            return _walkers.Length > 0 ? sum / _walkers.Length : transform.position;
        }

        private bool TryGetAvatar(int clientId, out IPlayerAvatar avatar)
        {
            avatar = null;
            // True only for a non-negative connected client id whose first object has an
            // IPlayerAvatar.
            return clientId >= 0 && ServerManager.Clients.TryGetValue(clientId, out var connection)
                && connection.FirstObject != null && (avatar = connection.FirstObject.GetComponent<IPlayerAvatar>()) != null;
        }

        private void Broadcast(bool reliable = false)
        {
            var positions = new Vector3[_walkers.Length];
            var yaws = new float[_walkers.Length];
            var sitting = new bool[_walkers.Length];
            var states = new byte[_walkers.Length];
            var activities = new byte[_walkers.Length];
            var talking = new bool[_walkers.Length];
            var weapons = new byte[_walkers.Length];

            for (var i = 0; i < _walkers.Length; i++)
            {
                talking[i] = _chatting[i];
                weapons[i] = (byte)_weapon[i];
                positions[i] = _walkers[i].Position;
                yaws[i] = _walkers[i].Yaw;
                // A laugher whose IsSitting flag is set shows activity 15 instead of its schedule
                // activity.
                var holding = _assist[i] == AssistLaugh && _walkers[i].IsSitting;
                // The schedule activity and squatting are shown only for an idle walker at rest;
                // moving or reacting walkers send activity 0 and stand.
                var idle = _walkers[i].IsSitting && !Reacting(i);
                sitting[i] = idle && _squat[i];
                activities[i] = holding ? (byte)15
                    : idle ? (byte)_activity[i] : (byte)0;
                // In the warning state, in a chase's warning period, or for an attacker still
                // waiting to shove, every walker that is not down shows activity 16 and stands.
                if (_state == StateWarning || (_state == StateChase && Time.time < _chaseWarningUntil) || (_assist[i] == AssistAttack && Time.time < _shoveUntil[i]))
                {
                    if (_npcs[i] == null || !_npcs[i].IsDown) { activities[i] = 16; sitting[i] = false; }
                }
                // A downed NPC reports its own shown state, a fleeing one 3, everything else 0.
                states[i] = _npcs[i] == null ? (byte)0
                    : _npcs[i].IsDown ? _npcs[i].ShownState
                    : _fleeing[i] ? (byte)3 : (byte)0;
            }
            // Each snapshot gets the next revision so clients can drop older ones that arrive late
            // over the unreliable channel.
            var revision = _walkersRevision + 1;
            _walkersRevision = revision;
            // The trailing channel argument picks reliable or unreliable delivery for this call.
            ObserversWalkersRpc(revision, positions, yaws, sitting, states, activities, talking, weapons,
                reliable ? Channel.Reliable : Channel.Unreliable);
        }

        /// <summary>
        /// Horizontal length ignoring height: (3, 10, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 offset) => new Vector2(offset.x, offset.z).magnitude;

        private void SendEncounterOutcome(SmokeOutcome outcome)
        {
            if (ServerManager.Clients.TryGetValue(_target, out var connection))
            {
                TargetOutcomeRpc(connection, (byte)outcome, (byte)_encounter, (sbyte)_reputation.Shown(_target));
            }
        }

        private void ShowIntent(int id, string key)
        {
            if (ServerManager.Clients.TryGetValue(id, out var connection))
            {
                // A warning hint stays up as long as the warning period; other hints use
                // IntentHintSeconds.
                TargetIntentRpc(connection, key, key == "tolobs.intent.warning"
                        ? _config.ShoveWarningSeconds : _config.IntentHintSeconds);
            }
        }

        /// <summary>
        /// Shows an intent hint to one player and clears any ask countdown.
        /// </summary>
        [TargetRpc]
        private void TargetIntentRpc(NetworkConnection connection, string key, float seconds)
        {
            LocalAskLeft = 0f;
            _localAskUntil = 0f;
            _localIntentKey = key;
            _localIntentUntil = Time.time + seconds;
        }

        /// <summary>
        /// BufferLast makes the server keep the latest snapshot for players who join later.
        /// </summary>
        [ObserversRpc(BufferLast = true)]
        private void ObserversWalkersRpc(uint revision, Vector3[] positions, float[] yaws,
            bool[] sitting, byte[] states, byte[] activities, bool[] talking, byte[] weapons, Channel channel = Channel.Unreliable)
        {
            // Snapshots older than or equal to the last accepted one are dropped.
            if (_walkersReceived && !IsNewerSnapshot(revision, _receivedWalkersRevision)) { return; }
            _receivedWalkersRevision = revision;
            _walkersReceived = true;

            // Only indexes present both in the snapshot and locally are applied. Missing weapon,
            // talking, activity and state entries default to zero or false.
            var count = Mathf.Min(positions.Length, _shownPositions.Length);
            for (var i = 0; i < count; i++)
            {
                _shownWeapons[i] = i < weapons.Length ? weapons[i] : (byte)0;
                if (_props[i] != null) { _props[i].SetWeapon((TolobWeapon)_shownWeapons[i]); }
                _shownTalking[i] = i < talking.Length && talking[i];
                _shownActivities[i] = i < activities.Length ? activities[i] : (byte)0;
                _shownPositions[i] = positions[i];
                _shownYaws[i] = yaws[i];
                _shownSitting[i] = sitting[i];
                _shownStates[i] = i < states.Length ? states[i] : (byte)0;
            }
        }

        [ObserversRpc]
        private void ObserversSpitRpc(int index, Vector3 spot)
        {
            // The index comes over the network and is range-checked before use.
            if (index < 0 || index >= _tolobs.Length || _tolobs[index] == null) { return; }
            var tolob = _tolobs[index];
            if (tolob.TryGetComponent<TolobAnimator>(out var animator)) { animator.PlaySpit(); }
            var mouth = MouthOf(tolob, _shownSitting[index]);
            SpitMark.Spawn(mouth, spot, _shownSitting[index] ? 0.67f : 0.57f);
            PlaySound(index, TolobSoundKind.Spit, 0, mouth);
        }

        //Кость рта: Socket_Mouth; без кости — прикидка по позе.
        private static Vector3 MouthOf(Transform tolob, bool sitting)
        {
            // Searches inactive children too, so a hidden mouth bone still gives the spit origin.
            foreach (var bone in tolob.GetComponentsInChildren<Transform>(true))
            {
                if (bone.name == "Socket_Mouth") { return bone.position; }
            }
            return tolob.position + Vector3.up * (sitting ? 1.0f : 1.55f);
        }

        [ObserversRpc]
        private void ObserversSneakHitRpc(int index)
        {
            if (index >= 0 && index < _tolobs.Length && _tolobs[index] != null
                && _tolobs[index].TryGetComponent<TolobAnimator>(out var animator))
            {
                animator.PlaySneakHit();
                PlaySound(index, TolobSoundKind.Hit, 0, _tolobs[index].position + Vector3.up * 1.2f, true);
            }
        }

        [ObserversRpc]
        private void ObserversTalkRpc(int asker, byte encounter)
        {
            // The talking window lasts AskSeconds, or 6 seconds without a config.
            _talkUntil = Time.time + (_config != null ? _config.AskSeconds : 6f);
            // An out-of-range asker falls back to the main talker, so the label and sound still
            // come from one tolob.
            _shownAsker = asker >= 0 && asker < _tolobs.Length ? asker : _mainTalker;
            var label = _tolobs.Length > 0 && _tolobs[_shownAsker] != null
                ? _tolobs[_shownAsker].GetComponentInChildren<TMPro.TMP_Text>(true) : null;
            var line = Loc.T(TolobEncounterRules.LineKey((TolobEncounter)encounter));
            if (label != null) { label.text = line; }
            // The voice length follows the localised line's character count.
            PlaySound(_shownAsker, TolobSoundKind.Ask, TolobVoiceRules.SyllablesFor(line.Length));
        }

        /// <summary>
        /// Starts the local ask countdown and clears any intent hint.
        /// </summary>
        [TargetRpc]
        private void TargetAskRpc(NetworkConnection connection, float seconds, byte encounter)
        {
            _localIntentUntil = 0f;
            _localAskUntil = Time.time + seconds;
            LocalAskLeft = seconds;
            LocalEncounter = (TolobEncounter)encounter;
        }

        [TargetRpc]
        private void TargetOutcomeRpc(NetworkConnection connection, byte outcome, byte encounter, sbyte reputation)
        {
            // The outcome ends any hint, countdown and talking window, stores the shown
            // reputation, then notifies LocalOutcome listeners.
            _localIntentUntil = 0f;
            LocalReputation = reputation;
            LocalAskLeft = 0f;
            _localAskUntil = 0f;
            _talkUntil = 0f;
            LocalEncounter = (TolobEncounter)encounter;
            LocalOutcome?.Invoke((SmokeOutcome)outcome);
        }
    }
}
