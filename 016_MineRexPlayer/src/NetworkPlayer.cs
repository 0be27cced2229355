/*
 * Runs one networked player avatar on FishNet, on both the server and the clients. SetLocal
 * decides whether this copy belongs to the local player: it switches local-only components and
 * objects, the rigidbody's kinematic mode and the ragdoll's remote mode. The server writes the
 * synced name, fall count and spectating flags, and change callbacks wired in Awake push them into
 * PlayerSession or the spectator setup on each copy. Teleports, return-to-spawn and fall rescue
 * are requested on the server but always carried out on the owner's copy, and only once the
 * ragdoll is standing. On the server, a claimed identity is bound to its client, the saved profile
 * is restored and then saved again every ProfileSaveSeconds and on shutdown.
 */
using MineRex.Interaction;
using MineRex.Networking;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections;
using MineRex.Core;
using UnityEngine;

namespace MineRex.Player
{
    public sealed class NetworkPlayer : NetworkBehaviour, IPlayerAvatar
    {
        public const string LocalName = "Player";
        public const string RemoteName = "Player (remote)";

        /// <summary>
        /// Passed as the second argument of PlayerNetworkSync.ExpectTeleport each time the server
        /// starts a teleport.
        /// </summary>
        private const float TeleportArrivalWindow = 15f;

        [SerializeField]
        private Rigidbody _body;

        [Tooltip("Компоненты, которые работают только у своего игрока: ввод, движение, камера, взаимодействие…")]
        [SerializeField]
        private Behaviour[] _localOnlyBehaviours = new Behaviour[0];

        [Tooltip("Объекты только своего игрока: камера, HUD")]
        [SerializeField]
        private GameObject[] _localOnlyObjects = new GameObject[0];

        [Tooltip("Рэгдолл работает у всех: у чужих — в удалённом режиме (состояние присылает владелец)")]
        [SerializeField]
        private RagdollController _ragdoll;

        /// <summary>
        /// Stays false until SetLocal first runs, so that first call always applies even though
        /// IsLocal already defaults to false; Start also reads it to tell offline instances from
        /// ones networking has configured.
        /// </summary>
        private bool _applied;
        private PlayerNetworkSync _sync;

        /// <summary>
        /// These SyncVars are written only by server code (ServerSetName, RestoreProfile,
        /// OnKnockedDown, ServerSetSpectating, ServerSetSpectateTarget) and replicate to the
        /// clients.
        /// </summary>
        public readonly SyncVar<string> _playerName = new SyncVar<string>(string.Empty);

        public readonly SyncVar<int> _falls = new SyncVar<int>();

        public readonly SyncVar<bool> _spectating = new SyncVar<bool>();

        /// <summary>
        /// Starts at -1, an id that is never a key in ById, because only OwnerId values of 0 or
        /// more are stored there.
        /// </summary>
        public readonly SyncVar<int> _spectateTarget = new SyncVar<int>(-1);

        /// <summary>
        /// Maps an owner client id to its player. It is static, so all instances in the process
        /// share it. Entries are added in OnStartClient and removed in OnStopClient only while they
        /// still point at that instance, so a newer player registered under the same id is not
        /// dropped.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, NetworkPlayer> ById = new System.Collections.Generic.Dictionary<int, NetworkPlayer>();

        /// <summary>
        /// The id this player was registered under in PlayerSession, kept so LeaveSession removes
        /// exactly that entry.
        /// </summary>
        private int _sessionId = -1;

        public bool IsLocal { get; private set; }

        public string PlayerName
        {
            get { return _playerName.Value; }
        }

        public int Falls
        {
            get { return _falls.Value; }
        }

        public int ClientId
        {
            get { return OwnerId; }
        }

        public bool IsSpectating
        {
            get { return _spectating.Value; }
        }

        public int SpectateTarget
        {
            get { return _spectateTarget.Value; }
        }

        /// <summary>
        /// The null check uses Unity's object equality, so an entry whose player has already been
        /// destroyed also returns false.
        /// </summary>
        public static bool TryFind(int clientId, out NetworkPlayer player)
        {
            return ById.TryGetValue(clientId, out player) && player != null;
        }

        /// <summary>
        /// Runs before the first scene loads, so entries from an earlier play session do not
        /// survive when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ById.Clear();
        }

        [ServerRpc]
        public void ServerSetSpectateTarget(int clientId)
        {
            _spectateTarget.Value = clientId;
        }

        [Server]
        public void ServerSetSpectating(bool spectating)
        {
            _spectating.Value = spectating;
            ApplySpectating(spectating);
        }

        /// <summary>
        /// Every copy turns the capsule into a trigger so the spectator passes through others.
        /// SpectatorGhost is added the first time spectating starts and is only disabled
        /// afterwards, never removed.
        /// </summary>
        private void ApplySpectating(bool spectating)
        {
            CapsuleCollider col;
            if (TryGetComponent<CapsuleCollider>(out col))
            {
                col.isTrigger = spectating;
            }

            SpectatorGhost ghost = GetComponent<SpectatorGhost>();
            if (spectating)
            {
                if (ghost == null)
                {
                    ghost = gameObject.AddComponent<SpectatorGhost>();
                }
                ghost.enabled = true;
            }
            else if (ghost != null)
            {
                ghost.enabled = false;
            }

            // Remote copies stop here; interaction, push, combat and ragdoll are switched only on
            // the owner's copy, which drives them.
            if (!IsLocal)
            {
                return;
            }

            PlayerInteraction interaction;
            if (TryGetComponent<PlayerInteraction>(out interaction))
            {
                interaction.enabled = !spectating;
            }

            PlayerPush push;
            if (TryGetComponent<PlayerPush>(out push))
            {
                push.enabled = !spectating;
            }

            PlayerCombat combat;
            if (TryGetComponent<PlayerCombat>(out combat))
            {
                combat.enabled = !spectating;
            }

            // The ghost's capsule is a trigger, so only the movement's ride spring keeps him on the
            // ground: he gets up and does not fall again while he watches.
            RagdollController ragdoll;
            if (TryGetComponent<RagdollController>(out ragdoll))
            {
                // The ragdoll gets up before its controller is disabled, so the spectator is not
                // left lying down while it is off.
                if (spectating) ragdoll.GetUpNow();
                ragdoll.enabled = !spectating;
            }
        }

        /// <summary>
        /// Handles spectating changes that arrive by replication; the value already set at spawn is
        /// applied directly in OnStartClient.
        /// </summary>
        private void OnSpectatingChanged(bool previous, bool next, bool asServer)
        {
            ApplySpectating(next);
        }

        public Vector3 Position
        {
            get { return transform.position; }
        }

        public bool IsCrouching
        {
            get
            {
                PlayerNetworkSync sync;
                // Reads PlayerNetworkSync on each call and is false when that component is
                // missing.
                return TryGetComponent<PlayerNetworkSync>(out sync) && sync.IsCrouching;
            }
        }

        [Server]
        public void ServerTeleport(Vector3 position, Quaternion rotation)
        {
            PlayerNetworkSync sync;
            if (TryGetComponent<PlayerNetworkSync>(out sync))
            {
                sync.ExpectTeleport(position, TeleportArrivalWindow);
            }
            if (IsOwner)
            {
                TeleportLocal(position, rotation);
                return;
            }
            if (Owner.IsValid)
            {
                TargetTeleport(Owner, position, rotation);
            }
        }

        [TargetRpc]
        private void TargetTeleport(NetworkConnection connection, Vector3 position, Quaternion rotation)
        {
            TeleportLocal(position, rotation);
        }

        [Server]
        public void ServerSetLook(float yaw)
        {
            if (IsOwner)
            {
                SetLookLocal(yaw);
                return;
            }
            if (Owner.IsValid)
            {
                TargetSetLook(Owner, yaw);
            }
        }

        [TargetRpc]
        private void TargetSetLook(NetworkConnection connection, float yaw)
        {
            SetLookLocal(yaw);
        }

        private void SetLookLocal(float yaw)
        {
            PlayerCamera cam;
            if (TryGetComponent<PlayerCamera>(out cam))
            {
                // Pitch is always reset to 0; only the yaw is carried over.
                cam.SetLook(yaw, 0f);
            }
        }

        private void TeleportLocal(Vector3 position, Quaternion rotation)
        {
            // Stops every coroutine on this component, so a teleport still waiting for the ragdoll
            // is replaced by the newest one.
            StopAllCoroutines();
            StartCoroutine(TeleportWhenStanding(position, rotation));
        }

        /// <summary>
        /// Checks once per frame until the ragdoll is up. It then snaps the target to the ground
        /// through PlayerMovement, stands the player up from a seat, and moves the transform and
        /// body with identity rotation, handing the facing to the camera yaw.
        /// </summary>
        private IEnumerator TeleportWhenStanding(Vector3 position, Quaternion rotation)
        {
            while (_ragdoll != null && _ragdoll.IsDown)
            {
                yield return null;
            }

            PlayerMovement movement;
            if (TryGetComponent<PlayerMovement>(out movement))
            {
                position = movement.GroundedPosition(position);
            }

            PlayerSeat seat;
            if (TryGetComponent<PlayerSeat>(out seat) && seat.IsSeated)
            {
                seat.StandLocal(position);
            }

            // Lowers the fall-rescue threshold in Update for destinations below zero. A target at
            // y=-40 gives an offset of -40, so the rescue line moves 40 units down; a target at
            // y=5 gives 0 and leaves it unchanged.
            _rescueFloorOffset = Mathf.Min(0f, position.y);
            transform.SetPositionAndRotation(position, Quaternion.identity);
            if (_body != null)
            {
                _body.position = position;
                // Velocities are cleared only on a simulated body, so the player does not keep the
                // speed of the fall after arriving.
                if (!_body.isKinematic)
                {
                    _body.linearVelocity = Vector3.zero;
                    _body.angularVelocity = Vector3.zero;
                }
            }
            PlayerCamera cam;
            if (TryGetComponent<PlayerCamera>(out cam))
            {
                cam.SetLook(rotation.eulerAngles.y, 0f);
            }
        }

        public bool CanReturnToSpawn
        {
            get
            {
                // True only for the local copy, once the unscaled-time cooldown has passed and the
                // scene has at least one spawn point.
                return IsLocal && Time.unscaledTime >= _unstuckReady && PlayerSpawnPoints.InScene(gameObject.scene).Count > 0;
            }
        }

        /// <summary>
        /// Sets the client-side cooldown from the movement config, or 10 seconds when there is
        /// none, and stands the ragdoll up. A spawned player asks the server to do the return; an
        /// unspawned one runs ReturnToSpawn locally.
        /// </summary>
        public void RequestReturnToSpawn()
        {
            if (!CanReturnToSpawn)
            {
                return;
            }
            float cooldown;
            PlayerMovement movement;
            cooldown = TryGetComponent<PlayerMovement>(out movement) && movement.Config != null ? movement.Config.UnstuckCooldown : 10f;
            _unstuckReady = Time.unscaledTime + cooldown;
            if (_ragdoll != null && _ragdoll.IsDown)
            {
                _ragdoll.GetUpNow();
            }
            if (IsSpawned)
            {
                ServerReturnToSpawnRpc();
                return;
            }
            ReturnToSpawn(false);
        }

        [ServerRpc]
        private void ServerReturnToSpawnRpc()
        {
            // The server keeps its own cooldown field, so the limit holds on the server whatever
            // _unstuckReady says on the client.
            if (Time.unscaledTime < _unstuckServerReady)
            {
                return;
            }
            float cooldown;
            PlayerMovement movement;
            cooldown = TryGetComponent<PlayerMovement>(out movement) && movement.Config != null ? movement.Config.UnstuckCooldown : 10f;
            _unstuckServerReady = Time.unscaledTime + cooldown;
            ReturnToSpawn(true);
        }

        private void ReturnToSpawn(bool networked)
        {
            // An unspawned player has OwnerId -1, which is clamped to 0 before it is passed to
            // Pick.
            PlayerSpawnPoint spawn = PlayerSpawnPoints.Pick(PlayerSpawnPoints.InScene(gameObject.scene), Mathf.Max(0, OwnerId));
            if (spawn == null)
            {
                return;
            }
            PlayerMovementConfig cfg = GetComponent<PlayerMovement>().Config;
            const int Attempts = 25;
            const float GoldenAngle = 137.5f;
            // Tries up to 25 points around the spawn and uses the first one with flat, free
            // ground; if all 25 fail, the player is not moved.
            for (int i = 0; i < Attempts; i++)
            {
                float angle = i * GoldenAngle * Mathf.Deg2Rad;
                // Golden-angle spiral: i=0 is the spawn itself, i=1 is at 137.5° and radius 1.2,
                // i=2 at 275° and radius 1.4, and i=24 reaches radius 5.8.
                Vector3 offset = i == 0 ? Vector3.zero : new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (1f + i * 0.2f);
                // Casts from 2 units above the point down 5 units, so ground is found between 2
                // above and 3 below spawn height; the nearest hit that is not the player's own
                // collider is kept.
                RaycastHit[] hits = Physics.RaycastAll(spawn.transform.position + offset + Vector3.up * 2f, Vector3.down, 5f, cfg.GroundMask, QueryTriggerInteraction.Ignore);
                RaycastHit ground = default(RaycastHit);
                float best = float.MaxValue;
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider.transform.IsChildOf(transform))
                    {
                        continue;
                    }
                    if (hit.distance < best)
                    {
                        ground = hit;
                        best = hit.distance;
                    }
                }
                // Rejects points with no ground or too steep a slope. With MaxSlopeAngle 45 the
                // limit is cos 45° ≈ 0.707, so a 50° slope with normal.y ≈ 0.643 is skipped.
                if (best == float.MaxValue || ground.normal.y < Mathf.Cos(cfg.MaxSlopeAngle * Mathf.Deg2Rad))
                {
                    continue;
                }
                Vector3 target = ground.point + Vector3.up * 0.08f;
                bool blocked = false;
                // Tests a standing-height capsule on all layers, ignoring triggers; any collider
                // outside the player's own hierarchy blocks the point.
                Collider[] nearby = Physics.OverlapCapsule(target + Vector3.up * cfg.Radius, target + Vector3.up * (cfg.StandingHeight - cfg.Radius), cfg.Radius, ~0, QueryTriggerInteraction.Ignore);
                foreach (Collider col in nearby)
                {
                    if (col.transform.IsChildOf(transform))
                    {
                        continue;
                    }
                    blocked = true;
                    break;
                }
                if (blocked)
                {
                    continue;
                }
                if (networked)
                {
                    ServerTeleport(target, spawn.transform.rotation);
                }
                else
                {
                    TeleportLocal(target, spawn.transform.rotation);
                }
                break;
            }
        }

        private void Update()
        {
            // On the server, a player with a bound profile saves it every ProfileSaveSeconds.
            if (_profileId != null && Time.unscaledTime >= _nextProfileSave && IsNetworkSpawned && IsServerInitialized)
            {
                SaveProfile();
            }
            PlayerMovement movement;
            // Fall rescue runs only on the local copy, at most once every 3 seconds of scaled
            // time. With FallRescueHeight -50 and an offset of 0 it fires at y ≤ -50; after a
            // teleport to y=-40 it fires only at y ≤ -90.
            if (!IsLocal || Time.time < _rescueReady || !TryGetComponent<PlayerMovement>(out movement) || movement.Config == null || transform.position.y > movement.Config.FallRescueHeight + _rescueFloorOffset)
            {
                return;
            }
            _rescueReady = Time.time + 3f;
            Vector3 rescue;
            // With no recorded safe position, the player goes to one unit above the world origin.
            rescue = movement.TryGetLastSafePosition(out rescue) ? rescue : Vector3.up;
            Debug.LogWarning(string.Format("[Player] Провалился ниже мира ({0}) — возвращаю на {1}.", transform.position, rescue), this);
            if (_ragdoll != null && _ragdoll.IsDown)
            {
                _ragdoll.GetUpNow();
            }
            NetworkObject net;
            if (TryGetComponent<NetworkObject>(out net) && net.IsSpawned)
            {
                ServerRescueRpc(rescue);
            }
            else
            {
                TeleportLocal(rescue, transform.rotation);
            }
        }

        [ServerRpc]
        private void ServerRescueRpc(Vector3 target)
        {
            PlayerMovement movement;
            Vector3 rescue;
            if (TryGetComponent<PlayerMovement>(out movement) && movement.TryGetLastSafePosition(out rescue))
            {
                ServerTeleport(rescue, transform.rotation);
                return;
            }
            ReturnToSpawn(true);
        }

        public override void Awake()
        {
            base.Awake();
            _sync = GetComponent<PlayerNetworkSync>();
            // The SyncVar callbacks are hooked here so they are in place before replicated values
            // arrive; OnDestroy removes the same handlers.
            _playerName.OnChange += OnPlayerNameChanged;
            _falls.OnChange += OnFallsChanged;
            _spectating.OnChange += OnSpectatingChanged;
            PlayerBodySounds sounds;
            if (!TryGetComponent<PlayerBodySounds>(out sounds))
            {
                gameObject.AddComponent<PlayerBodySounds>();
            }
            if (_ragdoll != null)
            {
                // Every knock-down of the ragdoll goes to OnKnockedDown, which counts it as a fall
                // on the server.
                _ragdoll.KnockedDown += OnKnockedDown;
            }
        }

        private void OnDestroy()
        {
            // _profileId is set only by the server's RestoreProfile, so only the server saves
            // here.
            if (_profileId != null)
            {
                SaveProfile();
            }
            _playerName.OnChange -= OnPlayerNameChanged;
            _falls.OnChange -= OnFallsChanged;
            _spectating.OnChange -= OnSpectatingChanged;
            if (_ragdoll != null)
            {
                _ragdoll.KnockedDown -= OnKnockedDown;
            }
            // LeaveSession is also called from OnStopClient; its _inSession flag turns the second
            // call into a no-op.
            LeaveSession();
        }

        private void Start()
        {
            NetworkObject net;
            // An object that is never networked, as in an offline scene, is treated as the local
            // player unless networking has already called SetLocal.
            if (!_applied && TryGetComponent<NetworkObject>(out net) && !net.GetIsNetworked())
            {
                SetLocal(true);
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // A player spawned with a yaw gets its body rotation reset to identity. One frame
            // later the yaw is passed to the owner's camera, matching the identity-rotation rule
            // in TeleportWhenStanding.
            float spawnYaw = transform.eulerAngles.y;
            if (Mathf.Abs(Mathf.DeltaAngle(spawnYaw, 0f)) > 0.01f)
            {
                transform.rotation = Quaternion.identity;
                if (_body != null)
                {
                    _body.rotation = Quaternion.identity;
                }
                StartCoroutine(SetLookNextFrame(spawnYaw));
            }
        }

        private IEnumerator SetLookNextFrame(float yaw)
        {
            yield return null;
            ServerSetLook(yaw);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Locality is set first so the local-only checks in ApplySpectating and later calls
            // see the correct value.
            SetLocal(IsOwner);
            if (OwnerId >= 0)
            {
                ById[OwnerId] = this;
            }
            ApplySpectating(_spectating.Value);

            UpdateSession();
            if (IsOwner)
            {
                // The owner sends its stored name and identity to the server, which sanitizes the
                // name, makes it unique and binds the identity.
                ServerSetName(PlayerNameStore.Load(), PlayerIdentity.Current);
            }
            else if (GetComponent<PlayerNameTag>() == null)
            {
                // Only remote copies get a name tag.
                gameObject.AddComponent<PlayerNameTag>().Init(this);
            }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            NetworkPlayer mapped;
            if (OwnerId >= 0 && ById.TryGetValue(OwnerId, out mapped) && mapped == this)
            {
                ById.Remove(OwnerId);
            }
            LeaveSession();
        }

        /// <summary>
        /// Server-side map from a claimed player id to the client id holding it; a claim already
        /// held by another client reaches IdentityValidation.Check as boundToOther.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> IdentityBindings = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>
        /// Collects keys to remove, because the dictionary cannot change while it is being
        /// enumerated.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> _pruneBuffer = new System.Collections.Generic.List<string>();
        [ServerRpc]
        private void ServerSetName(string requested, string playerId)
        {
            // Gathers the names of every other connected player through each connection's first
            // object, so the new name is made unique against them.
            System.Collections.Generic.List<string> taken = new System.Collections.Generic.List<string>();
            foreach (NetworkConnection conn in ServerManager.Clients.Values)
            {
                NetworkPlayer other;
                if (conn == Owner || conn.FirstObject == null || !conn.FirstObject.TryGetComponent<NetworkPlayer>(out other))
                {
                    continue;
                }
                taken.Add(other.PlayerName);
            }
            string final = PlayerNameRules.MakeUnique(PlayerNameRules.Sanitize(requested), taken);
            _playerName.Value = final;
            Debug.Log(string.Format("{0}Сервер: игрок клиента #{1} — «{2}».", "[Net] ", OwnerId, final), this);
            PruneIdentityBindings();
            // A client claiming the id it already holds again is not counted as bound to another
            // client.
            bool boundToOther = IdentityBindings.TryGetValue(playerId, out int holder) && holder != OwnerId;
            IdentityCheck idCheck = IdentityValidation.Check(playerId, boundToOther, GetConnectionAddress(OwnerId));
            // Any result other than Accept skips binding and profile restore; the name set above
            // stays in place.
            if (idCheck != IdentityCheck.Accept)
            {
                Debug.LogWarning(string.Format("{0}Сервер: клиент #{1} прислал недопустимый id «{2}» ({3}) — профиль не восстанавливаю.", "[Net] ", OwnerId, playerId, idCheck), this);
                return;
            }
            IdentityBindings[playerId] = OwnerId;
            RestoreProfile(playerId);
        }

        private string GetConnectionAddress(int clientId)
        {
            try
            {
                // A null address or any exception becomes an empty string before it is passed to
                // the check.
                return NetworkManager.TransportManager.Transport.GetConnectionAddress(clientId) ?? string.Empty;
            }
            catch (System.Exception)
            {
                return string.Empty;
            }
        }

        private void PruneIdentityBindings()
        {
            _pruneBuffer.Clear();
            foreach (System.Collections.Generic.KeyValuePair<string, int> pair in IdentityBindings)
            {
                // Drops bindings whose client id is no longer among the server's connected
                // clients.
                if (!ServerManager.Clients.ContainsKey(pair.Value))
                {
                    _pruneBuffer.Add(pair.Key);
                }
            }
            foreach (string key in _pruneBuffer)
            {
                IdentityBindings.Remove(key);
            }
        }

        private void RestoreProfile(string playerId)
        {
            if (!PlayerIdentity.IsValid(playerId))
            {
                return;
            }
            // Set even when no stored profile exists, so a new id starts being saved from now on.
            _profileId = playerId;
            // The first save comes ProfileSaveSeconds after the restore.
            _nextProfileSave = Time.unscaledTime + ProfileSaveSeconds;
            PlayerProfile profile;
            if (!PlayerProfileStore.TryGet(playerId, out profile))
            {
                return;
            }
            _falls.Value = profile.Falls;
            // The saved place is used only when CanRestorePlace allows it for this scene at the
            // current UTC time; the fall count is restored either way.
            if (PlayerProfileStore.CanRestorePlace(profile, gameObject.scene.name, System.DateTime.UtcNow))
            {
                Debug.Log(string.Format("{0}Сервер: «{1}» вернулся — ставлю на прежнее место {2}.", "[Net] ", PlayerName, profile.Position), this);
                ServerTeleport(profile.Position, Quaternion.Euler(0f, profile.Yaw, 0f));
            }
        }

        private const float ProfileSaveSeconds = 10f;
        /// <summary>
        /// A player at or below this height keeps the previously saved place instead of the current
        /// position.
        /// </summary>
        private const float MinSavedPlaceY = -2f;

        private string _profileId;
        private float _unstuckReady;
        private float _unstuckServerReady;
        private float _rescueReady;
        private float _rescueFloorOffset;
        private float _nextProfileSave;

        private void SaveProfile()
        {
            if (string.IsNullOrEmpty(_profileId))
            {
                return;
            }
            PlayerProfile previous;
            PlayerProfileStore.TryGet(_profileId, out previous);
            PlayerProfile profile = new PlayerProfile { Id = _profileId, Name = PlayerName, Falls = Falls, SavedAtUtc = System.DateTime.UtcNow };
            if (transform.position.y > MinSavedPlaceY && PlayerProfileStore.IsWorldPlace(transform.position))
            {
                profile.Scene = gameObject.scene.name;
                profile.Position = transform.position;
                profile.Yaw = _sync.ServerYaw;
            }
            else if (previous != null)
            {
                profile.Scene = previous.Scene;
                profile.Position = previous.Position;
                profile.Yaw = previous.Yaw;
            }
            PlayerProfileStore.Put(profile);
            _nextProfileSave = Time.unscaledTime + ProfileSaveSeconds;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // Saves one last time, then releases the identity only if it is still bound to this
            // owner.
            SaveProfile();
            int holder;
            if (_profileId != null && IdentityBindings.TryGetValue(_profileId, out holder) && holder == OwnerId)
            {
                IdentityBindings.Remove(_profileId);
            }
        }

        private void OnPlayerNameChanged(string previous, string next, bool asServer)
        {
            // Only the client-side notification updates PlayerSession; UpdateSession itself also
            // requires the client to be initialized.
            if (!asServer)
            {
                UpdateSession();
            }
        }

        private void OnKnockedDown()
        {
            // Only the spawned server copy increments the count; clients receive it through
            // OnFallsChanged.
            if (IsNetworkSpawned && IsServerInitialized)
            {
                _falls.Value += 1;
            }
        }

        private void OnFallsChanged(int previous, int next, bool asServer)
        {
            if (!asServer)
            {
                UpdateSession();
            }
        }

        private bool IsNetworkSpawned
        {
            get
            {
                NetworkObject net;
                return TryGetComponent<NetworkObject>(out net) && net.IsSpawned;
            }
        }

        private void UpdateSession()
        {
            PlayerSession session;
            if (!IsClientInitialized || !ServiceLocator.TryGet<PlayerSession>(out session))
            {
                return;
            }
            _sessionId = OwnerId;
            session.Set(_sessionId, _playerName.Value, IsOwner);
            session.SetFalls(_sessionId, _falls.Value);
            _inSession = true;
        }

        private bool _inSession;

        private void LeaveSession()
        {
            if (!_inSession)
            {
                return;
            }
            _inSession = false;
            PlayerSession session;
            if (ServiceLocator.TryGet<PlayerSession>(out session))
            {
                session.Remove(_sessionId);
            }
        }

        public override void OnOwnershipClient(NetworkConnection prevOwner)
        {
            base.OnOwnershipClient(prevOwner);
            // Re-applies locality whenever ownership changes on the client.
            SetLocal(IsOwner);
        }

        /// <summary>
        /// Returns early when locality has already been applied with the same value. A non-local
        /// copy gets a kinematic body with interpolation turned off, a remote-mode ragdoll, and its
        /// local-only objects and behaviours switched off; a local copy gets them back on, with
        /// interpolation left unchanged.
        /// </summary>
        private void SetLocal(bool local)
        {
            if (_applied && IsLocal == local)
            {
                return;
            }
            _applied = true;
            IsLocal = local;
            gameObject.name = local ? LocalName : RemoteName;
            foreach (GameObject obj in _localOnlyObjects)
            {
                if (obj != null)
                {
                    obj.SetActive(local);
                }
            }
            foreach (Behaviour behaviour in _localOnlyBehaviours)
            {
                if (behaviour != null)
                {
                    behaviour.enabled = local;
                }
            }
            if (_body != null)
            {
                _body.isKinematic = !local;
                if (!local)
                {
                    _body.interpolation = RigidbodyInterpolation.None;
                }
            }
            if (_ragdoll != null)
            {
                _ragdoll.SetRemote(!local);
            }
        }
    }
}
