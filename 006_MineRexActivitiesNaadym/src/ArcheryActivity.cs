/*
 * Runs a networked archery round. On the server it gives each participant a lane and a stock of
 * arrows, and rolls one shared wind along the first target's right axis. It then checks each shot
 * request, scores it by sampling the flight against the lane's target plane, and broadcasts the
 * result. Every client replays each broadcast arrow by evaluating the same closed-form trajectory
 * every frame, and keeps the local player's arrow count and total for the HUD. ServerStart must
 * run before shots count, because ServerTick and ServerShootRpc ignore everything while the
 * context is null, and ServerStop nulls it again.
 */
using System.Collections.Generic;
using MineRex.Networking;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Стрельба из лука: у каждого участника своя дорожка и свой запас стрел. Ветер
    /// общий для всех. Прицел — направление взгляда; зажатая кнопка — натяжение:
    /// скорость стрелы зависит от выдержки.
    ///
    /// Полёт считается по формуле (<see cref="ArcheryBallistics"/>): на сервере — для
    /// попадания, на клиентах — для отрисовки стрелы. Очки — только на сервере.
    /// </summary>
    public sealed class ArcheryActivity : NetworkBehaviour, IActivity
    {
        public const string ActivityId = "naadym.archery";
        /// <summary>
        /// Arrows start this far above the avatar position.
        /// </summary>
        private const float EyeHeight = 1.5f;
        /// <summary>
        /// Client-side arrow objects are destroyed this many seconds after they appear, whether or
        /// not they hit.
        /// </summary>
        private const float ArrowLife = 8f;
        /// <summary>
        /// ServerTick waits this many seconds after AllShot first becomes true before it finishes
        /// the activity.
        /// </summary>
        private const float FinishDelay = 3f;

        /// <summary>Мишени по дорожкам (центр диска, +Z — к стрелку); порядок — как точки арены у ActivityRunner</summary>
        [Tooltip("Мишени по дорожкам (центр диска, +Z — к стрелку); порядок — как точки арены у ActivityRunner")]
        [SerializeField] private Transform[] _targets = new Transform[0];
        [SerializeField] private NaadymConfig _config;
        [SerializeField] private Material _arrowMaterial;

        /// <summary>Ветер на арене — тянет любую стрелу, одинаковый для всех</summary>
        public readonly SyncVar<Vector3> _wind = new SyncVar<Vector3>();

        /// <summary>
        /// Lane index per client id, taken from participant order with wrap-around.
        /// </summary>
        private readonly Dictionary<int, int> _lane = new Dictionary<int, int>();
        /// <summary>
        /// Remaining arrows per client; this is also the set AllShot waits on, so leavers drop out
        /// of it.
        /// </summary>
        private readonly Dictionary<int, int> _arrowsLeft = new Dictionary<int, int>();
        /// <summary>
        /// Value of _elapsed at which each client may shoot again; there is no entry before a
        /// client's first shot.
        /// </summary>
        private readonly Dictionary<int, float> _nextShot = new Dictionary<int, float>();
        /// <summary>
        /// Running score per client; the full total, not the change, is written to context.Scores
        /// after each shot.
        /// </summary>
        private readonly Dictionary<int, int> _total = new Dictionary<int, int>();
        /// <summary>
        /// Negative means the finish is not yet scheduled.
        /// </summary>
        private float _finishAt = -1f;
        private ActivityContext _context;
        private NetworkObject _networkObject;

        public string Id => ActivityId;
        public Vector3 Wind => _wind.Value;
        public NaadymConfig Config => _config;

        /// <summary>Сеть поднялась — можно собирать HUD</summary>
        public bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        internal IReadOnlyList<Transform> Targets => _targets;

        // Локальный игрок (для HUD)
        public int LocalArrowsLeft { get; private set; }
        /// <summary>
        /// Like LocalArrowsLeft, this is changed only by the observer RPCs, never read back from
        /// the server tables.
        /// </summary>
        public int LocalTotal { get; private set; }

        /// <summary>Выстрел (стрелок, очки) — для HUD</summary>
        public event System.Action<int, int> Shot;

        public override void Awake()
        {
            _networkObject = GetComponent<NetworkObject>();
            // It only logs; the component stays enabled.
            if (_config == null || _targets.Length == 0)
                Debug.LogError("[Activity] " + name + ": у стрельбы не заданы конфиг или мишени.", this);
        }

        // === Сервер ===

        public void ServerStart(ActivityContext context)
        {
            _context = context;
            // Clearing every table lets the same component run repeated rounds without stale
            // entries from earlier participants.
            _lane.Clear();
            _arrowsLeft.Clear();
            _nextShot.Clear();
            _total.Clear();
            for (int i = 0; i < context.Participants.Count; i++)
            {
                int clientId = context.Participants[i];
                // Max(1, ...) avoids modulo by zero. Example: 5 participants and 2 targets give
                // lanes 0, 1, 0, 1, 0.
                _lane[clientId] = i % Mathf.Max(1, _targets.Length);
                _arrowsLeft[clientId] = _config.Arrows;
                _total[clientId] = 0;
            }
            Vector3 axis = _targets.Length > 0 ? _targets[0].right : Vector3.right;
            // The random factor lies in [-MaxWind, MaxWind], so a negative roll blows along the
            // opposite direction of the same axis.
            _wind.Value = axis * Random.Range(-_config.MaxWind, _config.MaxWind);
            _elapsed = 0f;
            _finishAt = -1f;
            // Every client starts with the full arrow count and a zero total.
            ObserversResetRpc(_config.Arrows);
        }

        private float _elapsed;

        public void ServerTick(float deltaTime)
        {
            if (_context == null)
                return;
            // Cooldowns and the finish time use this round clock, not Time.time.
            _elapsed += deltaTime;
            if (_finishAt < 0f && AllShot())
                _finishAt = _elapsed + FinishDelay;
            if (_finishAt >= 0f && _elapsed >= _finishAt)
                _context.Finish(ActivityStopReason.Finished);
        }

        public void ServerParticipantLeft(int clientId)
        {
            // A leaver with unused arrows no longer holds the round open; their lane and total
            // entries stay.
            _arrowsLeft.Remove(clientId);
        }

        public void ServerStop(ActivityStopReason reason)
        {
            _context = null;
        }

        private bool AllShot()
        {
            foreach (var pair in _arrowsLeft)
                if (pair.Value > 0)
                    return false;
            // An empty table gives false, so a round whose participants have all left does not
            // finish through this path.
            return _arrowsLeft.Count > 0;
        }

        // === RPC ===

        /// <summary>Клиент → сервер: выстрел направлением взгляда и выдержкой</summary>
        public void RequestShoot(Vector3 direction, float drawSeconds)
        {
            ServerShootRpc(direction, drawSeconds);
        }

        /// <summary>
        /// RequireOwnership = false lets any client call this on the shared object; the caller
        /// connection identifies the shooter.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerShootRpc(Vector3 direction, float drawSeconds, NetworkConnection caller = null)
        {
            if (caller == null || _context == null)
                return;
            // Non-participants have no entry and are rejected here, as are players with no arrows.
            if (!_arrowsLeft.TryGetValue(caller.ClientId, out int left) || left <= 0)
                return;
            // A near-zero vector cannot be normalized into an aim direction.
            if (direction.sqrMagnitude < 0.01f)
                return;
            if (!_context.TryGetAvatar(caller.ClientId, out IPlayerAvatar avatar))
                return;
            if (_nextShot.TryGetValue(caller.ClientId, out float ready) && _elapsed < ready)
                return;
            // The arrow is spent before the flight is evaluated, so a miss still costs one.
            _nextShot[caller.ClientId] = _elapsed + _config.ShotCooldown;
            _arrowsLeft[caller.ClientId] = left - 1;

            Vector3 start = avatar.Position + Vector3.up * EyeHeight;
            // Draw time is clamped to 0..5 s; Speed then maps MinDraw..FullDraw onto
            // MinSpeed..MaxSpeed.
            Vector3 velocity = direction.normalized * ArcheryBallistics.Speed(Mathf.Clamp(drawSeconds, 0f, 5f), _config);

            Transform target = _targets[_lane[caller.ClientId]];
            int points = 0;
            // Flight time clients animate for a miss, so the arrow keeps flying instead of
            // stopping at the plane.
            float flight = 4f;
            // Only crossings from the front side of target.forward count, and the search stops
            // once the arrow drops 3 m below the target centre.
            if (ArcheryBallistics.HitPlane(start, velocity, _wind.Value, target.position, target.forward,
                target.position.y - 3f, out float time, out Vector3 hitPoint))
            {
                // Example: TargetRadius 0.5 gives rings 0.05 wide; a hit 0.12 m from the centre
                // floors 2.4 to 2, giving 8 points.
                points = ArcheryBallistics.Points(Vector3.Distance(hitPoint, target.position), _config.TargetRadius);
                // A plane crossing outside the disc scores 0 and keeps the 4 s flight, so the
                // arrow flies past the target.
                if (points > 0)
                    flight = time;
            }
            _total[caller.ClientId] += points;
            _context.Scores.Set(caller.ClientId, _total[caller.ClientId]);

            // Clients get start, velocity and flight and rebuild the path with their own copy of
            // the synced wind.
            ObserversArrowRpc(caller.ClientId, start, velocity, flight, points);
        }

        [ObserversRpc]
        private void ObserversResetRpc(int arrows)
        {
            LocalArrowsLeft = arrows;
            LocalTotal = 0;
        }

        [ObserversRpc]
        private void ObserversArrowRpc(int shooter, Vector3 start, Vector3 velocity, float flight, int points)
        {
            // Only the shooter's own client lowers its mirror; Max(0) keeps it from going
            // negative.
            if (IsClientInitialized && ClientManager.Connection != null && shooter == ClientManager.Connection.ClientId)
            {
                LocalArrowsLeft = Mathf.Max(0, LocalArrowsLeft - 1);
                LocalTotal += points;
            }
            // The arrow is visual only; its collider is destroyed so physics ignores it.
            GameObject arrow = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            arrow.name = "Arrow";
            Destroy(arrow.GetComponent<Collider>());
            // Unity's cylinder primitive is 2 units tall and 1 wide, so this gives an arrow about
            // 0.8 m long and 0.04 m thick.
            arrow.transform.localScale = new Vector3(0.04f, 0.4f, 0.04f); // цилиндр меряется по Y
            if (_arrowMaterial != null)
                arrow.GetComponent<Renderer>().sharedMaterial = _arrowMaterial;
            // The spawn time is this client's Time.time, so each client animates from when the RPC
            // arrives.
            _arrows.Add((arrow, start, velocity, Time.time, flight));
            // Raised on every client for every shooter; listeners filter by shooter id.
            Shot?.Invoke(shooter, points);
        }

        // === Стрелы ===

        private readonly List<(GameObject go, Vector3 start, Vector3 velocity, float spawn, float flight)> _arrows
            = new List<(GameObject, Vector3, Vector3, float, float)>();

        private void Update()
        {
            // Iterating backwards lets RemoveAt run without skipping entries.
            for (int i = _arrows.Count - 1; i >= 0; i--)
            {
                var (go, start, velocity, spawn, flight) = _arrows[i];
                float life = Time.time - spawn;
                if (go == null || life > ArrowLife)
                {
                    if (go != null)
                        Destroy(go);
                    _arrows.RemoveAt(i);
                    continue;
                }
                // Clamping to flight freezes a scoring arrow at its hit point.
                float t = Mathf.Min(life, flight);
                Vector3 position = ArcheryBallistics.PositionAt(start, velocity, _wind.Value, t);
                // A point 0.02 s ahead approximates the direction of travel.
                Vector3 ahead = ArcheryBallistics.PositionAt(start, velocity, _wind.Value, t + 0.02f);
                Vector3 dir = ahead - position;
                go.transform.position = position;
                // LookRotation points Z along travel, and the extra 90° about X tips the
                // cylinder's long Y axis onto that direction.
                if (dir.sqrMagnitude > 0.0001f)
                    go.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(90f, 0f, 0f);
            }
        }

        private void OnDestroy()
        {
            // Arrow objects are not children of this component's object, so they are destroyed
            // explicitly.
            foreach (var (go, _, _, _, _) in _arrows)
                if (go != null)
                    Destroy(go);
        }
    }
}
