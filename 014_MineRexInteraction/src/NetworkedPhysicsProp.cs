/*
 * Keeps a physics prop consistent across a FishNet session, with the server deciding who may hold
 * it, where it lands after release and whether it is broken. A single-holder prop moves by
 * transferring network ownership: a client asks for it and simulates the held body itself. Once
 * the prop has had no holders for one extra fixed step, the client sends its final pose and
 * velocity, and the server clamps them around the owner's character before taking ownership back.
 * A shared-carry prop instead gets one server-side proxy grabber per carrying client, steered by
 * eye poses that each client streams at a set rate. The server drops proxies that lose the prop
 * and tells their clients. Break, lock and carrier count live in synced variables, so every
 * observer sees the same state.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>Сетевой физический предмет. Сервер — авторитет взятия, поз и разбития.</summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class NetworkedPhysicsProp : NetworkBehaviour
    {
        /// <summary>
        /// Checked against the caller's first network object, measured to the prop position for
        /// ownership requests and to the snapped grab point for shared carry; it also forms part of
        /// the release clamp radius.
        /// </summary>
        [field: Tooltip("Сервер: дальше этого расстояния от своего персонажа взять предмет нельзя, м")]
        [SerializeField]
        [Min(0.5f)]
        private float _maxGrabDistance = 4f;

        /// <summary>
        /// The send period is 1 / rate of fixed time, so the default of 20 gives one pose every
        /// 0.05 s.
        /// </summary>
        [field: Tooltip("Общая переноска: сколько раз в секунду несущий клиент шлёт положение глаз")]
        [SerializeField]
        [Range(5f, 60f)]
        private float _carryPoseSendRate = 20f;

        /// <summary>
        /// Limits the reported eye position around the character; added to _maxGrabDistance it also
        /// bounds the release position (3 + 4 = 7 m by default).
        /// </summary>
        [field: Tooltip("Сервер: глаза несущего не дальше этого от его персонажа, м (защита от «длинных рук»)")]
        [SerializeField]
        [Min(0.5f)]
        private float _maxHoldOriginOffset = 3f;

        /// <summary>Предмет разбит (состояние переживает перезаход в игру).</summary>
        public readonly SyncVar<bool> _broken = new();

        /// <summary>Сетевой замок взаимодействия: пока он включён, предмет находится на ручном взаимодействии.</summary>
        public readonly SyncVar<bool> _interactionLocked = new();

        /// <summary>Сколько рук держат предмет (пишет сервер, читают наблюдатели).</summary>
        public readonly SyncVar<byte> _carriers = new();

        /// <summary>Предмет заперт для взаимодействия (видно всем наблюдателям).</summary>
        public bool InteractionLocked => IsNetworkSpawned && _interactionLocked.Value;

        /// <summary>Сервер: предмет сейчас несёт заданный клиент.</summary>
        public bool ServerIsCarriedBy(int clientId)
        {
            // Proxies and ownership decisions exist only on the server, so any client call answers
            // false.
            if (!IsServerInitialized)
            {
                return false;
            }

            // Single-holder case: the owner is the one carrying it.
            if (Owner.IsValid && Owner.ClientId == clientId)
            {
                return true;
            }

            // Remote shared carriers are represented by their proxies.
            foreach (NetworkConnection carrier in _carryProxies.Keys)
            {
                if (carrier.ClientId == clientId)
                {
                    return true;
                }
            }

            // The host's own grabber holds the prop directly without a proxy, so it is matched
            // through the owner of its parent network object.
            if (_grabbable != null)
            {
                foreach (PropGrabber grabber in _grabbable.Holders)
                {
                    NetworkObject networkObject = grabber != null ? grabber.GetComponentInParent<NetworkObject>() : null;
                    if (networkObject != null && networkObject.OwnerId == clientId)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Сервер: включает/снимает замок взаимодействия. Включение роняет и отцепляет всех —
        /// анимация заставки должна начинаться с чистого листа.
        /// </summary>
        [Server]
        public void ServerSetInteractionLocked(bool locked)
        {
            // The flag is written before the early return, so unlocking only clears it and leaves
            // current holders alone.
            _interactionLocked.Value = locked;
            if (!locked)
            {
                return;
            }

            // Locking clears every hold: ownership goes back to the server, proxies are destroyed,
            // local holders drop, and the observers RPC makes each client drop too.
            if (Owner.IsValid)
            {
                RemoveOwnership();
            }

            DestroyAllProxies();
            // Zeroed by hand because DestroyAllProxies, unlike DestroyProxy, does not refresh the
            // count.
            _carriers.Value = 0;
            ReleaseLocalHolders();
            ObserversReleaseRpc();
        }

        /// <summary>Сетевой объект запущен сервером и подписан наблюдателем.</summary>
        public bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        /// <summary>Локальная логика может отпускать и бросать предмет.</summary>
        public bool HasAuthority => !IsNetworkSpawned || IsOwner || IsServerInitialized && !Owner.IsValid;

        /// <summary>Предмет занят другим игроком — брать нельзя.</summary>
        public bool IsHeldByOther => IsNetworkSpawned && Owner.IsValid && !IsOwner;

        /// <summary>Синхронизированное состояние разбитости (с сервера).</summary>
        public bool IsBrokenNetworked => IsNetworkSpawned && _broken.Value;

        /// <summary>Сколько рук держат предмет — видно всем наблюдателям (для заставок и HUD).</summary>
        public int NetworkCarrierCount => IsNetworkSpawned ? _carriers.Value : 0;

        /// <summary>Несу предмет в общей переноске: служебное хватание не расценивается как своё владение.</summary>
        public bool IsCarryingShared => _localCarrier != null;

        private bool IsShared => _grabbable != null && _grabbable.IsSharedCarry;

        private Rigidbody _body;
        private NetworkObject _networkObject;
        private GrabbableProp _grabbable;
        private BreakableProp _breakable;
        /// <summary>
        /// Guards a single ServerRelease per ownership; reset on ownership change or when a holder
        /// reappears.
        /// </summary>
        private bool _releaseSent;
        /// <summary>
        /// Local counter of FixedUpdate calls, used only to schedule the delayed release.
        /// </summary>
        private int _fixedFrame;
        /// <summary>
        /// -1 means no release is scheduled.
        /// </summary>
        private int _releaseFrame = -1;

        /// <summary>
        /// Server only: one proxy grabber per carrying client connection.
        /// </summary>
        private readonly Dictionary<NetworkConnection, PropGrabber> _carryProxies = new();
        /// <summary>
        /// Reused buffer for connections whose carry ended, so the dictionary is not modified while
        /// it is enumerated.
        /// </summary>
        private readonly List<NetworkConnection> _endedCarries = new();
        /// <summary>
        /// Set only on a non-host client that joined a shared carry; non-null means pose streaming
        /// is active.
        /// </summary>
        private PropGrabber _localCarrier;
        private float _poseTimer;

        public override void Awake()
        {
            base.Awake();
            _body = GetComponent<Rigidbody>();
            _networkObject = GetComponent<NetworkObject>();
            TryGetComponent(out _grabbable);
            TryGetComponent(out _breakable);

            // Subscribed in Awake and removed in OnDestroy, so break visuals follow every later
            // change of the synced flag.
            _broken.OnChange += OnBrokenChanged;
        }

        private void OnDestroy()
        {
            _broken.OnChange -= OnBrokenChanged;
            // Proxies are separate game objects and would otherwise outlive the prop.
            DestroyAllProxies();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Lets OnClientLeaving drop a departing client's proxy and ownership.
            ServerManager.Objects.OnPreDestroyClientObjects += OnClientLeaving;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // Null-checked because the manager may already be gone during shutdown.
            if (ServerManager != null)
            {
                ServerManager.Objects.OnPreDestroyClientObjects -= OnClientLeaving;
            }

            DestroyAllProxies();
        }

        /// <summary>
        /// Called after a local grabber has taken the prop. A non-shared prop asks for ownership; a
        /// shared one joins the carry through a server proxy.
        /// </summary>
        public void OnLocalGrab(PropGrabber grabber, Vector3 grabPoint)
        {
            if (!IsNetworkSpawned)
            {
                return;
            }

            if (!IsShared)
            {
                RequestOwnership();
                return;
            }

            if (IsServerInitialized)
            {
                // The host's grabber is already a real holder on the server, so nothing is sent.
                return; // хост — это его рука
            }

            _localCarrier = grabber;
            _poseTimer = 0f;
            Transform origin = grabber.HoldOrigin;

            // The grab point goes in prop-local space, so the server re-projects it onto its own
            // copy of the prop.
            ServerJoinCarry(transform.InverseTransformPoint(grabPoint), origin.position, origin.rotation);
        }

        public void OnLocalThrow(Vector3 velocityChange)
        {
            // Only shared carries are handled here; a single-holder throw reaches the server
            // through the ownership release in FixedUpdate.
            if (_localCarrier == null)
            {
                return;
            }

            _localCarrier = null;
            ServerLeaveCarry(velocityChange);
        }

        public void RequestOwnership()
        {
            // Owners and unspawned props send nothing.
            if (IsNetworkSpawned && !IsOwner)
            {
                ServerRequestOwnership();
            }
        }

        public void RequestBreak()
        {
            if (!IsNetworkSpawned)
            {
                return;
            }

            // The host breaks directly; a client must be the owner, because ServerRequestBreak is
            // a ServerRpc that requires ownership. Calls from other clients do nothing.
            if (IsServerInitialized)
            {
                ServerBreak();
            }
            else if (IsOwner)
            {
                ServerRequestBreak();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerRequestOwnership(NetworkConnection caller = null)
        {
            // A caller that already owns the prop is not counted as taken. Shared props are always
            // refused here, since they are carried through ServerJoinCarry.
            bool tooFar = !IsCallerNear(caller, transform.position);
            bool taken = Owner.IsValid && Owner != caller;
            if ((_grabbable == null || !_grabbable.PickupAllowed || _broken.Value || tooFar || taken || IsShared))
            {
                TargetGrabDenied(caller);
                return;
            }

            // From now on the caller's client simulates the body until it sends ServerRelease.
            GiveOwnership(caller);
        }

        [TargetRpc]
        private void TargetGrabDenied(NetworkConnection connection)
        {
            // Undoes the client's optimistic local grab after a refusal.
            _localCarrier = null;
            ReleaseLocalHolders();
        }

        public override void OnOwnershipClient(NetworkConnection prevOwner)
        {
            base.OnOwnershipClient(prevOwner);
            // A new owner starts with no release scheduled or sent.
            _releaseSent = false;
            _releaseFrame = -1;
        }

        private void FixedUpdate()
        {
            // Advances even while unspawned, so the counter only grows.
            _fixedFrame++;

            if (!IsNetworkSpawned || _grabbable == null)
            {
                return;
            }

            // On a host the server tick runs first, then the same frame continues with the host's
            // client-side logic.
            if (IsServerInitialized && IsShared)
            {
                ServerTickCarry();
            }

            if (_localCarrier != null)
            {
                ClientTickCarry();
                return;
            }

            // Any holder cancels a pending release, so a regrab within the delay keeps ownership.
            if (_grabbable.Holders.Count > 0)
            {
                _releaseFrame = -1;
                _releaseSent = false;
                return;
            }

            // Only the owner sends a release, and only once.
            if (!IsOwner || _releaseSent)
            {
                return;
            }

            // First empty frame schedules the release one step later: empty at frame 10 sets 11,
            // and frame 11 sends it if still empty.
            if (_releaseFrame < 0)
            {
                _releaseFrame = _fixedFrame + 1;
                return;
            }

            if (_fixedFrame >= _releaseFrame)
            {
                _releaseSent = true;
                _releaseFrame = -1;
                // Sends the locally simulated state so the server continues the motion from there.
                ServerRelease(_body.position, _body.rotation, _body.linearVelocity, _body.angularVelocity);
            }
        }

        /// <summary>
        /// Plain ServerRpc, so only the owning client may release.
        /// </summary>
        [ServerRpc]
        private void ServerRelease(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
        {
            NetworkObject character = Owner.IsValid ? Owner.FirstObject : null;
            if (character != null)
            {
                Vector3 origin = character.transform.position;
                // Pulls the reported position into a sphere around the character: with defaults a
                // point 10 m away is moved back to 7 m along the same direction.
                position = origin + Vector3.ClampMagnitude(position - origin, _maxHoldOriginOffset + _maxGrabDistance);

                // Searches inactive children too; only linear speed is capped, angular velocity
                // passes through.
                PropGrabber hand = character.GetComponentInChildren<PropGrabber>(true);
                if (hand != null)
                {
                    velocity = Vector3.ClampMagnitude(velocity, hand.Config.MaxThrowSpeed);
                }
            }

            // Ownership returns to the server before the state is applied, so the server simulates
            // from here.
            RemoveOwnership();
            _body.isKinematic = false;
            // Both transform and body are set so the pose takes effect immediately rather than on
            // the next physics sync.
            transform.SetPositionAndRotation(position, rotation);
            _body.position = position;
            _body.rotation = rotation;
            _body.linearVelocity = velocity;
            _body.angularVelocity = angularVelocity;
            if (_grabbable != null && _grabbable.HoldInView)
            {
                // Props held in view get an angular damping of at least 1 after release; a larger
                // existing value is kept.
                _body.angularDamping = Mathf.Max(_body.angularDamping, 1f);
            }
        }

        private void ClientTickCarry()
        {
            // The local grabber dropped or swapped the prop; a zero velocity change tells the
            // server this is a plain release, not a throw.
            if (_localCarrier.Held != _grabbable)
            {
                _localCarrier = null;
                ServerLeaveCarry(Vector3.zero);
                return;
            }

            _poseTimer += Time.fixedDeltaTime;
            // Example: with rate 20 and a 0.02 s fixed step, the timer passes 0.05 s on the third
            // tick, so a pose goes out every third step.
            if (_poseTimer < 1f / _carryPoseSendRate)
            {
                return;
            }

            _poseTimer = 0f;
            Transform origin = _localCarrier.HoldOrigin;
            // Sent over the unreliable channel; a lost pose is simply replaced by the next one.
            ServerCarryPose(origin.position, origin.rotation);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerJoinCarry(Vector3 localGrabPoint, Vector3 eyePosition, Quaternion eyeRotation, NetworkConnection caller = null)
        {
            // Snaps the claimed point onto the nearest enabled collider, and the distance check
            // then uses that snapped point.
            Vector3 grabPoint = ClosestPointOnProp(transform.TransformPoint(localGrabPoint));

            PropGrabber handSource = caller != null && caller.FirstObject != null
                ? caller.FirstObject.GetComponentInChildren<PropGrabber>(true)
                : null;

            // The first matching reason wins; handSource is checked before ContainsKey, so a null
            // caller never reaches the dictionary lookup, which would throw on a null key.
            string denial = _grabbable == null || !_grabbable.PickupAllowed ? "подбор запрещён"
                : _broken.Value ? "разбит"
                : handSource == null ? "нет персонажа"
                : _carryProxies.ContainsKey(caller) ? "уже держит"
                : _grabbable.Holders.Count >= _grabbable.MaxHolders ? "все места заняты"
                : !IsCallerNear(caller, grabPoint) ? "слишком далеко"
                : null;

            if (denial != null)
            {
                LogCarry($"клиенту #{caller?.ClientId} отказано взять {name}: {denial}.");
                TargetGrabDenied(caller);
                return;
            }

            // The proxy copies the caller's grabber config and colliders; its name carries the
            // client id.
            PropGrabber proxy = PropGrabber.CreateProxy($"{name}_CarryProxy_{caller.ClientId}", handSource.Config, handSource.GetComponents<Collider>());
            // The eye pose is clamped to within _maxHoldOriginOffset of the character before the
            // proxy grabs.
            proxy.SetHoldPose(ClampEye(caller, eyePosition), eyeRotation);

            // A failed grab destroys the proxy so none is left without an entry.
            if (!proxy.Grab(_grabbable, grabPoint))
            {
                Destroy(proxy.gameObject);
                LogCarry($"клиенту #{caller.ClientId} отказано взять {name}: рука не взялась.");
                TargetGrabDenied(caller);
                return;
            }

            // Recorded only after a successful grab, then the synced carrier count is refreshed.
            _carryProxies.Add(caller, proxy);
            UpdateCarrierCount();
            LogCarry($"клиент #{caller.ClientId} взялся за {name}, несут: {_grabbable.Holders.Count}, " +
                     $"от руки до точки захвата {Vector3.Distance(proxy.HoldPoint, grabPoint):0.00} м.");
        }

        private static void LogCarry(string message) => Debug.Log($"[Net] Сервер: {message}");

        [ServerRpc(RequireOwnership = false)]
        private void ServerCarryPose(Vector3 eyePosition, Quaternion eyeRotation, Channel channel = Channel.Unreliable, NetworkConnection caller = null)
        {
            // Poses from clients without a proxy are ignored.
            if (caller != null && _carryProxies.TryGetValue(caller, out PropGrabber proxy))
            {
                proxy.SetHoldPose(ClampEye(caller, eyePosition), eyeRotation);
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerLeaveCarry(Vector3 throwVelocityChange, NetworkConnection caller = null)
        {
            if (caller == null || !_carryProxies.TryGetValue(caller, out PropGrabber proxy))
            {
                return;
            }

            // Read before the proxy is destroyed.
            float maxThrow = proxy.Config.MaxThrowSpeed;
            DestroyProxy(caller);

            LogCarry($"клиент #{caller.ClientId} отпустил {name}" +
                     (throwVelocityChange.sqrMagnitude > 0f ? " (бросок)." : "."));

            // The throw is applied only when nonzero and the body is dynamic, capped at the
            // proxy's max throw speed.
            if (throwVelocityChange.sqrMagnitude > 0f && !_body.isKinematic)
            {
                _body.AddForce(Vector3.ClampMagnitude(throwVelocityChange, maxThrow), ForceMode.VelocityChange);
            }
        }

        [TargetRpc]
        private void TargetCarryEnded(NetworkConnection connection)
        {
            // Sent by the server when a proxy lost the prop; the local grabber is released only if
            // it still holds this prop, since it may already hold another.
            if (_localCarrier == null)
            {
                return;
            }

            PropGrabber carrier = _localCarrier;
            _localCarrier = null;
            if (carrier.Held == _grabbable)
            {
                carrier.Release();
            }
        }

        private void ServerTickCarry()
        {
            // Collects first and destroys afterwards, because DestroyProxy removes entries and the
            // dictionary cannot change during enumeration.
            _endedCarries.Clear();
            foreach (KeyValuePair<NetworkConnection, PropGrabber> carry in _carryProxies)
            {
                // Catches proxies already destroyed by Unity as well as those now holding nothing
                // or something else.
                if (carry.Value == null || carry.Value.Held != _grabbable)
                {
                    _endedCarries.Add(carry.Key);
                }
            }

            foreach (NetworkConnection connection in _endedCarries)
            {
                LogCarry($"рука клиента #{connection.ClientId} выпустила {name} (застрял или отстал от руки).");
                DestroyProxy(connection);
                // Disconnected clients are not sent the RPC.
                if (connection.IsActive)
                {
                    TargetCarryEnded(connection);
                }
            }

            // Refreshed every tick, so changes in the host's own holders are synced too.
            UpdateCarrierCount();
        }

        private void UpdateCarrierCount()
        {
            // Capped at 255 to fit a byte, and written only on change to avoid needless sync
            // traffic.
            byte count = (byte)Mathf.Min(_grabbable.Holders.Count, byte.MaxValue);
            if (_carriers.Value != count)
            {
                _carriers.Value = count;
            }
        }

        private Vector3 ClampEye(NetworkConnection caller, Vector3 eyePosition)
        {
            NetworkObject character = caller.FirstObject;
            if (character == null)
            {
                // Without a character the eye position is used unclamped.
                return eyePosition;
            }

            Vector3 origin = character.transform.position;
            // Example: character at the origin, eye reported 5 m up, offset 3 → eye placed 3 m up.
            return origin + Vector3.ClampMagnitude(eyePosition - origin, _maxHoldOriginOffset);
        }

        private Vector3 ClosestPointOnProp(Vector3 point)
        {
            // With no enabled collider the prop's pivot is returned.
            Vector3 closest = transform.position;
            float best = float.MaxValue;
            foreach (Collider geometry in _grabbable.Colliders)
            {
                if (geometry == null || !geometry.enabled)
                {
                    continue;
                }

                Vector3 candidate = geometry.ClosestPoint(point);
                float distance = (candidate - point).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    closest = candidate;
                }
            }

            return closest;
        }

        private bool IsCallerNear(NetworkConnection caller, Vector3 point)
        {
            NetworkObject character = caller != null ? caller.FirstObject : null;
            // A null caller or a missing character counts as too far, so such requests are
            // refused.
            return character != null && Vector3.Distance(character.transform.position, point) <= _maxGrabDistance;
        }

        private void DestroyProxy(NetworkConnection connection)
        {
            if (!_carryProxies.TryGetValue(connection, out PropGrabber proxy))
            {
                return;
            }

            _carryProxies.Remove(connection);
            if (proxy != null)
            {
                proxy.Release();
                Destroy(proxy.gameObject);
            }

            // The synced count is written only on the server and only when a GrabbableProp exists.
            if (_grabbable != null && IsServerInitialized)
            {
                UpdateCarrierCount();
            }
        }

        private void DestroyAllProxies()
        {
            // Does not touch the carrier count; callers that need it zero it themselves.
            foreach (PropGrabber proxy in _carryProxies.Values)
            {
                if (proxy != null)
                {
                    proxy.Release();
                    Destroy(proxy.gameObject);
                }
            }

            _carryProxies.Clear();
        }

        /// <summary>Клиент вышел из игры — его рука не должна остаться у предмета.</summary>
        private void OnClientLeaving(NetworkConnection connection)
        {
            DestroyProxy(connection);

            if (Owner.IsValid && Owner == connection)
            {
                // The prop is made dynamic again so physics resumes after its holder left.
                RemoveOwnership();
                _body.isKinematic = false;
            }
        }

        [ServerRpc]
        private void ServerRequestBreak()
        {
            ServerBreak();
        }

        [Server]
        private void ServerBreak()
        {
            // Breaking twice does nothing.
            if (_broken.Value)
            {
                return;
            }

            if (Owner.IsValid)
            {
                // Breaking takes the prop away from its holder.
                RemoveOwnership();
            }

            _broken.Value = true;
        }

        /// <summary>
        /// Runs wherever the synced flag changes; restore runs only on a true→false change.
        /// </summary>
        private void OnBrokenChanged(bool previous, bool next, bool asServer)
        {
            if (_breakable == null)
            {
                return;
            }

            if (next)
            {
                _breakable.BreakNetworked();
            }
            else if (previous)
            {
                _breakable.RestoreNetworked();
            }
        }

        /// <summary>Сервер: возвращает предмет в исходное состояние — целый, свободный, без рук.</summary>
        public void ServerRestore(Vector3 position, Quaternion rotation)
        {
            // Ignored unless running on the server with the prop spawned.
            if (!IsNetworkSpawned || !IsServerInitialized)
            {
                return;
            }

            _interactionLocked.Value = false;
            if (Owner.IsValid)
            {
                RemoveOwnership();
            }

            DestroyAllProxies();
            _carriers.Value = 0;
            // Holders are released on every client before the prop is made whole again.
            ObserversReleaseRpc();
            _broken.Value = false;
            if (_breakable != null)
            {
                // Called directly as well, because setting an already-false flag raises no change
                // event.
                _breakable.RestoreNetworked();
            }

            _body.isKinematic = false;
            transform.SetPositionAndRotation(position, rotation);
            _body.position = position;
            _body.rotation = rotation;
            // Velocities are zeroed so the prop starts at rest at the given pose.
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
        }

        [ObserversRpc]
        private void ObserversReleaseRpc()
        {
            // Runs on every observer, host included, clearing any shared-carry streaming.
            _localCarrier = null;
            ReleaseLocalHolders();
        }

        private void ReleaseLocalHolders()
        {
            if (_grabbable != null)
            {
                _grabbable.ReleaseAllHolders();
            }
        }
    }
}
