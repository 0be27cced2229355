/*
 * Runs a team delivery game on the server and mirrors its counters to clients through SyncVars.
 * ServerStart puts the crates back on their start points and the van at its start. ServerTick
 * then, in order, rescues a fallen van, pins secured crates to their bay slots, applies rope
 * pulls, advances route progress, samples crate motion, and counts crates inside the destination
 * bounds to set the score and finish. Clients act only through ServerRpcs, which check
 * participation, distance, speed and cooldowns against this shared server state. ServerStop
 * returns the crates and clears the pull and load on the van.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using MineRex.Interaction;
using MineRex.Vehicles;
using UnityEngine;

namespace MineRex.Activities.Delivery
{
    /// <summary>
    /// Доставка: команда грузит коробки в машину (F — ту, что в руках; K — закрепить лежащие в
    /// кузове или выгрузить всё), везёт по маршруту через ворота и выгружает у получателя. Застрявшую
    /// машину тянут (H) или возвращают на дорогу к последним воротам (Home). Очки команды — за
    /// целые коробки у получателя и оставшееся время (DeliveryRules). Маршрут выбирает хост.
    /// </summary>
    public sealed class DeliveryActivity : NetworkBehaviour, IActivity, IActivityDifficulty
    {
        public const string ActivityId = "delivery";

        [SerializeField] private DeliveryConfig _config;

        [Tooltip("Маршруты по сложности: короткий, средний, длинный")]
        [SerializeField] private DeliveryLocation[] _routes = System.Array.Empty<DeliveryLocation>();

        /// <summary>
        /// Written only by the server methods below; clients read them through the public
        /// properties.
        /// </summary>
        public readonly SyncVar<int> _difficulty = new();
        public readonly SyncVar<int> _total = new();
        public readonly SyncVar<int> _delivered = new();
        public readonly SyncVar<int> _broken = new();
        public readonly SyncVar<int> _secured = new();
        public readonly SyncVar<int> _pullers = new();
        public readonly SyncVar<int> _teamScore = new();
        public readonly SyncVar<int> _passedGates = new();
        /// <summary>
        /// Distance travelled along the road in metres (RouteProgressKm divides by 1000); within a
        /// run TickRoute only ever raises it.
        /// </summary>
        public readonly SyncVar<float> _progress = new();

        // Сервер: коробки по местам кузова, доставленные, кто тянет (когда слал), паузы запросов.
        private NetworkedPhysicsProp[] _slots = System.Array.Empty<NetworkedPhysicsProp>();
        /// <summary>
        /// Crates accepted at the destination; a crate stays here and counts as delivered for the
        /// rest of the run, even if it breaks later.
        /// </summary>
        private readonly HashSet<NetworkedPhysicsProp> _arrived = new();
        /// <summary>
        /// Client id to the Time.time of that client's last pull request; TickPull drops entries
        /// older than PullTimeout.
        /// </summary>
        private readonly Dictionary<int, float> _pullSeen = new();
        /// <summary>
        /// Client id to the Time.time before which that client's next cargo request is refused.
        /// </summary>
        private readonly Dictionary<int, float> _cargoReady = new();
        /// <summary>
        /// Seconds each loose crate has moved no faster than LoadingMaxSpeed; it drops to zero on a
        /// fast sample or while carried, and only crates above LoadingSettleTime can be secured by
        /// the toggle.
        /// </summary>
        private readonly Dictionary<NetworkedPhysicsProp, float> _stillFor = new();
        private readonly Dictionary<NetworkedPhysicsProp, Vector3> _lastSample = new();
        /// <summary>
        /// Holds a copy of the _pullSeen keys so TickPull can remove entries while it loops.
        /// </summary>
        private readonly List<int> _buffer = new();

        private ActivityContext _context;
        private ActivityRunner _runner;
        /// <summary>
        /// Route taken when the run starts; the server logic reads this field rather than the Route
        /// property.
        /// </summary>
        private DeliveryLocation _route;
        private float _elapsed;
        private float _sampleTimer;
        /// <summary>
        /// A single Time.time shared by all participants, so one player's recovery starts the
        /// cooldown for everyone.
        /// </summary>
        private float _recoveryReady;
        /// <summary>
        /// Client-side only: TargetCargoFeedback sets these on the receiving client.
        /// </summary>
        private string _feedback = string.Empty;
        private float _feedbackUntil;

        public string Id => ActivityId;
        public DeliveryConfig Config => _config;

        /// <summary>Маршрут текущей сложности; без маршрутов — null.</summary>
        public DeliveryLocation Route => _routes.Length == 0 ? null : _routes[Mathf.Clamp(_difficulty.Value, 0, _routes.Length - 1)];
        public bool UsesLocations => Route != null;
        public int Difficulty => _difficulty.Value;
        public int Total => _total.Value;
        public int Delivered => _delivered.Value;
        public int Broken => _broken.Value;
        /// <summary>
        /// Clamped so it never reports a negative count.
        /// </summary>
        public int Remaining => Mathf.Max(0, _total.Value - _delivered.Value - _broken.Value);
        public int SecuredCount => _secured.Value;
        public int PullerCount => _pullers.Value;
        public int TeamScore => _teamScore.Value;
        public bool RouteComplete => UsesLocations && _passedGates.Value >= Route.RouteGates.Count;
        public float RouteProgressKm => _progress.Value / 1000f;
        public float RouteLengthKm => UsesLocations ? Route.RouteLength / 1000f : 0f;
        public float ReceiptSeconds => _config.ReceiptSeconds;
        public float PullHeartbeat => _config.PullHeartbeat;

        /// <summary>Ключ локализации ответа сервера на свою просьбу о грузе; гаснет через ReceiptSeconds.</summary>
        public string CargoFeedback => Time.unscaledTime < _feedbackUntil ? _feedback : string.Empty;

        /// <summary>В руках своего игрока — груз для машины.</summary>
        public bool LocalHoldsCargo => IsClientInitialized
            && ClientManager.Connection.FirstObject != null
            && ClientManager.Connection.FirstObject.TryGetComponent<PropGrabber>(out var grabber)
            && grabber.Held != null && grabber.Held.VehicleCargo;

        /// <summary>Маршрут меняют до игры и в конце, пока идёт — нельзя.</summary>
        public bool CanChangeDifficulty => _runner != null &&
            (_runner.State == ActivityState.Idle || _runner.State == ActivityState.Lobby || _runner.State == ActivityState.Results);

        public override void Awake()
        {
            _runner = GetComponent<ActivityRunner>();
            if (_config == null || _routes.Length == 0)
                Debug.LogError($"[Activity] {name}: у доставки не заданы конфиг или маршруты.", this);
        }

        public void RequestCycleDifficulty() => CycleDifficultyRpc();
        public void RequestPull(bool pulling) => ServerPullRpc(pulling);
        public void RequestRecovery() => ServerRecoveryRpc();
        public void RequestToggleCargo() => ServerToggleCargoRpc();
        public void RequestLoadHeldCargo() => ServerLoadHeldCargoRpc();

        [ServerRpc(RequireOwnership = false)]
        private void CycleDifficultyRpc(NetworkConnection caller = null)
        {
            // Маршрут выбирает только хост, и только пока не идёт игра.
            if (caller == null || !caller.IsLocalClient || !CanChangeDifficulty || _routes.Length == 0) return;
            // Wraps around: with three routes, difficulty 2 goes back to 0.
            _difficulty.Value = (_difficulty.Value + 1) % _routes.Length;
        }

        public void ServerStart(ActivityContext context)
        {
            _context = context;
            _route = Route;
            _elapsed = 0f;
            _sampleTimer = 0f;
            _recoveryReady = 0f;
            // Slot array is rebuilt on each start, so its size follows the current CargoSlots.
            _slots = new NetworkedPhysicsProp[_config.CargoSlots];
            _arrived.Clear();
            _pullSeen.Clear();
            _cargoReady.Clear();
            _stillFor.Clear();
            _lastSample.Clear();
            // Total is the length of the route's crate list; with no route it stays 0 and
            // ServerTick does nothing.
            _total.Value = _route != null ? _route.Cargo.Length : 0;
            _delivered.Value = _broken.Value = _secured.Value = _pullers.Value = _teamScore.Value = _passedGates.Value = 0;
            _progress.Value = 0f;
            if (_route == null) return;

            // Заказ собран на складе: коробки на своих местах, машина у старта.
            ResetCargo();
            _route.Van.ServerResetTo(_route.VanStart.position, _route.VanStart.rotation);
            // No crate is secured yet, so the van carries no extra mass.
            _route.Van.ServerSetExtraLoad(0f);
        }

        public void ServerTick(float deltaTime)
        {
            if (_context == null || _route == null) return;
            _elapsed += deltaTime;
            var van = _route.Van;

            // Упавшую машину сразу возвращаем на дорогу.
            if (van.transform.position.y < _route.VanStart.position.y - _config.FallRecoveryDepth) Recover();

            // Secured crates are snapped to the van before the pull and route updates, so they
            // follow wherever it moved.
            KeepSlots();
            TickPull(van, deltaTime);
            TickRoute(van.transform.position);
            SampleCargo(deltaTime);

            var delivered = 0;
            var broken = 0;
            var destination = _route.Destination.bounds;
            foreach (var crate in _route.Cargo)
            {
                // A crate is accepted only when it is loose: not broken, not in a slot, not held,
                // and inside the destination bounds. A crate still in the van or in someone's
                // hands is never counted.
                if (!_arrived.Contains(crate) && !crate.IsBrokenNetworked && SlotOf(crate) < 0 && !IsCarried(crate)
                    && destination.Contains(crate.transform.position))
                {
                    // Принятая коробка остаётся у получателя.
                    _arrived.Add(crate);
                    crate.ServerSetInteractionLocked(true);
                }
                // An arrived crate is counted only as delivered, so it cannot also be counted as
                // broken.
                if (_arrived.Contains(crate)) delivered++;
                else if (crate.IsBrokenNetworked) broken++;
            }
            _delivered.Value = delivered;
            _broken.Value = broken;

            var done = DeliveryRules.IsDone(_total.Value, delivered, broken);
            // Without a MaxDuration no time bonus is passed in: secondsLeft is 0.
            var secondsLeft = _context.Rules.MaxDuration > 0f ? Mathf.Max(0f, _context.Rules.MaxDuration - _elapsed) : 0f;
            var score = DeliveryRules.Score(delivered, secondsLeft, done, _config);
            // The synced team score is the score truncated to an int, while each participant's
            // score entry gets the unrounded value.
            _teamScore.Value = (int)score;
            foreach (var clientId in _context.Participants) _context.Scores.Set(clientId, score);
            if (done)
            {
                Debug.Log($"[Activity] {Id}: доставлено {delivered}/{_total.Value}, разбито {broken}, очки {score}.");
                _context.Finish(ActivityStopReason.Finished);
            }
        }

        public void ServerParticipantLeft(int clientId)
        {
            _pullSeen.Remove(clientId);
            _cargoReady.Remove(clientId);
        }

        public void ServerStop(ActivityStopReason reason)
        {
            // Clearing the slots also restores the crates' van collisions before they return to
            // their start points.
            if (_route != null)
            {
                ResetCargo();
                _route.Van.ServerSetExternalPull(false);
                _route.Van.ServerSetExtraLoad(0f);
            }
            _pullSeen.Clear();
            _pullers.Value = 0;
            // With the context cleared, ServerTick and all cargo, pull and recovery RPCs return
            // early until the next start.
            _context = null;
        }

        // --- Груз ---

        [ServerRpc(RequireOwnership = false)]
        private void ServerLoadHeldCargoRpc(NetworkConnection caller = null)
        {
            if (!CanHandleCargo(caller)) return;
            foreach (var crate in _route.Cargo)
            {
                // Only the first crate carried by the caller is loaded, then the method returns.
                if (!crate.ServerIsCarriedBy(caller.ClientId)) continue;
                var slot = FreeSlot(crate);
                if (slot < 0) { TargetCargoFeedback(caller, "delivery.cargo.full"); return; }
                Secure(crate, slot);
                TargetCargoFeedback(caller, "delivery.cargo.loaded");
                return;
            }
        }

        /// <summary>Есть закреплённые — выгрузить всё за машину; нет — закрепить улёгшиеся в кузове.</summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerToggleCargoRpc(NetworkConnection caller = null)
        {
            if (!CanHandleCargo(caller)) return;
            // The same key both loads and unloads: any secured crate means this press unloads
            // every slot.
            if (_secured.Value > 0)
            {
                for (var slot = 0; slot < _slots.Length; slot++)
                    if (_slots[slot] != null) Unload(slot);
                TargetCargoFeedback(caller, "delivery.cargo.unloaded");
                return;
            }

            var loaded = false;
            // Multiplied with each crate's localToWorld matrix to express the crate in van space,
            // where CargoBay is defined.
            var toBay = _route.Van.transform.worldToLocalMatrix;
            foreach (var crate in _route.Cargo)
            {
                // Skips crates that are delivered, broken, held, not yet settled, without a
                // BoxCollider, or not wholly inside the bay volume.
                if (_arrived.Contains(crate) || crate.IsBrokenNetworked || IsCarried(crate)
                    || !_stillFor.TryGetValue(crate, out var still) || still < _config.LoadingSettleTime
                    || !crate.TryGetComponent<BoxCollider>(out var box)
                    || !DeliveryCargoRules.Fits(_config.CargoBay, new Bounds(box.center, box.size), toBay * crate.transform.localToWorldMatrix))
                    continue;
                var slot = FreeSlot(crate);
                // When no slot fits this crate the loop stops, so the remaining crates stay loose.
                if (slot < 0) break;
                Secure(crate, slot);
                loaded = true;
            }
            TargetCargoFeedback(caller, loaded ? "delivery.cargo.loaded" : "delivery.cargo.none");
        }

        /// <summary>Участник у кузова, машина почти стоит, и запросы не чаще CargoRequestCooldown.</summary>
        private bool CanHandleCargo(NetworkConnection caller)
        {
            if (caller == null || _context == null || _route == null || !_context.Participants.Contains(caller.ClientId)
                || !_context.TryGetAvatar(caller.ClientId, out var avatar)) return false;
            if (_cargoReady.TryGetValue(caller.ClientId, out var ready) && Time.time < ready) return false;
            // The cooldown is stamped before the distance and speed checks, so a request refused
            // as far or moving still starts it.
            _cargoReady[caller.ClientId] = Time.time + _config.CargoRequestCooldown;

            var van = _route.Van;
            // Reach is measured to the bay centre in world space, not to the van origin.
            if (Vector3.Distance(avatar.Position, van.transform.TransformPoint(_config.CargoBay.center)) > _config.CargoReach)
            {
                TargetCargoFeedback(caller, "delivery.cargo.far");
                return false;
            }
            if (van.ServerSpeed > _config.LoadingMaxSpeed)
            {
                TargetCargoFeedback(caller, "delivery.cargo.moving");
                return false;
            }
            return true;
        }

        /// <summary>Первое свободное место, куда коробка помещается целиком; нет такого — -1.</summary>
        private int FreeSlot(NetworkedPhysicsProp crate)
        {
            if (!crate.TryGetComponent<BoxCollider>(out var box)) return -1;
            for (var slot = 0; slot < _slots.Length; slot++)
                if (_slots[slot] == null && DeliveryCargoRules.Fits(_config.CargoBay, new Bounds(box.center, box.size),
                        Matrix4x4.TRS(_config.CargoSlot(slot), Quaternion.identity, crate.transform.lossyScale)))
                    return slot;
            return -1;
        }

        private void Secure(NetworkedPhysicsProp crate, int slot)
        {
            // Замок роняет коробку из рук; в кузове она едет вместе с машиной и не мешает ей.
            crate.ServerSetInteractionLocked(true);
            // Kinematic so physics stops moving it; KeepSlots drives its pose each tick from then
            // on.
            crate.GetComponent<Rigidbody>().isKinematic = true;
            IgnoreVan(crate, true);
            _slots[slot] = crate;
            OnSlotsChanged();
            // Snaps the crate into place at once rather than on the next tick.
            KeepSlots();
        }

        private void Unload(int slot)
        {
            var crate = _slots[slot];
            _slots[slot] = null;
            IgnoreVan(crate, false);
            // За задним бортом, рядами по местам кузова; где место занято (там стоит игрок) — вбок от него.
            var local = _config.CargoSlot(slot);
            var van = _route.Van.transform;
            // Puts the crate half a metre up and 1.2 m behind the bay length, in the slot's lane.
            // Example: slot z 1 and bay depth 3 give local z −3.2.
            var spot = van.TransformPoint(new Vector3(local.x, 0.5f, local.z - _config.CargoBay.size.z - 1.2f));
            var half = Vector3.Scale(crate.GetComponent<BoxCollider>().size, crate.transform.lossyScale) * 0.5f;
            // Up to four shifts sideways, each by the crate's width, toward the side of the slot's
            // x sign; triggers are ignored and all layers are tested. After four shifts the crate
            // is placed regardless.
            for (var aside = 0; aside < 4 && Physics.OverlapBox(spot, half, van.rotation, ~0, QueryTriggerInteraction.Ignore).Length > 0; aside++)
                spot += van.right * (Mathf.Sign(local.x) * half.x * 2f);
            crate.ServerRestore(spot, van.rotation);
            // Forgetting the settle time means an unloaded crate must lie still again before the
            // toggle can secure it.
            _stillFor.Remove(crate);
            OnSlotsChanged();
        }

        /// <summary>
        /// Recounts all slots, then updates the synced count and passes the total Rigidbody mass to
        /// the van as extra load.
        /// </summary>
        private void OnSlotsChanged()
        {
            var count = 0;
            var mass = 0f;
            foreach (var crate in _slots)
            {
                if (crate == null) continue;
                count++;
                mass += crate.GetComponent<Rigidbody>().mass;
            }
            _secured.Value = count;
            _route.Van.ServerSetExtraLoad(mass);
        }

        private void KeepSlots()
        {
            var van = _route.Van.transform;
            for (var slot = 0; slot < _slots.Length; slot++)
            {
                if (_slots[slot] == null) continue;
                var body = _slots[slot].GetComponent<Rigidbody>();
                var position = van.TransformPoint(_config.CargoSlot(slot));
                _slots[slot].transform.SetPositionAndRotation(position, van.rotation);
                // Both the transform and the Rigidbody pose are set, so the kinematic body agrees
                // with what is rendered.
                body.position = position;
                body.rotation = van.rotation;
            }
        }

        private void IgnoreVan(NetworkedPhysicsProp crate, bool ignore)
        {
            // Each crate collider is paired with each van collider, so the cost is their product.
            foreach (var mine in crate.GetComponentsInChildren<Collider>())
                foreach (var part in _route.Van.GetComponentsInChildren<Collider>())
                    Physics.IgnoreCollision(mine, part, ignore);
        }

        private void ResetCargo()
        {
            for (var slot = 0; slot < _slots.Length; slot++)
            {
                if (_slots[slot] != null) IgnoreVan(_slots[slot], false);
                _slots[slot] = null;
            }
            for (var i = 0; i < _route.Cargo.Length; i++)
                _route.Cargo[i].ServerRestore(_route.CargoStart[i].position, _route.CargoStart[i].rotation);
            _secured.Value = 0;
        }

        /// <summary>
        /// Returns -1 when the crate is in no slot.
        /// </summary>
        private int SlotOf(NetworkedPhysicsProp crate) => System.Array.IndexOf(_slots, crate);

        /// <summary>
        /// Held means the crate has a valid owner connection or a non-zero carrier count.
        /// </summary>
        private static bool IsCarried(NetworkedPhysicsProp crate) => crate.Owner.IsValid || crate.NetworkCarrierCount > 0;

        /// <summary>Лежащая коробка улеглась, если между замерами двигалась не быстрее LoadingMaxSpeed.</summary>
        private void SampleCargo(float deltaTime)
        {
            _sampleTimer += deltaTime;
            // Works only once per CargoMotionSampleSeconds; speed is distance over the whole
            // interval. Example: 0.1 m moved in 0.5 s is 0.2 m/s, compared with LoadingMaxSpeed.
            if (_sampleTimer < _config.CargoMotionSampleSeconds) return;
            foreach (var crate in _route.Cargo)
            {
                var position = crate.transform.position;
                // A crate's first sample has no previous position, so it starts at zero settle
                // time.
                var slow = _lastSample.TryGetValue(crate, out var last) && !IsCarried(crate)
                    && Vector3.Distance(position, last) / _sampleTimer <= _config.LoadingMaxSpeed;
                _stillFor[crate] = slow ? _stillFor.GetValueOrDefault(crate) + _sampleTimer : 0f;
                _lastSample[crate] = position;
            }
            _sampleTimer = 0f;
        }

        [TargetRpc]
        private void TargetCargoFeedback(NetworkConnection connection, string key)
        {
            _feedback = key;
            _feedbackUntil = Time.unscaledTime + _config.ReceiptSeconds;
        }

        // --- Маршрут ---

        /// <summary>
        /// Ворота проходят по порядку в RouteGateRadius от них. Путь растёт, пока машина на дороге
        /// (не дальше SafeRoadDistance), и не дальше следующих непройденных ворот.
        /// </summary>
        private void TickRoute(Vector3 van)
        {
            var gates = _route.RouteGates;
            // Only the next gate in order is tested, so at most one gate is passed per tick.
            if (_passedGates.Value < gates.Count && Flat(van - gates[_passedGates.Value].position) <= _config.RouteGateRadius)
                _passedGates.Value++;
            var along = _route.DistanceAlongRoad(van);
            // Progress is capped at the distance for one gate beyond those passed, or at
            // RouteLength once all gates are passed, so driving ahead without taking a gate earns
            // nothing.
            var cap = _passedGates.Value < gates.Count ? _route.PassedDistance(_passedGates.Value + 1) : _route.RouteLength;
            // Progress never goes down, and it is at least the distance of the last gate passed,
            // even off the road.
            var progress = Mathf.Max(_progress.Value, _route.PassedDistance(_passedGates.Value));
            // Road distance counts only while the van is within SafeRoadDistance, measured flat,
            // of the road point at that distance.
            if (Flat(van - PointOnRoad(along, out _)) <= _config.SafeRoadDistance) progress = Mathf.Max(progress, Mathf.Min(along, cap));
            if (progress != _progress.Value) _progress.Value = progress;
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerRecoveryRpc(NetworkConnection caller = null)
        {
            if (caller == null || _context == null || _route == null || !_context.Participants.Contains(caller.ClientId)) return;
            if (Time.time < _recoveryReady)
            {
                TargetCargoFeedback(caller, "delivery.recover.wait");
                return;
            }
            _recoveryReady = Time.time + _config.RecoveryCooldown;
            Recover();
        }

        /// <summary>Машина — на дорогу у последних пройденных ворот (до первых — на старт), носом по дороге.</summary>
        private void Recover()
        {
            // Zero or less means no gate is passed yet, so the van goes back to its start pose.
            var at = _route.PassedDistance(_passedGates.Value);
            if (at <= 0f)
                _route.Van.ServerResetTo(_route.VanStart.position, _route.VanStart.rotation);
            else
                _route.Van.ServerResetTo(PointOnRoad(at, out var forward), Quaternion.LookRotation(forward));
            Debug.Log($"[Activity] {Id}: машину вернули на дорогу ({at:0} м).");
            // Secured crates are moved straight away with the van that was just placed.
            KeepSlots();
        }

        /// <summary>Точка дороги на таком пути от начала и направление дороги там.</summary>
        private Vector3 PointOnRoad(float distance, out Vector3 forward)
        {
            var points = _route.RoadPoints;
            forward = Vector3.forward;
            // With no road points this returns the van start, facing world forward.
            if (points.Count == 0) return _route.VanStart.position;
            for (var i = 1; i < points.Count; i++)
            {
                var segment = points[i].position - points[i - 1].position;
                // A zero-length segment keeps the previous direction.
                if (segment.sqrMagnitude > 0f) forward = segment.normalized;
                // On the last segment the distance is clamped to its length. Example: segments of
                // 10 and 5 give 2 m into the second segment for a distance of 12, and its end for
                // 20.
                if (distance <= segment.magnitude || i == points.Count - 1)
                    return points[i - 1].position + forward * Mathf.Min(distance, segment.magnitude);
                distance -= segment.magnitude;
            }
            // Reached only with a single road point.
            return points[0].position;
        }

        // --- Тянуть машину ---

        [ServerRpc(RequireOwnership = false)]
        private void ServerPullRpc(bool pulling, NetworkConnection caller = null)
        {
            if (caller == null || _context == null || _route == null) return;
            // Letting go, leaving the participants, having no avatar or standing beyond PullReach
            // all end this client's pull at once.
            if (!pulling || !_context.Participants.Contains(caller.ClientId) || !_context.TryGetAvatar(caller.ClientId, out var avatar)
                || Flat(avatar.Position - _route.Van.transform.position) > _config.PullReach)
            {
                _pullSeen.Remove(caller.ClientId);
                return;
            }
            // Acts as a heartbeat: TickPull drops the client once no request arrives within
            // PullTimeout.
            _pullSeen[caller.ClientId] = Time.time;
        }

        /// <summary>
        /// Каждый тянущий — верёвка от машины к нему: машина разгоняется к ним на PullAcceleration
        /// (натянута дальше PullMinDistance), не быстрее PullMaxSpeed, и выпрямляется. Молчащий
        /// дольше PullTimeout или ушедший дальше PullReach бросает верёвку.
        /// </summary>
        private void TickPull(Vehicle van, float deltaTime)
        {
            var pull = Vector3.zero;
            _buffer.Clear();
            _buffer.AddRange(_pullSeen.Keys);
            foreach (var clientId in _buffer)
            {
                if (Time.time - _pullSeen[clientId] > _config.PullTimeout || !_context.TryGetAvatar(clientId, out var avatar))
                {
                    _pullSeen.Remove(clientId);
                    continue;
                }
                var rope = avatar.Position - van.transform.position;
                rope.y = 0f;
                if (rope.magnitude > _config.PullReach) _pullSeen.Remove(clientId);
                else if (rope.magnitude > _config.PullMinDistance) pull += rope.normalized;
            }
            if (_pullers.Value != _pullSeen.Count) _pullers.Value = _pullSeen.Count;
            van.ServerSetExternalPull(_pullSeen.Count > 0);
            // No force is applied while no rope is taut or while the van has a valid owner.
            if (pull == Vector3.zero || van.Owner.IsValid) return;

            var body = van.GetComponent<Rigidbody>();
            // The pull is a sum of unit vectors, so two pullers in one direction give twice the
            // acceleration.
            var velocity = body.linearVelocity + pull * (_config.PullAcceleration * deltaTime);
            // Only horizontal speed is clamped to PullMaxSpeed; vertical speed is kept.
            var flat = Vector3.ClampMagnitude(new Vector3(velocity.x, 0f, velocity.z), _config.PullMaxSpeed);
            body.linearVelocity = new Vector3(flat.x, velocity.y, flat.z);
            // The cross product gives the axis that turns the van's up toward world up; below the
            // threshold the van counts as upright.
            var tilt = Vector3.Cross(van.transform.up, Vector3.up);
            if (tilt.sqrMagnitude > 1e-4f) body.angularVelocity += tilt.normalized * (_config.PullUprightAcceleration * deltaTime);
        }

        /// <summary>
        /// Horizontal distance that ignores height.
        /// </summary>
        private static float Flat(Vector3 offset) => new Vector2(offset.x, offset.z).magnitude;
    }
}
