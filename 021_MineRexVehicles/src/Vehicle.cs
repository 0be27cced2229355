/*
 * Runs a networked car with numbered seats, where seat 0 is the driver. The server alone writes
 * the seat list `_occupants`, and every client reacts to it: `RefreshLocal` seats the local player
 * and `LateUpdate` attaches other players' avatars to their seats. Whoever `HasAuthority` drives
 * the rigidbody in `Simulate`. That is the owning driver, or the server while there is no owner,
 * and ownership moves through `GiveOwnership` on entering seat 0 and `ReleaseToServer` on leaving.
 * On the server, each physics tick first measures speed for hit checks, then updates drift
 * scoring, then sets engine-sound states. All three use position deltas, and the results reach
 * clients through SyncVars. Simulation raycasts a spring under each wheel, then applies tire
 * forces at the contact points at centre-of-mass height, and finally checks for a flipped car.
 */
using System.Collections.Generic;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Networking;
using MineRex.UiKit;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MineRex.Vehicles
{
    /// <summary>
    /// Машина с местами: водитель и пассажиры. Водитель владеет сетевым объектом и ведёт
    /// машину у себя; без водителя её ведёт сервер. Посадку, наезды и дрифт считает сервер.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class Vehicle : NetworkBehaviour, IInteractable, IInteractionFeedback
    {
        /// <summary>
        /// Registry of every vehicle instance. It is added to in Awake, removed from in OnDestroy
        /// and read through `Active`.
        /// </summary>
        private static readonly List<Vehicle> ActiveList = new List<Vehicle>();

        /// <summary>
        /// Sentinel for "nobody". It marks a free slot in `_occupants`, an unset `_localSeat` or
        /// `_driftDriver`, and `FindSeatFor` returns it when every seat is taken.
        /// </summary>
        public const int NoOne = -1;

        [SerializeField] private VehicleConfig _config;

        [Tooltip("Места: 0 — водитель, дальше — пассажиры")]
        [SerializeField] private Transform[] _seats = new Transform[0];

        [Tooltip("Куда выходит сидящий на месте с тем же номером")]
        [SerializeField] private Transform[] _exits = new Transform[0];

        [Tooltip("Точки подвески — углы кузова снизу")]
        [SerializeField] private Transform[] _wheels = new Transform[0];

        [Tooltip("Ключ названия машины (для подсказки «E — сесть в …»)")]
        [SerializeField] private string _nameKey = "vehicle.priora";

        [Tooltip("Габарит кузова для наездов (половины размеров, м)")]
        [SerializeField] private Vector3 _hitHalfExtents = new Vector3(0.95f, 0.6f, 2.3f);

        [Tooltip("Центр масс ниже середины — машина не кувыркается на поворотах")]
        [SerializeField] private Vector3 _centerOfMass = new Vector3(0f, 0.3f, 0f);

        /// <summary>Client ID сидящих по местам; -1 — место свободно. Лист идентичен у всех.</summary>
        public readonly SyncList<int> _occupants = new SyncList<int>();

        /// <summary>Чужие сидящие по местам, уже пристёгнутые к месту у себя.</summary>
        private readonly ISeatOccupant[] _remoteOccupants = new ISeatOccupant[8];

        /// <summary>Кого закрепили за местом — заводим однократно.</summary>
        private readonly int[] _remoteIds = new int[8];

        /// <summary>Нагрузка от перевозимого груза в килограммах; сервер задаёт через ServerSetExtraLoad.</summary>
        public readonly SyncVar<float> _extraLoad = new SyncVar<float>();
        /// <summary>
        /// Time.time of the last impulse given to each receiver, checked against HitCooldown so one
        /// body is not hit every tick while it overlaps.
        /// </summary>
        private readonly Dictionary<IImpactReceiver, float> _lastHit = new Dictionary<IImpactReceiver, float>();
        /// <summary>
        /// Fixed buffer for OverlapBoxNonAlloc; at most 16 colliders are examined per tick.
        /// </summary>
        private readonly Collider[] _overlap = new Collider[16];
        /// <summary>
        /// Fixed buffer for the suspension raycast; at most 16 hits per wheel are compared.
        /// </summary>
        private readonly RaycastHit[] _suspensionHits = new RaycastHit[16];
        /// <summary>
        /// Spring compression from the previous tick, per wheel. It gives the compression velocity
        /// used for damping and is zeroed when the wheel leaves the ground.
        /// </summary>
        private float[] _lastCompression = System.Array.Empty<float>();
        /// <summary>
        /// True for wheels with positive local z. Front wheels take the steered heading and no
        /// drive or handbrake force.
        /// </summary>
        private bool[] _isFront = System.Array.Empty<bool>();

        // Наземное состояние колёс из собственной проверки подвески
        private bool[] _touching = System.Array.Empty<bool>();
        /// <summary>
        /// World contact point per wheel, meaningful only where `_touching` is true for the same
        /// tick.
        /// </summary>
        private Vector3[] _contact = System.Array.Empty<Vector3>();

        /// <summary>Угол колёс для всех, посчитанный водителем и раздаётся по сети.</summary>
        public readonly SyncVar<float> _visualSteer = new SyncVar<float>();

        /// <summary>Скорость для чужого звука, раздаёт сервер.</summary>
        public readonly SyncVar<float> _engineSpeed = new SyncVar<float>();

        /// <summary>Состояния звука двигателя решает сервер по смещению машины между замерами.</summary>
        public readonly SyncVar<bool> _driftSound = new SyncVar<bool>();
        /// <summary>
        /// Server-decided sound flags. They are reset when the driver changes or on the first
        /// sample.
        /// </summary>
        public readonly SyncVar<bool> _firstGearSound = new SyncVar<bool>();
        /// <summary>
        /// Counter bumped once per detected upshift; listeners react to a change in the number
        /// rather than to a flag.
        /// </summary>
        public readonly SyncVar<uint> _gearShiftSequence = new SyncVar<uint>();

        /// <summary>
        /// Driver at the previous sound sample. A different driver means the next sample resets the
        /// sound states instead of evaluating them.
        /// </summary>
        private int _soundDriver = -1;
        private Rigidbody _body;
        private NetworkObject _networkObject;
        /// <summary>
        /// Current front-wheel angle in degrees, moved toward a target by CarMath.SteerStep. The
        /// authority side sends it out as `_visualSteer`.
        /// </summary>
        private float _steer;
        /// <summary>
        /// Seconds left in the counter-steer assist window. While it is above zero, yaw torque is
        /// added and rear grip is raised.
        /// </summary>
        private float _driftRecoveryRemaining;
        /// <summary>
        /// Countdown to the next `_visualSteer` send, reloaded with EngineSpeedInterval.
        /// </summary>
        private float _visualSendTimer;
        /// <summary>
        /// Accumulates fixed steps until EngineSpeedInterval has passed, so sound states are
        /// computed about ten times a second.
        /// </summary>
        private float _enginePublishTimer;
        private Vector3 _soundPreviousPosition;
        private float _soundPreviousForwardSpeed;
        private bool _soundHasPrevious;
        /// <summary>
        /// Set when the car is at or below FirstGearStartSpeed. It is cleared once the first-gear
        /// sound turns on, so another slow-down is needed to set it again.
        /// </summary>
        private bool _firstGearArmed;
        /// <summary>
        /// The local player's seat occupant while seated here; null when this client has no seat.
        /// </summary>
        private ISeatOccupant _local;
        /// <summary>
        /// Seat this client sits in according to `_occupants`, or NoOne.
        /// </summary>
        private int _localSeat = -1;
        /// <summary>
        /// Seconds the car has been continuously on its side or roof and almost still.
        /// </summary>
        private float _flippedFor;
        /// <summary>
        /// Countdown to the server's next seat check; it can go negative by one frame, and that
        /// overshoot is counted in the speed estimate.
        /// </summary>
        private float _cleanupTimer;
        /// <summary>
        /// Consecutive failed distance checks per seat. It covers the first 8 seats only, and a
        /// single good check resets it.
        /// </summary>
        private readonly int[] _leashStrikes = new int[8];

        private const float CleanupInterval = 0.5f;
        /// <summary>
        /// Base distance in metres an occupant may be from their seat before a strike.
        /// </summary>
        private const float SeatLeash = 4f;
        /// <summary>
        /// Leash growth: the distance the car covers in this many seconds is added to SeatLeash.
        /// Example: at 10 m/s the leash is 4 + 10 × 0.8 = 12 m.
        /// </summary>
        private const float LeashSecondsOfTravel = 0.8f;
        /// <summary>
        /// With checks every CleanupInterval, four strikes in a row means about 2 s away from the
        /// seat before it is freed.
        /// </summary>
        private const int LeashStrikes = 4;
        /// <summary>
        /// Minimum seconds between two hits on the same receiver. RecoverIfFlipped also compares
        /// speed against this value.
        /// </summary>
        private const float HitCooldown = 1.5f;
        /// <summary>
        /// Period for both the engine-speed publish on the server and the steer-angle send on the
        /// authority side.
        /// </summary>
        private const float EngineSpeedInterval = 0.1f;
        /// <summary>
        /// When true and nobody drives, Simulate starts with the handbrake released instead of
        /// applied.
        /// </summary>
        private bool _externallyPulled;
        /// <summary>
        /// Body position at the last seat check. Together with the elapsed time it gives
        /// `_cleanupSpeed`, which also widens the exit-position tolerance in ServerExitRpc.
        /// </summary>
        private Vector3 _cleanupLastPosition;
        private float _cleanupSpeed;
        /// <summary>Машину тащит что-то извне; пока так и водителя нет, ручник отпущен.</summary>
        [Server]
        public void ServerSetExternalPull(bool active)
        {
            // Computed only at the moment of the call. A later driver does not recompute it, but a
            // seated local driver's own brake input replaces the default in Simulate, and
            // ServerResetTo clears it.
            _externallyPulled = active && !Owner.IsValid && OccupantOf(0) == NoOne;
        }

        /// <summary>
        /// Position from the previous fixed tick, used for ServerSpeed and hit impulses.
        /// ServerResetTo clears `_serverHasLast` so a teleport does not produce a speed spike.
        /// </summary>
        private Vector3 _serverLastPosition;
        private bool _serverHasLast;

        /// <summary>
        /// False when there is no NetworkObject or it is not spawned; the car then counts as
        /// offline and HasAuthority is true.
        /// </summary>
        public bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        public static IReadOnlyList<Vehicle> Active => ActiveList;

        /// <summary>
        /// Exactly one side simulates the body: an unspawned car itself, the owning client, or the
        /// server while no client owns it.
        /// </summary>
        public bool HasAuthority => !IsNetworkSpawned || IsOwner || (IsServerInitialized && !Owner.IsValid);

        public int SeatCount => _seats.Length;
        public IReadOnlyList<Transform> Seats => _seats;

        public VehicleConfig Config => _config;

        /// <summary>
        /// Guards the index, so out-of-range seats and a list not yet filled by OnStartServer read
        /// as NoOne.
        /// </summary>
        public int OccupantOf(int seat) => seat >= 0 && seat < _occupants.Count ? _occupants[seat] : NoOne;
        public int LocalSeat => _localSeat;

        /// <summary>Ход при езде вперёд, м/с — отрицательный на задней передаче.</summary>
        public float ForwardSpeed
            => _body != null ? Vector3.Dot(_body.linearVelocity, transform.forward) : 0f;

        /// <summary>Ход, каким его видит сервер: по смещению позиции между физическими тиками, м/с.</summary>
        public float ServerSpeed { get; private set; }

        /// <summary>
        /// The local driver hears its own physics speed without network delay. Everyone else uses
        /// the value the server publishes.
        /// </summary>
        public float EngineSpeed
            => LocalSeat == 0 ? Mathf.Abs(ForwardSpeed) : _engineSpeed.Value;

        public bool HasDriver => OccupantOf(0) != NoOne;
        public bool DriftSoundActive => _driftSound.Value;
        public bool FirstGearSoundActive => _firstGearSound.Value;
        public uint GearShiftSequence => _gearShiftSequence.Value;

        public float ExtraLoad => _extraLoad.Value;
        /// <summary>
        /// Negative loads are clamped to zero; Simulate only adds weight when the value is above
        /// zero.
        /// </summary>
        public void ServerSetExtraLoad(float kilograms) => _extraLoad.Value = Mathf.Max(0f, kilograms);

        /// <summary>Угол передних колёс в градусах: свои считает сам,
        /// чужие берёт, что раздал владелец.</summary>
        public float SteerAngle => HasAuthority ? _steer : _visualSteer.Value;

        /// <summary>Скорость вбок в м/с.</summary>
        public float SlipSpeed
            => _body != null ? Vector3.Dot(_body.linearVelocity, transform.right) : 0f;

        /// <summary>Угол между ходом и носом кузова в градусах; 0 почти без скорости (меньше 2 м/с).</summary>
        public float SlipAngle
        {
            // Measured in the horizontal plane and unsigned, 0–180°. Example: velocity (3, 0, 0)
            // with the nose along +z gives 90°.
            get
            {
                if (_body == null) return 0f;
                var flat = new Vector3(_body.linearVelocity.x, 0f, _body.linearVelocity.z);
                var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                // Below 2 m/s of horizontal speed the direction is noise, so the angle is reported
                // as 0. A nose pointing almost straight up has no horizontal heading, which also
                // gives 0.
                return flat.magnitude < 2f || forward.sqrMagnitude < 1e-4f ? 0f : Vector3.Angle(flat, forward);
            }
        }

        /// <summary>
        /// When set, Simulate uses this drive input and HandbrakeOverrideForTests instead of the
        /// seated driver's input.
        /// </summary>
        internal Vector2? DriveOverrideForTests { get; set; }
        internal bool HandbrakeOverrideForTests { get; set; }

        public readonly SyncVar<int> _driftPoints = new SyncVar<int>();
        /// <summary>
        /// Multiplier starts at 1 so a client reading it before the first publish does not show
        /// zero.
        /// </summary>
        public readonly SyncVar<int> _driftMultiplier = new SyncVar<int>(1);
        public readonly SyncVar<int> _driftPersonalBest = new SyncVar<int>();
        public readonly SyncVar<int> _driftRecord = new SyncVar<int>();
        public readonly SyncVar<string> _driftLeader = new SyncVar<string>(string.Empty);
        /// <summary>
        /// One drift series per driver client id, kept for the vehicle's lifetime, so a driver who
        /// leaves and returns continues their own personal best.
        /// </summary>
        private readonly Dictionary<int, DriftSeries> _driftDrivers = new Dictionary<int, DriftSeries>();
        /// <summary>
        /// Driver the current `_driftSeries` belongs to; a mismatch with seat 0 triggers the switch
        /// branch in TickDrift.
        /// </summary>
        private int _driftDriver = -1;
        private DriftSeries _driftSeries;
        private Vector3 _driftPrevious;
        private bool _driftHasPrevious;
        /// <summary>
        /// Time.time before which drift values are not republished.
        /// </summary>
        private float _driftPublish;
        /// <summary>
        /// Fixed-step time gathered since the last drift sample.
        /// </summary>
        private float _driftSampleTime;

        public int DriftPoints => _driftPoints.Value;
        public int DriftMultiplier => _driftMultiplier.Value;
        public int DriftPersonalBest => _driftPersonalBest.Value;
        public int DriftRecord => _driftRecord.Value;
        public string DriftLeader => _driftLeader.Value;

        /// <summary>
        /// Server-only, called each fixed step. It gathers time until DriftSampleSeconds, then
        /// turns the position change over that whole span into a horizontal velocity and feeds it,
        /// with slip and a grounded flag, to the driver's DriftSeries.
        /// </summary>
        private void TickDrift(float seconds)
        {
            if (_config == null || !_config.DriftEnabled) return;
            _driftSampleTime += seconds;
            if (_driftSampleTime < _config.DriftSampleSeconds) return;
            // The sample span is the accumulated time, not the nominal setting. Example: with 0.03
            // s samples and 0.02 s steps, two steps give a 0.04 s span.
            seconds = _driftSampleTime;
            _driftSampleTime = 0f;

            var driver = OccupantOf(0);
            var position = transform.position;
            // The first sample after spawn has no previous position and counts as standing still.
            var sampled = _driftHasPrevious ? (position - _driftPrevious) / seconds : Vector3.zero;
            _driftPrevious = position;
            _driftHasPrevious = true;
            // When the driver changes, the old series is cancelled and the new driver's series is
            // fetched or created. The velocity is zeroed because this position delta spans two
            // drivers.
            if (driver != _driftDriver)
            {
                _driftSeries?.Cancel();
                _driftDriver = driver;
                _driftSeries = null;
                if (driver != NoOne && !_driftDrivers.TryGetValue(driver, out _driftSeries))
                    _driftDrivers[driver] = _driftSeries = new DriftSeries();
                sampled = Vector3.zero;
            }
            // With nobody in seat 0 the shown score is zeroed and nothing further is published.
            if (_driftSeries == null) { _driftPoints.Value = 0; return; }
            var velocity = Vector3.ProjectOnPlane(sampled, Vector3.up);
            // A sample faster than twice MaxSpeed is treated as a jump in position rather than
            // driving, and cancels the current series.
            if (velocity.magnitude > _config.MaxSpeed * 2f)
                _driftSeries.Cancel();
            else
            {
                // Counted as grounded only with at least two wheel rays hitting and the body's up
                // within about 45° of vertical (dot > 0.7).
                var grounded = 0;
                foreach (var wheel in _wheels)
                    if (TrySuspensionGround(wheel.position, _config.SuspensionLength, out _)) grounded++;
                var slip = Vector3.Angle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), velocity);
                _driftSeries.Tick(velocity.magnitude, slip,
                    grounded >= 2 && Vector3.Dot(transform.up, Vector3.up) > 0.7f, seconds, _config);
            }
            // The record and leader are per vehicle and updated immediately. The leader is the
            // session name, or "#" plus the client id when no session entry exists.
            if (_driftSeries.Best > _driftRecord.Value)
            {
                _driftRecord.Value = _driftSeries.Best;
                _driftLeader.Value = ServiceLocator.TryGet<PlayerSession>(out var session)
                    && session.TryGet(driver, out var entry) ? entry.Name : "#" + driver;
            }
            // Points, multiplier and personal best are republished at most once per
            // DriftSampleSeconds of game time.
            if (Time.time < _driftPublish) return;
            _driftPublish = Time.time + _config.DriftSampleSeconds;
            _driftPoints.Value = Mathf.FloorToInt(_driftSeries.Points);
            _driftMultiplier.Value = _driftSeries.Multiplier;
            _driftPersonalBest.Value = _driftSeries.Best;
        }

        /// <summary>
        /// A hard side impact ends the drift series: contacts whose normal is mostly vertical
        /// (ground, roof) are skipped, and the first side contact above DriftCollisionSpeed
        /// cancels. The server cancels directly; the owning client asks the server.
        /// </summary>
        private void OnCollisionEnter(Collision hit)
        {
            if (_config == null || !_config.DriftEnabled || !HasAuthority
                || hit.relativeVelocity.magnitude < _config.DriftCollisionSpeed) return;
            for (var i = 0; i < hit.contactCount; i++)
            {
                // |normal.y| ≥ 0.65 means floor or ceiling contact, which is normal driving and
                // not a crash.
                if (Mathf.Abs(hit.GetContact(i).normal.y) >= 0.65f) continue;
                if (IsServerInitialized)
                    _driftSeries?.Cancel();
                else if (IsOwner)
                    ServerCancelDriftRpc();
                // One cancel per collision is enough, so the remaining contacts are not checked.
                break;
            }
        }

        /// <summary>
        /// Default ServerRpc ownership rule applies, so only the owning driver's client can cancel
        /// its series this way.
        /// </summary>
        [ServerRpc] private void ServerCancelDriftRpc() => _driftSeries?.Cancel();

        /// <summary>
        /// Sets up per-wheel buffers sized to `_wheels` and classifies wheels as front or rear. It
        /// subscribes to seat changes before spawn, so the first synced list already reaches
        /// RefreshLocal.
        /// </summary>
        private void Awake()
        {
            ActiveList.Add(this);
            _body = GetComponent<Rigidbody>();
            _body.centerOfMass = _centerOfMass;
            _networkObject = GetComponent<NetworkObject>();
            _lastCompression = new float[_wheels.Length];
            _touching = new bool[_wheels.Length];
            _contact = new Vector3[_wheels.Length];
            _isFront = new bool[_wheels.Length];
            for (var i = 0; i < _wheels.Length; i++)
                _isFront[i] = _wheels[i] != null && transform.InverseTransformPoint(_wheels[i].position).z > 0f;
            _occupants.OnChange += OnOccupantsChanged;
            // EngineSound is added on demand, so a prefab without it still plays engine audio.
            if (GetComponent<EngineSound>() == null) gameObject.AddComponent<EngineSound>();
            if (_config == null || _seats.Length == 0)
                Debug.LogError($"{name}: у машины не заданы конфиг или места.", this);
        }

        /// <summary>
        /// Detaches any remote avatars still parented to seats before this object goes away.
        /// </summary>
        private void OnDestroy()
        {
            ClearRemoteSeats();
            ActiveList.Remove(this);
            _occupants.OnChange -= OnOccupantsChanged;
        }

        /// <summary>
        /// Resets server-side sound state and fills `_occupants` with one NoOne per seat. This must
        /// happen before any enter request, because seats are addressed by index.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            _soundHasPrevious = false;
            _firstGearArmed = false;
            _soundDriver = NoOne;
            _firstGearSound.Value = _driftSound.Value = false;
            _gearShiftSequence.Value = 0u;
            ServerManager.Objects.OnPreDestroyClientObjects += OnDriverDisconnect;
            // Cleared first so a server restart on the same object does not append a second set of
            // seats.
            _occupants.Clear();
            for (var i = 0; i < _seats.Length; i++) _occupants.Add(NoOne);
        }

        public override void OnStopServer()
        {
            // ServerManager can already be gone during shutdown, so the unsubscribe is guarded.
            if (ServerManager != null) ServerManager.Objects.OnPreDestroyClientObjects -= OnDriverDisconnect;
            base.OnStopServer();
        }

        /// <summary>
        /// Runs for each disconnecting client. It frees that client's seat and, if that client
        /// owned the car, returns the body to the server with its last known motion so the car
        /// keeps rolling.
        /// </summary>
        private void OnDriverDisconnect(NetworkConnection connection)
        {
            // IndexOf finds only the first match; ServerEnterRpc refuses a client who already
            // holds a seat, so there is at most one.
            var seat = _occupants.IndexOf(connection.ClientId);
            if (seat >= 0) FreeSeat(seat);
            if (Owner.IsValid && Owner == connection)
                ReleaseToServer(_body.position, _body.rotation, _body.linearVelocity, _body.angularVelocity);
        }

        // Чужих сидящих сажает каждый у себя: их объект ищется среди заспавненных по владельцу
        private void LateUpdate()
        {
            // Occupants without ownership here are matched to avatars by owner id among spawned
            // objects. The server looks in its own spawned table, a client in its client-side
            // table.
            if (!IsNetworkSpawned) return;
            IReadOnlyDictionary<int, NetworkObject> spawned = IsServerInitialized
                ? ServerManager.Objects.Spawned
                : ClientManager.Objects.Spawned;
            // Only the first 8 seats can hold a remote avatar, matching the size of
            // `_remoteOccupants`.
            for (var seat = 0; seat < _seats.Length && seat < _remoteOccupants.Length; seat++)
            {
                var client = OccupantOf(seat);
                // A binding is dropped when its seat now holds someone else or nobody. That lets
                // the same seat be rebound to the new client in this pass.
                if (_remoteOccupants[seat] != null && (_remoteIds[seat] != client || client == NoOne))
                {
                    // Unity's null check keeps a destroyed avatar component from being called.
                    if (_remoteOccupants[seat] is Component component && component != null)
                        _remoteOccupants[seat].SetRemoteVehicleSeat(null);
                    _remoteOccupants[seat] = null;
                }
                // An occupied seat that is already bound is not searched again; the scan over all
                // spawned objects runs only while a seat is unbound.
                if (client == NoOne || _remoteOccupants[seat] != null) continue;
                foreach (var networkObject in spawned.Values)
                {
                    // Objects this client owns are skipped, because the local player is seated by
                    // RefreshLocal instead.
                    if (networkObject == null || networkObject.OwnerId != client || networkObject.IsOwner) continue;
                    var occupant = networkObject.GetComponent<ISeatOccupant>();
                    if (occupant == null) continue;
                    _remoteOccupants[seat] = occupant;
                    _remoteIds[seat] = client;
                    occupant.SetRemoteVehicleSeat(_seats[seat]);
                    break;
                }
            }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // A client joining while already listed in a seat gets seated immediately, without
            // waiting for a list change.
            RefreshLocal();
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            // The local player is unseated, its vehicle input context is cleared, and it is stood
            // at an exit point, so it is not left attached to a seat that stops existing.
            if (_local != null)
            {
                _local.ExitRequested -= OnLocalExitRequested;
                _local.SetVehicleContext(false, false);
                if (_local.IsSeated) _local.StandLocal(ExitPoint(_localSeat));
            }
            ClearRemoteSeats();
            _local = null;
            _localSeat = NoOne;
        }

        /// <summary>
        /// Releases every remote avatar from its seat, skipping destroyed ones.
        /// </summary>
        private void ClearRemoteSeats()
        {
            for (var seat = 0; seat < _remoteOccupants.Length; seat++)
            {
                if (_remoteOccupants[seat] is Component component && component != null)
                    _remoteOccupants[seat].SetRemoteVehicleSeat(null);
                _remoteOccupants[seat] = null;
            }
        }

        public string DisplayName => Loc.T(_nameKey);

        // С грузом в руках — сперва погрузить его в кузов, сесть нельзя
        private bool LocalCarriesCargo => IsClientInitialized
            && ClientManager.Connection.FirstObject != null
            && ClientManager.Connection.FirstObject.TryGetComponent<PropGrabber>(out var grabber)
            && grabber.Held != null && grabber.Held.VehicleCargo;

        /// <summary>
        /// A cargo warning comes first. Otherwise the prompt says "drive" when seat 0 is the
        /// nearest free seat to this client's player object, and "ride" for a passenger seat, with
        /// the car's localized name as argument.
        /// </summary>
        public string Prompt => LocalCarriesCargo
            ? Loc.T("vehicle.cargo.load_first")
            : Loc.T(IsClientInitialized && ClientManager.Connection.FirstObject != null
                && FindSeatFor(ClientManager.Connection.FirstObject.transform.position) == 0
                ? "vehicle.drive" : "vehicle.ride", Loc.T(_nameKey));

        /// <summary>
        /// Offered only on a spawned car, to a player found in the interactor's parents who is not
        /// seated anywhere and not carrying vehicle cargo, and only while this client has no seat
        /// here and at least one seat is free. The server re-checks seat and cargo itself.
        /// </summary>
        public bool CanInteract(InteractionContext context)
        {
            if (!IsNetworkSpawned || context.Interactor == null || _localSeat != NoOne) return false;
            var occupant = context.Interactor.GetComponentInParent<ISeatOccupant>();
            return occupant is { IsSeated: false } && !LocalCarriesCargo && _occupants.Contains(NoOne);
        }

        /// <summary>
        /// Reasons are checked in the same order as CanInteract: cargo first, then a generic
        /// refusal while a seat is free, otherwise "full".
        /// </summary>
        public string UnavailableReason(InteractionContext context)
            => LocalCarriesCargo ? Loc.T("vehicle.cargo.load_first")
                : _occupants.Contains(NoOne) ? Loc.T("interaction.unavailable")
                : Loc.T("interaction.vehicle_full");

        /// <summary>
        /// While carrying cargo the interaction keeps the held item instead of dropping it.
        /// </summary>
        public bool PreserveHeldItem => LocalCarriesCargo;

        /// <summary>
        /// The client only asks; the server chooses the seat and may refuse.
        /// </summary>
        public void Interact(InteractionContext context)
        {
            if (LocalCarriesCargo) return;
            ServerEnterRpc();
        }

        /// <summary>
        /// Any client may call. Checks run in order: not already seated here, player objects found,
        /// not carrying vehicle cargo, within reach, a free seat exists.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerEnterRpc(NetworkConnection caller = null)
        {
            if (caller == null || _occupants.Contains(caller.ClientId)) return;
            if (!TryGetOccupant(caller.ClientId, out var occupant, out var avatar)) return;

            // Reach is measured from the car's origin and widened by half the body length.
            // Example: EnterDistance 2 and half-length 2.3 give 4.3 m.
            var reach = _config.EnterDistance + _hitHalfExtents.z;
            // Scans every spawned object for vehicle cargo the server sees this caller carrying;
            // if any is found, entering is refused.
            foreach (var spawned in ServerManager.Objects.Spawned.Values)
            {
                if (spawned != null && spawned.TryGetComponent<GrabbableProp>(out var prop) && prop.VehicleCargo
                    && spawned.TryGetComponent<NetworkedPhysicsProp>(out var cargo) && cargo.ServerIsCarriedBy(caller.ClientId))
                    return;
            }
            if (Vector3.Distance(avatar.Position, transform.position) > reach) return;

            // The caller takes the free seat nearest to their avatar, so standing by the driver's
            // door picks seat 0.
            var seat = FindSeatFor(avatar.Position);
            if (seat < 0) return;

            _occupants[seat] = caller.ClientId;
            occupant.ServerSetSeated(true);
            // Seat 0 transfers ownership, so the driver's client now has HasAuthority and
            // simulates the body locally.
            if (seat == 0) GiveOwnership(caller);
            Debug.Log($"[Vehicle] {name}: #{caller.ClientId} сел на место {seat}.");
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerExitRpc(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity,
                                   NetworkConnection caller = null)
        {
            // Only a client listed in a seat can exit; anyone else is ignored.
            var seat = caller != null ? _occupants.IndexOf(caller.ClientId) : NoOne;
            if (seat < 0) return;
            FreeSeat(seat);
            // When the driver leaves an owned car, the server adopts the client's body state, but
            // only after bounding it against its own view.
            if (seat == 0 && Owner.IsValid)
            {
                // The tolerance matches the seat leash. Example: at a measured 5 m/s, a reported
                // position more than 4 + 5 × 0.8 = 8 m from the server's body is replaced by the
                // server's.
                var reach = SeatLeash + _cleanupSpeed * LeashSecondsOfTravel;
                if (!IsFinite(position) || Vector3.Distance(position, _body.position) > reach)
                    position = _body.position;
                // Non-finite or near-zero quaternions fall back to the server rotation; any other
                // value is normalized before use.
                rotation = IsFinite(rotation) && Quaternion.Dot(rotation, rotation) > 1e-6f
                    ? Quaternion.Normalize(rotation) : _body.rotation;
                // Speed is capped at twice MaxSpeed; non-finite velocities become zero.
                velocity = IsFinite(velocity)
                    ? Vector3.ClampMagnitude(velocity, _config.MaxSpeed * 2f) : Vector3.zero;
                if (!IsFinite(angularVelocity)) angularVelocity = Vector3.zero;
                ReleaseToServer(position, rotation, velocity, angularVelocity);
            }
        }

        /// <summary>
        /// Finite means neither NaN nor ±Infinity; the vector and quaternion overloads require
        /// every component to be finite.
        /// </summary>
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        private static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);

        private static bool IsFinite(Quaternion value)
            => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z) && IsFinite(value.w);

        /// <summary>
        /// Returns the free seat with the smallest squared distance to the position; on a tie the
        /// lower index wins. Returns NoOne when every seat is taken.
        /// </summary>
        private int FindSeatFor(Vector3 position)
        {
            var seat = NoOne;
            var best = float.PositiveInfinity;
            for (var i = 0; i < _seats.Length; i++)
            {
                if (OccupantOf(i) != NoOne) continue;
                var distance = (position - _seats[i].position).sqrMagnitude;
                if (distance < best) { best = distance; seat = i; }
            }
            return seat;
        }

        /// <summary>
        /// The slot is cleared before the player is unseated, so the seat is freed even when the
        /// player's connection or objects no longer exist.
        /// </summary>
        private void FreeSeat(int seat)
        {
            var client = _occupants[seat];
            _occupants[seat] = NoOne;
            if (TryGetOccupant(client, out var occupant, out _)) occupant.ServerSetSeated(false);
            Debug.Log($"[Vehicle] {name}: #{client} вышел с места {seat}.");
        }

        /// <summary>Сброс машины в точку: высадить всех и поставить тело. Только сервер;
        /// машина остаётся без владельца.</summary>
        public void ServerResetTo(Vector3 position, Quaternion rotation)
        {
            // Does nothing on clients or before spawn.
            if (!IsNetworkSpawned || !IsServerInitialized) return;
            for (var seat = 0; seat < _occupants.Count; seat++)
                if (_occupants[seat] != NoOne) FreeSeat(seat);
            // Every occupant is removed first, then the body is placed still and without an owner.
            // Pull state, doors, the flip timer and the hit-speed sample are reset so nothing
            // carries over the teleport.
            ReleaseToServer(position, rotation, Vector3.zero, Vector3.zero);
            _externallyPulled = false;
            if (TryGetComponent(out VehicleDoors doors)) doors.ServerResetDoors();
            _flippedFor = 0f;
            _serverHasLast = false;
        }

        /// <summary>Тело у сервера, ввод больше никому: после выхода водителя или ухода владельца.</summary>
        private void ReleaseToServer(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
        {
            // Ownership is removed before the body is set, so the server is the authority that
            // simulates from this state.
            RemoveOwnership();
            // Simulate skips kinematic bodies, so this makes sure the server actually drives the
            // car afterwards.
            _body.isKinematic = false;
            // Transform and rigidbody are both written so rendering and physics agree before the
            // next physics step.
            transform.SetPositionAndRotation(position, rotation);
            _body.position = position;
            _body.rotation = rotation;
            _body.linearVelocity = velocity;
            _body.angularVelocity = angularVelocity;
        }

        /// <summary>
        /// Resolves a client id on the server to their seat occupant (searched in children of the
        /// first object) and their avatar (on the first object itself). Both must exist for true.
        /// </summary>
        private bool TryGetOccupant(int clientId, out ISeatOccupant occupant, out IPlayerAvatar avatar)
        {
            occupant = null;
            avatar = null;
            // NoOne and other negative ids, unknown clients and clients without a player object
            // fail here.
            if (clientId < 0 || !ServerManager.Clients.TryGetValue(clientId, out var connection)
                || connection.FirstObject == null) return false;
            occupant = connection.FirstObject.GetComponentInChildren<ISeatOccupant>();
            avatar = connection.FirstObject.GetComponent<IPlayerAvatar>();
            return occupant != null && avatar != null;
        }

        // Посадку вычисляет сервер, а не кто-то ещё, — только так не разъедутся.
        private void OnOccupantsChanged(SyncListOperation op, int index, int previous, int next, bool asServer)
        {
            // The server's own changes are ignored; each client recomputes its local seat from the
            // synced list.
            if (!asServer) RefreshLocal();
        }

        /// <summary>
        /// Compares the seat the list gives this client with the remembered one. On a change it
        /// stands the player up from the old seat, then sits them in the new seat with driver
        /// context, chase camera and exit handling. Moving between two seats passes through both
        /// halves.
        /// </summary>
        private void RefreshLocal()
        {
            if (!IsClientInitialized || ClientManager.Connection == null) return;
            var seat = _occupants.IndexOf(ClientManager.Connection.ClientId);
            // Repeated list changes that do not affect this client leave the seated player
            // untouched.
            if (seat == _localSeat) return;

            if (_localSeat != NoOne && _local != null)
            {
                _local.ExitRequested -= OnLocalExitRequested;
                if (_local.IsSeated) _local.StandLocal(ExitPoint(_localSeat));
            }
            _localSeat = seat;
            // No seat now: the local occupant is forgotten after standing up.
            if (seat == NoOne) { _local = null; return; }

            var connection = ClientManager.Connection.FirstObject;
            _local = connection != null ? connection.GetComponentInChildren<ISeatOccupant>() : null;
            if (_local == null) return;
            _local.SitLocal(_seats[seat]);
            // Driver context only for seat 0, and the chase camera is told whether this is a
            // passenger seat.
            _local.SetVehicleContext(true, seat == 0);
            _local.SetChaseCamera(transform, seat != 0);
            _local.ExitRequested += OnLocalExitRequested;
        }

        internal void RequestExitForTests() => OnLocalExitRequested();

        /// <summary>
        /// Sends the current body state. The server uses it only when the owning driver leaves, as
        /// the starting state for its own simulation.
        /// </summary>
        private void OnLocalExitRequested()
            => ServerExitRpc(_body.position, _body.rotation, _body.linearVelocity, _body.angularVelocity);

        /// <summary>Точка высадки: у борта со своей стороны от кузова.</summary>
        private Vector3 ExitPoint(int seat)
        {
            // Without a configured exit for this seat, the anchor is 2 m to the car's right.
            var anchor = seat >= 0 && seat < _exits.Length && _exits[seat] != null
                ? _exits[seat].position : transform.position + transform.right * 2f;
            // Tries in order: the seat's own side, then the anchor mirrored through the car's
            // origin (2·origin − anchor; for origin + right·2 that is origin − right·2), then
            // ahead of the nose, behind the tail, and finally above the roof.
            if (TryExitSurface(anchor, out var ground)) return ground;
            // У борта нет места — сторона напротив
            if (TryExitSurface(transform.position * 2f - anchor, out ground)) return ground;
            // С обеих сторон занято — пробуем у носа и у кормы, иначе — над крышей
            var ahead = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            // Distance from the origin past the bumper plus one capsule diameter, so the player
            // clears the body.
            var fore = _hitHalfExtents.z + _config.ExitRadius * 2f;
            foreach (var corner in new[] { transform.position + ahead * fore, transform.position - ahead * fore })
                if (TryExitSurface(corner, out ground)) return ground;
            // Last resort, without any ground or clearance check: above the roof by the body
            // height plus one radius.
            return transform.position + Vector3.up * (_hitHalfExtents.y * 2f + _config.ExitRadius);
        }

        // Луч пускается сверху от точки или от кузова — что выше
        private bool TryExitSurface(Vector3 point, out Vector3 ground)
        {
            // The ray starts ExitHeight above whichever is higher, the point or the car. Depth is
            // ExitHeight + ExitMaxDrop, so ground down to ExitMaxDrop below that higher level can
            // be found.
            var top = Mathf.Max(point.y, transform.position.y) + _config.ExitHeight;
            var depth = _config.ExitHeight + _config.ExitMaxDrop;
            // RaycastAll returns hits in no particular order, so the loop keeps the nearest
            // acceptable one.
            var hits = Physics.RaycastAll(new Vector3(point.x, top, point.z), Vector3.down, depth, ~0, QueryTriggerInteraction.Ignore);
            var distance = float.PositiveInfinity;
            ground = default;
            foreach (var hit in hits)
            {
                // Rejects anything with a rigidbody (including this car), surfaces steeper than
                // about 45° (normal.y < 0.7), and hits not nearer than the best so far.
                if (hit.rigidbody != null || hit.normal.y < 0.7f || hit.distance >= distance) continue;
                // The capsule spans ExitHeight starting 0.05 m above the surface; if anything
                // overlaps it, a player could not stand there and the hit is skipped.
                var low = hit.point + Vector3.up * (_config.ExitRadius + 0.05f);
                var high = hit.point + Vector3.up * (_config.ExitHeight - _config.ExitRadius + 0.05f);
                if (Physics.CheckCapsule(low, high, _config.ExitRadius, ~0, QueryTriggerInteraction.Ignore)) continue;
                distance = hit.distance;
                // Lifted 0.05 m so the player does not spawn intersecting the floor.
                ground = hit.point + Vector3.up * 0.05f;
            }
            return !float.IsPositiveInfinity(distance);
        }

        /// <summary>
        /// The authority side sends its steering angle every EngineSpeedInterval. The server also
        /// runs the seat checks every CleanupInterval.
        /// </summary>
        private void Update()
        {
            // Владелец раз в десятую секунды раздаёт угол колёс остальным
            if (IsNetworkSpawned && HasAuthority)
            {
                _visualSendTimer -= Time.deltaTime;
                if (_visualSendTimer <= 0f)
                {
                    _visualSendTimer = EngineSpeedInterval;
                    // The server writes the SyncVar directly; an owning client goes through the
                    // RPC, which validates the value.
                    if (IsServerInitialized) _visualSteer.Value = _steer;
                    else ServerVisualSteer(_steer);
                }
            }

            // Everything below is server-only seat checking.
            if (!IsNetworkSpawned || !IsServerInitialized) return;

            // Места живут, пока игрок рядом со своим местом; поводок удлиняется на путь машины.
            // Водителя сняло с места — машина опять бесхозная.
            _cleanupTimer -= Time.deltaTime;
            // Seat checks run only when the countdown reaches zero.
            if (_cleanupTimer > 0f) return;

            // Speed is the distance moved over the real elapsed time, which includes the
            // overshoot. Example: timer at −0.02 means 0.52 s; 5.2 m moved gives 10 m/s. The 0.01
            // floor prevents division by zero.
            _cleanupSpeed = Vector3.Distance(_body.position, _cleanupLastPosition) / Mathf.Max(0.01f, CleanupInterval - _cleanupTimer);
            _cleanupLastPosition = _body.position;
            _cleanupTimer = CleanupInterval;

            // The allowed distance grows with speed, so a player whose avatar lags behind a fast
            // car is not unseated.
            var leash = SeatLeash + _cleanupSpeed * LeashSecondsOfTravel;
            for (var seat = 0; seat < _occupants.Count; seat++)
            {
                var client = _occupants[seat];
                // Free seats reset their strike count so a new occupant starts from zero.
                if (client == NoOne) { if (seat < _leashStrikes.Length) _leashStrikes[seat] = 0; continue; }
                // Отошедшего снимаем с места лишь после нескольких проверок подряд
                var lost = !TryGetOccupant(client, out _, out var avatar);
                var displaced = !lost && Vector3.Distance(avatar.Position, _seats[seat].position) > leash;
                // Seats beyond the strike array have no counter, so for them a single failed check
                // is enough.
                if (!lost && seat < _leashStrikes.Length)
                {
                    _leashStrikes[seat] = displaced ? _leashStrikes[seat] + 1 : 0;
                    displaced = _leashStrikes[seat] >= LeashStrikes;
                }
                if (lost || displaced)
                {
                    // Freeing the driver seat of an owned car also returns the body to the server
                    // at rest.
                    if (seat < _leashStrikes.Length) _leashStrikes[seat] = 0;
                    FreeSeat(seat);
                    if (seat == 0 && Owner.IsValid)
                        ReleaseToServer(_body.position, _body.rotation, Vector3.zero, Vector3.zero);
                }
            }
        }

        /// <summary>
        /// Server work runs before simulation, and ServerCheckHits runs before PublishEngineSpeed
        /// because it sets the ServerSpeed that is published.
        /// </summary>
        private void FixedUpdate()
        {
            // Наезды, дрифт и звук считает только сервер; едет тот, у кого власть над телом
            if (IsNetworkSpawned && IsServerInitialized)
            {
                ServerCheckHits(Time.fixedDeltaTime);
                TickDrift(Time.fixedDeltaTime);
                PublishEngineSpeed(Time.fixedDeltaTime);
            }
            // Only the authority moves the body, and a kinematic body is left alone.
            if (HasAuthority && _config != null && !_body.isKinematic) Simulate(Time.fixedDeltaTime);
        }

        /// <summary>
        /// Only the owning client can call. NaN or infinite angles are dropped and the rest clamped
        /// to ±60° before reaching other clients.
        /// </summary>
        [ServerRpc]
        private void ServerVisualSteer(float angle)
        {
            if (float.IsNaN(angle) || float.IsInfinity(angle)) return;
            _visualSteer.Value = Mathf.Clamp(angle, -60f, 60f);
        }

        /// <summary>
        /// Every EngineSpeedInterval it publishes ServerSpeed. It then derives horizontal velocity,
        /// forward speed and forward acceleration from position changes, and passes them to
        /// EngineSoundRules to set the first-gear, upshift and drift sound states.
        /// </summary>
        private void PublishEngineSpeed(float deltaTime)
        {
            _enginePublishTimer += deltaTime;
            if (_enginePublishTimer < EngineSpeedInterval) return;
            // Uses the actually accumulated time as the sample span, not the nominal interval.
            var sent = _enginePublishTimer;
            _enginePublishTimer = 0f;
            _engineSpeed.Value = ServerSpeed;
            if (_config == null) return;

            var driver = OccupantOf(0);
            var position = transform.position;
            var velocity = Vector3.ProjectOnPlane(_soundHasPrevious
                ? (position - _soundPreviousPosition) / sent
                : Vector3.zero, Vector3.up);
            var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            var forwardSpeed = Vector3.Dot(velocity, forward);
            var acceleration = (forwardSpeed - _soundPreviousForwardSpeed) / sent;
            // Despite its name, `ownerChanged` is true only when there is a previous sample, the
            // driver is the same, and the speed is plausible (≤ 2 × MaxSpeed). Only then are sound
            // states evaluated from this sample.
            var ownerChanged = _soundHasPrevious && driver == _soundDriver
                && velocity.magnitude <= _config.MaxSpeed * 2f;
            var grounded = 0;
            foreach (var wheel in _wheels)
                if (wheel != null && TrySuspensionGround(wheel.position, _config.SuspensionLength, out _)) grounded++;
            var isGrounded = grounded >= 2 && Vector3.Dot(transform.up, Vector3.up) > 0.7f;
            // On a first sample, a driver change, a jump in position or an empty driver seat, both
            // sounds turn off. First gear is armed only if the car is currently slow.
            if (!ownerChanged || driver == NoOne)
            {
                _firstGearSound.Value = false;
                _driftSound.Value = false;
                _firstGearArmed = velocity.magnitude <= _config.FirstGearStartSpeed;
            }
            else
            {
                // Slowing to FirstGearStartSpeed or below arms first gear for the next
                // acceleration.
                if (velocity.magnitude <= _config.FirstGearStartSpeed) _firstGearArmed = true;
                var wasFirst = _firstGearSound.Value;
                if (EngineSoundRules.ShouldShiftUp(wasFirst, forwardSpeed, acceleration, isGrounded,
                    true, _config.FirstGearEndSpeed))
                {
                    // Upshift is decided from the previous first-gear state before it is
                    // overwritten just below.
                    _gearShiftSequence.Value = _gearShiftSequence.Value + 1;
                }
                _firstGearSound.Value = EngineSoundRules.FirstGearActive(forwardSpeed, acceleration,
                    isGrounded, true, wasFirst, _firstGearArmed, _config.FirstGearEndSpeed,
                    _config.FirstGearMinAcceleration);
                // Once first gear is on, it is disarmed, so it needs another slow-down before it
                // can be armed again.
                if (_firstGearSound.Value) _firstGearArmed = false;
                _driftSound.Value = EngineSoundRules.IsDrifting(velocity.magnitude,
                    Vector3.Angle(forward, velocity), isGrounded, true,
                    _config.DriftMinSpeed, _config.DriftMinAngle);
            }
            // Stored unconditionally so the next sample measures from here, even after a reset.
            _soundPreviousPosition = position;
            _soundPreviousForwardSpeed = forwardSpeed;
            _soundDriver = driver;
            _soundHasPrevious = true;
        }

        /// <summary>
        /// Measures horizontal speed from the position change over one fixed step and stores it as
        /// ServerSpeed. At MinHitSpeed or above, it gives an impulse to every impact receiver
        /// overlapping the slightly inflated body box.
        /// </summary>
        private void ServerCheckHits(float deltaTime)
        {
            var position = transform.position;
            // The first tick has no previous position and counts as zero speed.
            var velocity = _serverHasLast ? (position - _serverLastPosition) / deltaTime : Vector3.zero;
            _serverLastPosition = position;
            _serverHasLast = true;
            var flat = new Vector2(velocity.x, velocity.z);
            var speed = flat.magnitude;
            ServerSpeed = speed;
            // Below MinHitSpeed no overlap query is made at all.
            if (speed < _config.MinHitSpeed) return;

            // The box is centred half its height above the car's origin and rotated with the car,
            // with 0.15 m of margin on every side.
            var count = Physics.OverlapBoxNonAlloc(transform.TransformPoint(new Vector3(0f, _hitHalfExtents.y, 0f)),
                _hitHalfExtents + Vector3.one * 0.15f, _overlap, transform.rotation);
            for (var i = 0; i < count; i++)
            {
                var receiver = _overlap[i].GetComponentInParent<IImpactReceiver>();
                // Colliders without a receiver in their parents, and receivers hit less than
                // HitCooldown ago, are skipped.
                if (receiver == null || _lastHit.TryGetValue(receiver, out var hit) && Time.time - hit < HitCooldown)
                    continue;
                // Того, кто уже в машине, не сбиваем
                var hitNetworked = ((Component)receiver).GetComponentInParent<NetworkObject>();
                // Players seated in this car overlap its box, so their networked object's owner is
                // checked against the seat list.
                if (hitNetworked != null && hitNetworked.Owner.IsValid && _occupants.Contains(hitNetworked.OwnerId))
                    continue;
                // Stamped before the impulse, so the cooldown holds even if the receiver reacts by
                // moving further into the box.
                _lastHit[receiver] = Time.time;
                var aside = ((Component)receiver).transform.position - position;
                aside.y = 0f;
                // Direction is 70% along travel and 30% outward from the car, normalized, plus
                // 0.25 upward added after normalizing. Example: straight ahead gives the travel
                // direction with length 1 plus 0.25 up.
                var impact = (velocity.normalized * 0.7f + aside.normalized * 0.3f).normalized + Vector3.up * 0.25f;
                // Impulse grows linearly with horizontal speed times HitImpulsePerSpeed.
                receiver.ReceiveImpact(impact * speed * _config.HitImpulsePerSpeed);
                Debug.Log($"[Vehicle] {name}: сбил {((Component)receiver).name} на {speed:0.0} м/с.");
            }
        }

        /// <summary>Наземная проверка колеса: ближайшее попадание луча вниз по кузову;
        /// своё тело и триггеры отбрасываются.</summary>
        internal bool TrySuspensionGround(Vector3 origin, float length, out RaycastHit ground)
        {
            // Cast along the car's own down axis, so on a slope the spring acts along the body.
            // Triggers are ignored.
            var count = Physics.RaycastNonAlloc(origin, -transform.up, _suspensionHits, length, ~0, QueryTriggerInteraction.Ignore);
            ground = default;
            var distance = float.PositiveInfinity;
            for (var i = 0; i < count; i++)
            {
                var hit = _suspensionHits[i];
                // Hits on this car's own rigidbody are discarded; of the rest, the nearest wins.
                if (hit.rigidbody == _body || hit.distance >= distance) continue;
                distance = hit.distance;
                ground = hit;
            }
            return !float.IsPositiveInfinity(distance);
        }

        /// <summary>
        /// Runs one authority physics step. Springs are applied per wheel first, because their
        /// contact state feeds the tire pass, then cargo weight and input are applied, then tires
        /// or air steering, then the flip check.
        /// </summary>
        private void Simulate(float deltaTime)
        {
            var grounded = 0;
            for (var i = 0; i < _wheels.Length; i++)
            {
                var wheel = _wheels[i];
                var length = _config.SuspensionLength;
                if (TrySuspensionGround(wheel.position, length, out var hit))
                {
                    // Compression is the unused ray length. Example: length 0.5 m with ground at
                    // 0.3 m gives 0.2 m. Its rate of change feeds the damping term.
                    var compression = length - hit.distance;
                    var velocity = (compression - _lastCompression[i]) / deltaTime;
                    _lastCompression[i] = compression;
                    // Spring force acts along the body's up axis at the wheel point, so uneven
                    // compression tilts the car.
                    _body.AddForceAtPosition(transform.up * CarMath.SpringForce(compression, velocity, _config),
                        wheel.position);
                    _touching[i] = true;
                    _contact[i] = hit.point;
                    grounded++;
                }
                else
                {
                    // Zeroed in the air so the next landing does not compute a rate against a
                    // stale compression.
                    _lastCompression[i] = 0f;
                    _touching[i] = false;
                }
            }

            // Груз в кузове добавляет свой вес
            if (_extraLoad.Value > 0f)
                _body.AddForce(Vector3.down * (_extraLoad.Value * -Physics.gravity.y));

            // Without a driver the handbrake holds the car, unless something is pulling it. Test
            // overrides come next, then a seated local driver's real input.
            var input = Vector2.zero;
            var handbrake = !_externallyPulled;
            if (DriveOverrideForTests is { } drive)
            {
                input = drive;
                handbrake = HandbrakeOverrideForTests;
            }
            else if (_localSeat == 0 && _local is { IsSeated: true })
            {
                input = _local.DriveInput;
                handbrake = _local.BrakeHeld;
            }

            // Tire forces need at least one wheel in contact.
            if (grounded > 0)
                ApplyTires(input, handbrake, grounded, deltaTime);
            else
            {
                // In the air the counter-steer assist window ends at once.
                _driftRecoveryRemaining = 0f;
                // В воздухе колёса не ловят руль: угол плавно возвращается к нулю
                _steer = CarMath.SteerStep(_steer, 0f, _config, deltaTime, 0f);
            }

            // Runs whether grounded or airborne, so a car stuck on its roof is still righted.
            RecoverIfFlipped(deltaTime);
        }

        /// <summary>
        /// Works in the horizontal plane. It first updates the counter-steer assist window, then
        /// the steering angle, then computes drive, drag compensation and brake. Finally it applies
        /// a lateral grip force and a longitudinal force at each touching wheel.
        /// </summary>
        private void ApplyTires(Vector2 input, bool handbrake, int grounded, float deltaTime)
        {
            Vector3 up = Vector3.up;
            var forward = Vector3.ProjectOnPlane(transform.forward, up).normalized;
            var forwardSpeed = Vector3.Dot(_body.linearVelocity, forward);
            var flatVelocity = Vector3.ProjectOnPlane(_body.linearVelocity, up);
            // Signed slip about world up, in degrees, between the flat heading and the flat
            // velocity.
            var slipAngle = Vector3.SignedAngle(forward, flatVelocity, up);
            // The assist only runs with the feature on, a driver, no handbrake, two wheels down,
            // forward speed at least CounterSteerMinSpeed and the body within about 45° of
            // upright. Otherwise the window is cleared.
            if (!(_config.CounterSteerAssist && HasDriver && !handbrake && grounded >= 2
                && forwardSpeed >= _config.CounterSteerMinSpeed && Vector3.Dot(transform.up, Vector3.up) > 0.7f))
            {
                _driftRecoveryRemaining = 0f;
            }
            else if (CarMath.IsCounterSteering(input.x, slipAngle,
                       _body.angularVelocity.y, forwardSpeed, _config))
            {
                // Counter-steering input restarts the full recovery window.
                _driftRecoveryRemaining = _config.DriftRecoverySeconds;
            }
            else
            {
                // Without counter-steering the window runs down by the step time, never below
                // zero.
                _driftRecoveryRemaining = Mathf.Max(0f, _driftRecoveryRemaining - deltaTime);
            }
            if (_driftRecoveryRemaining > 0f)
            {
                // Slip is converted to radians for CarMath. The torque is applied as an
                // acceleration, so it does not depend on the car's mass or inertia.
                var recoveryTorque = CarMath.DriftRecoveryYawAcceleration(
                    slipAngle * Mathf.Deg2Rad, _body.angularVelocity.y, _config);
                _body.AddTorque(up * recoveryTorque, ForceMode.Acceleration);
            }
            // The steering target comes from speed and the player's x input, and SteerStep moves
            // `_steer` toward it.
            _steer = CarMath.SteerStep(
                _steer, CarMath.SteerAngle(forwardSpeed, input.x, _config), _config, deltaTime, forwardSpeed);
            // Front wheels point along the heading rotated by `_steer` about world up; rear wheels
            // keep the plain heading.
            var steered = Quaternion.AngleAxis(_steer, up) * forward;

            var drive = CarMath.DriveAcceleration(forwardSpeed, input.y, _config);
            var dragCompensation = CarMath.DriveDampingCompensation(forwardSpeed, input.y, handbrake,
                _body.linearDamping, deltaTime, _config);
            // Drag compensation is an acceleration, so it is scaled by mass and applied at the
            // centre without adding torque.
            _body.AddForce(forward * (dragCompensation * _body.mass));

            var brake = CarMath.BrakeAcceleration(forwardSpeed, input.y, handbrake, _config, deltaTime);
            var rearGrip = CarMath.RearGrip(drive, handbrake, _config, forwardSpeed);
            // During the recovery window the rear grip is at least DriftRecoveryRearGrip.
            if (_driftRecoveryRemaining > 0f)
                rearGrip = Mathf.Max(rearGrip, _config.DriftRecoveryRearGrip);
            // Силы колёс прикладываются под точкой касания на высоте центра масс:
            // так они не дают лишнего момента и не задирают нос.


            var touchingFront = 0;
            // Wheel counts per axle, used to split axle forces evenly across the wheels actually
            // touching.
            var touchingRear = 0;
            for (var i = 0; i < _wheels.Length; i++)
                if (_touching[i]) { if (_isFront[i]) touchingFront++; else touchingRear++; }

            var mass = _body.mass;
            // Мировой центр масс меняется вместе с телом — берём его каждый тик.
            var centerY = _body.worldCenterOfMass.y;
            for (var i = 0; i < _wheels.Length; i++)
            {
                if (!_touching[i]) continue;
                var front = _isFront[i];
                var steering = front ? steered : forward;
                var binormal = Vector3.Cross(up, steering);
                // Contact x/z at centre-of-mass height: lateral and longitudinal forces then add
                // no pitch or roll torque.
                var pointPosition = new Vector3(_contact[i].x, centerY, _contact[i].z);
                var pointVelocity = _body.GetPointVelocity(pointPosition);

                // Each axle carries half the mass for lateral grip, shared among its touching
                // wheels. Example: both front wheels down gives each a quarter of the mass ×
                // lateral acceleration.
                var wheels = Mathf.Max(1, front ? touchingFront : touchingRear);
                var grip = front ? _config.FrontGrip : rearGrip;
                var lateral = CarMath.LateralAcceleration(
                    Vector3.Dot(pointVelocity, binormal), grip, _config.SlipStiffness);
                // With the handbrake, braking goes only to the rear wheels at 60%, split across
                // them. Otherwise braking is split across all grounded wheels. Drive always goes
                // to the rear wheels only.
                var longitudinal = (handbrake
                    ? (front ? 0f : brake * 0.6f * mass / Mathf.Max(1, touchingRear))
                    : brake * mass / grounded)
                    + (front ? 0f : drive * mass / Mathf.Max(1, touchingRear));

                var force = binormal * (lateral * mass * 0.5f / wheels) + steering * longitudinal;
                _body.AddForceAtPosition(force, pointPosition);
            }
        }

        /// <summary>
        /// Counts time while the car is tilted more than about 72° from upright (up·worldUp &lt;
        /// 0.3) and moving slower than 1.5 m/s. After FlipRecoverSeconds it lifts the car 1.2 m,
        /// keeps only its yaw, and zeroes its motion.
        /// </summary>
        private void RecoverIfFlipped(float deltaTime)
        {
            var onSide = Vector3.Dot(transform.up, Vector3.up) < 0.3f && _body.linearVelocity.magnitude < HitCooldown;
            _flippedFor = onSide ? _flippedFor + deltaTime : 0f;
            // Any moment upright or moving resets the timer, so recovery needs an unbroken
            // stretch.
            if (_flippedFor < _config.FlipRecoverSeconds) return;
            _flippedFor = 0f;
            var upright = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            var position = transform.position + Vector3.up * 1.2f;
            transform.SetPositionAndRotation(position, upright);
            _body.position = position;
            _body.rotation = upright;
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
        }
    }
}
