/*
 * Lets a client summon this vehicle to its own position. RequestCar marks a call as pending and
 * sends a server RPC. The server checks the per-client cooldown, a one-second retry throttle, that
 * every seat is empty and that the caller is on foot, then searches for flat outdoor ground around
 * the caller, moves the vehicle there and answers through a target RPC. That answer sets the
 * status key, pending flag and cooldown on the calling client. The component registers itself as
 * the client's mechanic service only when none is registered, and unregisters only itself.
 */
using System.Collections.Generic;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Networking;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace MineRex.Vehicles
{
    [RequireComponent(typeof(Vehicle))]
    public sealed class VehicleMechanic : NetworkBehaviour, IMechanicService
    {
        [SerializeField] private MechanicConfig _config;
        private Vehicle _vehicle;
        /// <summary>
        /// Server side, keyed by client id: the time until which a successful delivery keeps that
        /// client on cooldown.
        /// </summary>
        private readonly Dictionary<int, float> _nextCall = new();
        /// <summary>
        /// Server side, keyed by client id: the earliest time the next attempt of any outcome is
        /// processed.
        /// </summary>
        private readonly Dictionary<int, float> _nextAttempt = new();
        /// <summary>
        /// Client side, set by Reply; CooldownRemaining counts down from it in unscaled time.
        /// </summary>
        private float _cooldownUntil;
        private float _sentAt;

        public string StatusKey { get; private set; } = "phone.mechanic.ready";
        public bool IsPending { get; private set; }
        public float CooldownRemaining => Mathf.Max(0f, _cooldownUntil - Time.unscaledTime);
        public void Configure(MechanicConfig config)
        {
            _config = config;
        }
        public override void Awake()
        {
            base.Awake();
            _vehicle = GetComponent<Vehicle>();
        }
        public override void OnStartClient()
        {
            base.OnStartClient();
            // The first vehicle started on a client holds the service; later ones stay
            // unregistered.
            if (!ServiceLocator.TryGet<IMechanicService>(out _))
                ServiceLocator.Register<IMechanicService>(this);
        }
        public override void OnStopClient() { Unregister(); base.OnStopClient(); }
        private void OnDestroy() => Unregister();
        private void Unregister()
        {
            // The identity check keeps a stopping vehicle from removing another vehicle's
            // registration.
            if (ServiceLocator.TryGet<IMechanicService>(out var current) && ReferenceEquals(current, this))
                ServiceLocator.Unregister<IMechanicService>();
        }
        public override void OnStopServer() { _nextCall.Clear(); _nextAttempt.Clear(); base.OnStopServer(); }

        private void Update()
        {
            // Немой сервер не может ответить, поэтому не оставляем клиента без выхода.
            if (IsPending && Time.unscaledTime - _sentAt > 10f)
            {
                IsPending = false;
                StatusKey = "phone.mechanic.unavailable";
            }
        }

        public void RequestCar()
        {
            // Calls are ignored while a request is in flight or the last reply's cooldown runs, so
            // at most one RPC from this client is outstanding.
            if (!IsClientInitialized || IsPending || CooldownRemaining > 0f) return;
            IsPending = true;
            // Start of the ten-second timeout that Update checks.
            _sentAt = Time.unscaledTime;
            StatusKey = "phone.mechanic.calling";
            // On the server FishNet replaces this null with the sender's connection.
            DeliverRpc(null);
        }

        [ServerRpc(RequireOwnership = false)]
        private void DeliverRpc(NetworkConnection caller = null)
        {
            // Requests without a live connection, a config or a player object get no reply, so the
            // client leaves the pending state only through the Update timeout.
            if (caller == null || !caller.IsActive || _config == null || caller.FirstObject == null) return;
            float now = Time.unscaledTime;
            if (_nextCall.TryGetValue(caller.ClientId, out float until) && now < until)
            { Reply(caller, "phone.mechanic.cooldown", until - now); return; }
            if (_nextAttempt.TryGetValue(caller.ClientId, out float retryAfter) && now < retryAfter)
            { Reply(caller, "phone.mechanic.retry", 0f); return; }
            // This is set before the remaining checks, so a refused attempt also blocks the client
            // for one second: a repeat 0.5 s later gets the retry key.
            _nextAttempt[caller.ClientId] = now + 1f;

            // Any seat whose occupant is not -1 refuses the delivery.
            for (int seat = 0; seat < _vehicle.SeatCount; seat++)
                if (_vehicle.OccupantOf(seat) != -1)
                { Reply(caller, "phone.mechanic.occupied", 0f); return; }

            var player = caller.FirstObject.GetComponent<IPlayerAvatar>();
            var occupant = caller.FirstObject.GetComponentInChildren<ISeatOccupant>();
            // A caller without an avatar component, or one that is seated, gets the on-foot
            // refusal.
            if (player == null || occupant != null && occupant.IsSeated)
            { Reply(caller, "phone.mechanic.onfoot", 0f); return; }

            if (!TryFindDelivery(player.Position, caller.FirstObject.transform.forward,
                out Vector3 position, out Quaternion rotation))
            { Reply(caller, "phone.mechanic.no_space", 0f); return; }

            _vehicle.ServerResetTo(position, rotation);
            // The cooldown starts only on success. For example, Cooldown 60 at now = 100 blocks
            // this client until 160, and the reply starts a matching 60 s timer on the client.
            _nextCall[caller.ClientId] = now + _config.Cooldown;
            Reply(caller, "phone.mechanic.delivered", _config.Cooldown);
        }

        /// <summary>
        /// Searches 12 directions, 30 degrees apart, around the flattened forward, one ring at a
        /// time from the nearest radius outward, and returns the first spot that passes the ground,
        /// clearance and wheel checks. The rotation faces the flattened forward whether or not a
        /// spot is found.
        /// </summary>
        public bool TryFindDelivery(Vector3 player, Vector3 forward, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = Quaternion.identity;
            // A non-finite x or a height outside -10 to 20 m is rejected before any physics query.
            if (_config == null || float.IsNaN(player.x) || float.IsInfinity(player.x)
                || player.y < -10f || player.y > 20f) return false;
            forward = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
            // A forward pointing straight up or down flattens to almost zero, so world forward is
            // used instead.
            if (forward.sqrMagnitude < .1f) forward = Vector3.forward;
            rotation = Quaternion.LookRotation(forward);
            for (int ring = 0; ring < _config.SearchRings; ring++)
            for (int step = 0; step < 12; step++)
            {
                Vector3 direction = Quaternion.Euler(0f, step * 30f, 0f) * forward;
                // The radius grows by SearchStep per ring. With Distance 6 and SearchStep 2, ring
                // 2 at step 3 tests a point 10 m away, turned 90 degrees to the right of forward.
                Vector3 target = player + direction * (_config.Distance + ring * _config.SearchStep);
                // The ray starts 12 m above the target and is 26 m long, so it finds ground from
                // 12 m above to 14 m below. The surface must be near level (normal y at least
                // 0.95), within 4 m of the player's height, and outdoor ground.
                if (!Physics.Raycast(target + Vector3.up * 12f, Vector3.down, out RaycastHit hit,
                    26f, ~0, QueryTriggerInteraction.Ignore) || hit.normal.y < .95f
                    || Mathf.Abs(hit.point.y - player.y) > 4f || !OutdoorGround(hit.collider)) continue;
                // The box has half extents Clearance and is centred 1.15 m above the hit.
                // Colliders under this vehicle are ignored, so the vehicle's current spot does not
                // block itself.
                var hits = Physics.OverlapBox(hit.point + Vector3.up * 1.15f,
                    _config.Clearance, rotation, ~0, QueryTriggerInteraction.Ignore);
                bool blocked = false;
                foreach (var item in hits)
                    if (!item.transform.IsChildOf(transform)) { blocked = true; break; }
                if (blocked) continue;
                // Базовый профиль: все четыре колеса должны встать на твёрдую поверхность.
                bool solid = true;
                // Offsets are ±1 m sideways and ±2 m lengthwise, turned by the delivery rotation.
                foreach (var foot in new[] { new Vector3(-1f, 0f, -2f), new Vector3(1f, 0f, -2f),
                                             new Vector3(-1f, 0f, 2f), new Vector3(1f, 0f, 2f) })
                {
                    // Each foot ray starts 1 m above its offset point and reaches 1 m below it. A
                    // foot that misses, lands more than 0.2 m off the centre height, or hits
                    // non-outdoor ground fails the spot.
                    if (!Physics.Raycast(hit.point + rotation * foot + Vector3.up, Vector3.down,
                            out RaycastHit footHit, 2f, ~0, QueryTriggerInteraction.Ignore)
                        || Mathf.Abs(footHit.point.y - hit.point.y) > .2f
                        || !OutdoorGround(footHit.collider)) { solid = false; break; }
                }
                if (!solid)
                    continue;
                position = hit.point + Vector3.up * .15f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks from the collider up through its parents, and the nearest ancestor named
        /// Buildings, Roads, Squares or Ground decides. For example, a house collider under Ground
        /// then Buildings reaches Buildings first and is rejected; a collider with none of these
        /// names above it is rejected too.
        /// </summary>
        private static bool OutdoorGround(Collider c)
        {
            for (var t = c.transform; t != null; t = t.parent)
            {
                if (t.name == "Buildings") return false;
                if (t.name == "Roads" || t.name == "Squares" || t.name == "Ground") return true;
            }
            return false;
        }

        [TargetRpc]
        private void Reply(NetworkConnection target, string key, float cooldown)
        {
            // Runs on the calling client; a zero cooldown leaves CooldownRemaining at zero.
            StatusKey = key; IsPending = false; _cooldownUntil = Time.unscaledTime + cooldown;
        }
    }
}
