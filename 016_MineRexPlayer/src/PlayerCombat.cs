/*
 * Runs melee combat, drinking and revival for a networked player character. The owning client
 * reads input, plays its own swing at once and sends requests by server RPC. Only the server
 * changes the synced health, fighter state, drunkenness, knife flags and down timer. Each frame
 * Update calls ServerTick on the server and OwnerTick on the owner, then every copy refreshes its
 * third-person knife. The server judges an attack against spawned players first and turns to
 * registered NPCs only when no player is in reach; target RPCs drive the owner's ragdoll down and
 * back up, and observer RPCs play effects for everyone. When the object is not network-spawned, a
 * local editor path plays the punch view only.
 */
using System.Collections.Generic;
using MineRex.Interaction;
using MineRex.Networking;
using FishNet.Object;
using MineRex.Core;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MineRex.Player
{
    /// <summary>
    /// Combat over the network: the server owns HP and knockouts, and picking up
    /// props happens through <see cref="PropGrabber"/>. Owner clients only request
    /// with RPCs (attack, drink, toggle knife, revive), then play out locally.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class PlayerCombat : NetworkBehaviour
    {
        /// <summary>
        /// Scene references that Configure can replace. If _config is null, Update returns at once
        /// and the component does nothing.
        /// </summary>
        [SerializeField] private CombatConfig _config;
        [SerializeField] private PlayerInputReader _input;
        [SerializeField] private PlayerCamera _camera;
        [SerializeField] private RagdollController _ragdoll;
        [SerializeField] private PlayerSeat _seat;
        [SerializeField] private Animator _animator;
        /// <summary>
        /// Cached in Awake. IsNetworkSpawned reads it to choose between the networked path and the
        /// editor-only path.
        /// </summary>
        private NetworkObject _networkObject;

        // Synchronized view state — everyone sees health bars, drunk wobble and
        // the knife in hand.
        public readonly SyncVar<float> _health = new SyncVar<float>(100f);
        /// <summary>
        /// A FighterState stored as a byte and read back through State with a cast. Only the server
        /// writes it: ServerTakeHit, ServerSpiritDown and ServerRecover.
        /// </summary>
        public readonly SyncVar<byte> _state = new SyncVar<byte>();
        /// <summary>
        /// Drunkenness, raised by ServerDrinkRpc and lowered each ServerTick by SoberPerSecond,
        /// never below zero. At or under 0.01 the body sway and camera roll switch off.
        /// </summary>
        public readonly SyncVar<float> _drunk = new SyncVar<float>();
        /// <summary>
        /// Set only by drinking on the server. The knife cannot be toggled while this is false.
        /// </summary>
        public readonly SyncVar<bool> _hasKnife = new SyncVar<bool>();
        public readonly SyncVar<bool> _knifeOut = new SyncVar<bool>();
        /// <summary>
        /// Seconds left while down. ServerTick counts it toward zero, and at zero it calls
        /// ServerRecover.
        /// </summary>
        public readonly SyncVar<float> _downLeft = new SyncVar<float>();

        private PropGrabber _grabber;
        private Rigidbody _body;
        private Transform _cameraTransform;
        /// <summary>
        /// Starts at negative infinity, so the time since the last hit that is passed to Regen is
        /// infinite until the first hit lands.
        /// </summary>
        private float _lastHitTime = float.NegativeInfinity;
        /// <summary>
        /// Marks a knockdown made by ServerSpiritDown. This lets ServerClearSpiritDown end only
        /// those, not ordinary knockouts or deaths.
        /// </summary>
        private bool _spiritDown;
        /// <summary>
        /// Server Time.time before which ServerAttack drops swing requests. It is set from the
        /// punch or knife cooldown.
        /// </summary>
        private float _attackReady;
        /// <summary>
        /// Set by the input event and consumed on the next tick, so CanAct is checked inside Update
        /// rather than in the event callback.
        /// </summary>
        private bool _attackQueued;
        /// <summary>
        /// Whether a prop was held at the end of the previous owner tick. A press that releases a
        /// prop is therefore not also queued as a punch.
        /// </summary>
        private bool _wasHolding;
        /// <summary>
        /// Flips between 0 and 1 on each punch, so back-to-back punches alternate between two
        /// animation variants.
        /// </summary>
        private int _punchIndex;
        /// <summary>
        /// Seconds that interact has been held over a downed body. It is reset whenever the hold,
        /// the target or CanAct breaks.
        /// </summary>
        private float _reviveHold;
        private PlayerCombat _reviveTarget;
        /// <summary>
        /// Running clock shared by Wobble and the camera roll in LateUpdate, so body sway and view
        /// tilt stay in phase. Only Wobble advances it.
        /// </summary>
        private float _swayTime;
        /// <summary>
        /// Created the first time the knife is drawn. After that it is only shown or hidden, never
        /// rebuilt.
        /// </summary>
        private Transform _knife;
        private FirstPersonViewModel _viewModel;

        /// <summary>
        /// False before spawn and in the editor dev rig, where Update takes the offline path.
        /// </summary>
        public bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        /// <summary>When true, no interaction or attack hint is drawn (minigames).</summary>
        public bool SuppressAttackHint { get; set; }

        public float Health => _health.Value;
        /// <summary>
        /// Falls back to 100 when no config is wired, which matches the SyncVar's initial value.
        /// </summary>
        public float MaxHealth => _config != null ? _config.MaxHealth : 100f;
        public FighterState State => (FighterState)_state.Value;
        public float Drunk => _drunk.Value;
        public bool HasKnife => _hasKnife.Value;
        public bool KnifeOut => _knifeOut.Value;
        public CombatConfig Config => _config;

        /// <summary>Seconds left while held down; 0 when standing.</summary>
        public float DownLeft => _downLeft.Value;

        /// <summary>Nearby body being held over (owner only): target and progress.</summary>
        public PlayerCombat ReviveTarget => _reviveTarget;

        /// <summary>
        /// Fraction of the required hold. For example, 0.75 s held against a ReviveHoldSeconds of
        /// 1.5 gives 0.5. It is zero while there is no target.
        /// </summary>
        public float ReviveProgress => _config != null && _reviveTarget != null ? _reviveHold / _config.ReviveHoldSeconds : 0f;

        // --- DRINK ---

        public bool HoldingDrink => _grabber != null && _grabber.Held != null && _grabber.Held.GetComponent<DrinkProp>() != null;

        /// <summary>
        /// Test hooks that reach the private server and RPC paths directly, skipping input events
        /// and the CanAct gate.
        /// </summary>
        internal void ServerAttackForTests(Vector3 aim) => ServerAttack(aim);
        internal FirstPersonViewModel ViewModelForTests => _viewModel;
        internal Transform HeldKnifeForTests => _knife;

        internal void QueueAttackForTests() => _attackQueued = true;

        /// <summary>
        /// Precondition: a prop is being held, because Held is used without a check.
        /// </summary>
        internal void RequestDrinkForTests() => ServerDrinkRpc(_grabber.Held.GetComponent<NetworkObject>());

        internal void RequestToggleKnifeForTests() => ServerToggleKnifeRpc();
        internal void GiveKnifeForTests() => _hasKnife.Value = true;
        internal void RequestReviveForTests(PlayerCombat target) => ServerReviveRpc(target.GetComponent<NetworkObject>());

        /// <summary>Everything the builder can't guess — wired from SceneWiring.</summary>
        public void Configure(
            CombatConfig config,
            PlayerInputReader input,
            PlayerCamera camera,
            RagdollController ragdoll,
            PlayerSeat seat,
            Animator animator)
        {
            // Only stores references. Input events are subscribed in OnEnable, so a reader set
            // here after enabling is not listened to until the component is re-enabled.
            _config = config;
            _input = input;
            _camera = camera;
            _ragdoll = ragdoll;
            _seat = seat;
            _animator = animator;
        }

        public override void Awake()
        {
            base.Awake();
            _networkObject = GetComponent<NetworkObject>();
            // includeInactive is true so a grabber on a disabled child is still found.
            _grabber = GetComponentInChildren<PropGrabber>(true);
            _body = GetComponent<Rigidbody>();
        }

        private void OnEnable()
        {
            // OnDisable removes both handlers from the same _input reference, so the reader must
            // not be swapped while the component is enabled.
            if (_input != null)
            {
                _input.ThrowPressed += OnAttackPressed;
                _input.UsePressed += OnUsePressed;
            }
        }

        private void OnDisable()
        {
            if (_input != null)
            {
                _input.ThrowPressed -= OnAttackPressed;
                _input.UsePressed -= OnUsePressed;
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Health starts full on the server, and clients receive it through the SyncVar.
            _health.Value = MaxHealth;
        }

        private void Update()
        {
            if (_config == null)
            {
                return;
            }

            if (!IsNetworkSpawned)
            {
                // EDITOR DEV PLAY RIG — combat off the wire.
                if (IsLocalView)
                {
                    // Editor rig: only the local body runs. Knife state cannot change without a
                    // server, so only punches are played.
                    UpdateViewModel();
                    if (_attackQueued)
                    {
                        _attackQueued = false;
                        if (CanAct)
                        {
                            PlayAttack(knife: false);
                        }
                    }
                }

                return;
            }

            // On a host both branches run in the same frame, the server tick first and the owner
            // tick second.
            if (IsServerInitialized)
            {
                ServerTick(Time.deltaTime);
            }

            if (IsOwner)
            {
                OwnerTick(Time.deltaTime);
            }

            // Runs on every copy, owner and observers alike, so everyone sees a drawn blade.
            ShowKnife();
        }

        private void OnAttackPressed()
        {
            // Only the body being played locally may queue an attack.
            if (!IsLocalView)
            {
                return;
            }

            // Letting go of a held prop punches nothing; only an empty hand swings.
            if (!_wasHolding && (_grabber == null || !_grabber.IsHolding))
            {
                _attackQueued = true;
            }
        }

        /// <summary>
        /// One gate for attack, use, revive and the offline swing. The fighter must be standing,
        /// not ragdolled, not seated, and not blocked by UI focus.
        /// </summary>
        private bool CanAct =>
            State == FighterState.Fine
            && (_ragdoll == null || !_ragdoll.IsDown)
            && (_seat == null || !_seat.IsSeated)
            && !UiInputFocus.IsBlocking();

        /// <summary>True while this body should be played: the living copy on our own
        /// wire, or the character itself in editor dev mode (no network needed).</summary>
        private bool IsLocalView =>
            IsOwner || (!IsNetworkSpawned && TryGetComponent(out NetworkPlayer player) && player.IsLocal);

        // --- OWNER: input → RPCs → view -------------------------------------

        private void OwnerTick(float deltaTime)
        {
            if (_ragdoll != null)
            {
                // Refreshed every frame so the ragdoll's fall threshold follows drunkenness as it
                // wears off.
                _ragdoll.ImpactThresholdScale = CombatRules.FallThresholdScale(Drunk, _config);
            }

            // Raw Q or gamepad-North read. The reader's UsePressed event also reaches TryUse
            // through OnUsePressed.
            if (UsePressed() && CanAct)
            {
                TryUse();
            }

            if (_attackQueued)
            {
                _attackQueued = false;
                if (CanAct)
                {
                    // Animate the fist now; the server decides when and whether the blow
                    // lands, and everyone else sees this same swing in ObserversAttackRpc.
                    PlayAttack(KnifeOut);
                    // The effect sits at the same 1.3-unit height that ObserversAttackRpc uses, so
                    // the owner and the observers see it in the same place.
                    CombatEffects.Swing(transform.position + Vector3.up * 1.3f, KnifeOut);
                    // The server checks state and cooldown again, so a swing animated here may
                    // still deal nothing.
                    ServerAttackRpc(Aim());
                }
            }

            UpdateViewModel();
            UpdateRevive(deltaTime);
            Wobble(deltaTime);

            // Recorded last, so the next frame's OnAttackPressed can tell a release apart from an
            // empty-handed press.
            _wasHolding = _grabber != null && _grabber.IsHolding;
        }

        private void OnUsePressed()
        {
            if (CanAct)
            {
                TryUse();
            }
        }

        private void TryUse()
        {
            // A held drink takes priority over toggling the knife.
            if (HoldingDrink)
            {
                ServerDrinkRpc(_grabber.Held.GetComponent<NetworkObject>());
            }
            else if (HasKnife)
            {
                ServerToggleKnifeRpc();
            }
        }

        /// <summary>“Use” without fighting the interact action: a dedicated Q key and
        /// gamepad-North, both raw reads so the context switch can't eat them.</summary>
        private static bool UsePressed() =>
            (Keyboard.current != null && Keyboard.current.qKey.wasPressedThisFrame)
            || (Gamepad.current != null && Gamepad.current.buttonNorth.wasPressedThisFrame);

        private Vector3 Aim()
        {
            if (_camera == null)
            {
                // Without a camera, the body's own forward is used as the aim.
                return transform.forward;
            }

            // Flat facing, matching the controller's own move basis.
            return Quaternion.Euler(0f, _camera.Yaw, 0f) * Vector3.forward;
        }

        // --- REVIVAL ---------------------------------------------------------

        private void UpdateRevive(float deltaTime)
        {
            // Cleared every tick, so ReviveTarget is non-null only while a hold over a body is in
            // progress.
            _reviveTarget = null;
            if (_input == null || !_input.InteractHeld || !CanAct)
            {
                _reviveHold = 0f;
                return;
            }

            // Nearest body on the ground within reach.
            float best = _config.ReviveReach;
            // The best distance starts at ReviveReach, measured pivot to pivot. Because of <=, a
            // tie goes to the later collider. Several colliders on one body each resolve to the
            // same PlayerCombat.
            foreach (Collider hit in Physics.OverlapSphere(transform.position, _config.ReviveReach,
                         ~0, QueryTriggerInteraction.Ignore))
            {
                PlayerCombat other = hit.GetComponentInParent<PlayerCombat>();
                // Any state other than Fine counts, so both knocked-out and dead bodies can be
                // revived.
                if (other == null || other == this || other.State == FighterState.Fine)
                {
                    continue;
                }

                float distance = Vector3.Distance(hit.transform.position, transform.position);
                if (distance <= best)
                {
                    best = distance;
                    _reviveTarget = other;
                }
            }

            if (_reviveTarget == null)
            {
                _reviveHold = 0f;
                return;
            }

            // Example: with ReviveHoldSeconds of 2 at 60 fps, about 120 held frames send one RPC.
            // The counter then restarts, so a body still down gets another request after a further
            // 2 s.
            _reviveHold += deltaTime;
            if (_reviveHold >= _config.ReviveHoldSeconds)
            {
                _reviveHold = 0f;
                // The server checks both states and the distance again before reviving.
                ServerReviveRpc(_reviveTarget.GetComponent<NetworkObject>());
            }
        }

        private void Wobble(float deltaTime)
        {
            _swayTime += deltaTime;
            // The clock keeps running even when sway is skipped, so sway resumes mid-phase and not
            // from zero.
            if (Drunk <= 0.01f || _body == null || _body.isKinematic || (_seat != null && _seat.IsSeated))
            {
                return;
            }

            // Two out-of-phase sines keep the lurch from looking mechanical.
            float sway = Mathf.Sin(_swayTime * 0.9f) + 0.5f * Mathf.Sin(_swayTime * 2.3f);
            // The sway sum stays within -1.5 to 1.5. With Drunk 1 and a deltaTime of 0.02, the
            // sideways velocity change peaks at 1.5 × 6 × 0.02 = 0.18 per frame.
            _body.AddForce(transform.right * (sway * 6f * Drunk * deltaTime), ForceMode.VelocityChange);
        }

        private void LateUpdate()
        {
            if (!IsNetworkSpawned || !IsOwner || Drunk <= 0.01f)
            {
                return; // Observers' rigs wobble through their own synced body.
            }

            // Looked up every frame until a camera is found, then cached.
            if (_cameraTransform == null)
            {
                Camera cam = GetComponentInChildren<Camera>();
                _cameraTransform = cam != null ? cam.transform : null;
            }

            if (_cameraTransform != null)
            {
                // Multiplied onto the rotation already set this frame, since LateUpdate runs after
                // Update. With Drunk 1, roll reaches ±7° and pitch ±2.5°.
                float roll = Mathf.Sin(_swayTime * 1.1f) * 7f * Drunk;
                float pitch = Mathf.Sin(_swayTime * 0.7f + 1.0f) * 2.5f * Drunk;
                _cameraTransform.rotation *= Quaternion.Euler(pitch, 0f, roll);
            }
        }

        // --- SERVER: judgement ----------------------------------------------

        [ServerRpc]
        private void ServerAttackRpc(Vector3 aim)
        {
            ServerAttack(aim);
        }

        private void ServerAttack(Vector3 aim)
        {
            // The cooldown is kept from server time, and early or non-Fine requests are dropped
            // without playing anything for observers.
            if (State != FighterState.Fine || Time.time < _attackReady)
            {
                return;
            }

            bool knife = KnifeOut;
            // Example: a PunchCooldown of 0.5 taken at time 10 blocks swings until 10.5. The knife
            // flag is read once, so cooldown, reach, effect and damage all agree.
            _attackReady = Time.time + (knife ? _config.KnifeCooldown : _config.PunchCooldown);
            // Observers see the swing whether or not it connects. The owner is excluded because it
            // already animated it.
            ObserversAttackRpc(knife);

            float reach = knife ? _config.KnifeReach : _config.PunchReach;

            PlayerCombat best = null;
            float bestDistance = float.MaxValue;
            // Scans every spawned network object. The nearest standing, unseated player inside the
            // reach cone is chosen.
            foreach (NetworkObject networkObject in ServerManager.Objects.Spawned.Values)
            {
                PlayerCombat other = networkObject != null
                    ? networkObject.GetComponent<PlayerCombat>()
                    : null;
                if (other == null || other == this || other.State != FighterState.Fine)
                {
                    continue;
                }

                // Seated bodies can't be hit; the server checks its own synced copy.
                if (other.TryGetComponent(out PlayerNetworkSync sync) && sync.ServerSeated)
                {
                    continue;
                }

                if (!CombatRules.InReach(
                        transform.position,
                        aim,
                        other.transform.position,
                        reach,
                        _config.HitAngle))
                {
                    continue;
                }

                float distance = Vector3.Distance(other.transform.position, transform.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = other;
                }
            }

            if (best != null)
            {
                // The knock direction is flat and points toward the victim. It falls back to the
                // aim when both pivots stand at nearly the same spot.
                Vector3 towards = best.transform.position - transform.position;
                towards.y = 0f;
                best.ServerTakeHit(this, towards.sqrMagnitude > 0.001f ? towards.normalized : aim.normalized, knife);
                return;
            }

            // No player in reach — the nearest stranger takes the blow.
            INpcTarget npc = NearestNpc(aim, reach);
            // NPCs are checked only when no player qualified. The hit carries the owner id, the
            // attacker's position, the knife flag, whether Drunk exceeds 0.05, and the attacker's
            // name.
            npc?.ServerTakeHit(new NpcHit(OwnerId, transform.position, knife, Drunk > 0.05f, NameOf(this)));
        }

        private INpcTarget NearestNpc(Vector3 aim, float reach)
        {
            INpcTarget best = null;
            float bestDistance = float.MaxValue;
            IReadOnlyList<INpcTarget> targets = NpcRegistry.Targets;
            for (int i = 0; i < targets.Count; i++)
            {
                INpcTarget npc = targets[i];
                Component component = npc as Component;
                // A target that is not a Component has no transform to measure, so it is skipped
                // along with unhittable ones.
                if (component == null || !npc.IsHittable)
                {
                    continue;
                }

                if (!CombatRules.InReach(transform.position, aim, component.transform.position, reach, _config.HitAngle))
                {
                    continue;
                }

                // A wall between the swing and the man ends it. The player's
                // own body and the man's are not walls.
                Vector3 from = transform.position + Vector3.up * 1.2f;
                // The sight line runs from 1.2 units above the attacker's pivot to 1.1 above the
                // NPC's. Hits under either root are ignored.
                Vector3 to = component.transform.position + Vector3.up * 1.1f - from;
                bool blocked = false;
                foreach (RaycastHit obstruction in Physics.RaycastAll(from, to.normalized, to.magnitude,
                             ~0, QueryTriggerInteraction.Ignore))
                {
                    Transform root = obstruction.collider.transform.root;
                    if (root != transform.root && root != component.transform.root)
                    {
                        blocked = true;
                        break;
                    }
                }

                if (blocked)
                {
                    continue;
                }

                // The nearest NPC that is in the cone and unobstructed wins.
                float distance = Vector3.Distance(component.transform.position, transform.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = npc;
                }
            }

            return best;
        }

        /// <summary>Knocks a standing man down on the spot for a while (server only).</summary>
        [Server]
        public void ServerSpiritDown(float seconds)
        {
            // Only a standing fighter can be put down, so repeat calls while down are ignored.
            if (State != FighterState.Fine)
            {
                return;
            }
            _spiritDown = true;
            _state.Value = (byte)FighterState.KnockedOut;
            _health.Value = 0f;
            // Clamped to 5–180 seconds. For example, 2 becomes 5 and 300 becomes 180.
            _downLeft.Value = Mathf.Clamp(seconds, 5f, 180f);
            _lastHitTime = Time.time;
            // Drops whatever prop was held before the ragdoll goes limp.
            _grabber?.Release();
            if (Owner.IsValid)
            {
                // The owner's ragdoll is held down locally for the clamped time.
                TargetHoldDownRpc(Owner, _downLeft.Value);
            }

            (_ragdoll as IImpactReceiver)?.ReceiveImpact(Vector3.up * 12f);
        }

        /// <summary>Brings a man put down by <see cref="ServerSpiritDown"/> back up early (server only).</summary>
        [Server]
        public void ServerClearSpiritDown()
        {
            // Knockouts and deaths from hits are not cleared here. They still wait for their timer
            // or a revive.
            if (_spiritDown)
            {
                ServerRecover(_config.ReviveHealth);
            }
        }

        /// <summary>
        /// Damage depends on the knife flag and the attacker's drunkenness. Apply returns the
        /// remaining health and a result: Hurt only shoves the body, Killed uses DeadSeconds, and
        /// any other result is treated as a knockout.
        /// </summary>
        private void ServerTakeHit(PlayerCombat attacker, Vector3 direction, bool knife)
        {
            float damage = CombatRules.Damage(knife, attacker.Drunk, _config);
            HitResult result = CombatRules.Apply(_health.Value, damage, knife, out float remaining);

            _health.Value = remaining;
            _lastHitTime = Time.time;

            // Sent for every landed hit, including the finishing ones.
            ObserversGotHitRpc(knife);

            IImpactReceiver impact = _ragdoll as IImpactReceiver;
            if (result == HitResult.Hurt)
            {
                impact?.ReceiveImpact(direction * _config.PunchImpulse);
                return;
            }

            float seconds = result == HitResult.Killed ? _config.DeadSeconds : _config.KnockoutSeconds;
            _state.Value = result == HitResult.Killed ? (byte)FighterState.Dead : (byte)FighterState.KnockedOut;
            _downLeft.Value = seconds;
            if (Owner.IsValid)
            {
                TargetHoldDownRpc(Owner, seconds);
            }

            // The finishing shove adds 10 units of upward push on top of FinishImpulse along the
            // direction.
            impact?.ReceiveImpact(direction * _config.FinishImpulse + Vector3.up * 10f);

            // The chat line is posted only when a text chat service is registered; otherwise the
            // hit goes unannounced.
            if (ServiceLocator.TryGet(out ITextChat chat))
            {
                chat.ServerSystem(
                    result == HitResult.Killed ? "fight.killed" : "fight.ko",
                    NameOf(attacker),
                    NameOf(this));
            }
        }

        [ServerRpc]
        private void ServerReviveRpc(NetworkObject target)
        {
            // The reviver must be standing itself, and the target must carry PlayerCombat.
            if (State != FighterState.Fine || target == null || !target.TryGetComponent(out PlayerCombat other))
            {
                return;
            }

            // Standing checked again — another arm may have gotten there first.
            if (other.State == FighterState.Fine
                || Vector3.Distance(other.transform.position, transform.position) > _config.ReviveReach + 1f)
            {
                // Allows one unit of slack over the owner-side ReviveReach before the request is
                // refused.
                return;
            }

            other.ServerRecover(_config.ReviveHealth);
        }

        // --- DRINK / KNIFE REQUESTS -----------------------------------------

        [ServerRpc]
        private void ServerDrinkRpc(NetworkObject bottle)
        {
            // The bottle must be a DrinkProp within 3 units of this body's pivot, and the drinker
            // must be standing.
            if (State != FighterState.Fine || bottle == null
                || !bottle.TryGetComponent(out DrinkProp drink)
                || Vector3.Distance(bottle.transform.position, transform.position) > 3f)
            {
                return;
            }

            // Vodka uses VodkaStrength, and every other kind uses BeerStrength.
            _drunk.Value = CombatRules.Drink(
                _drunk.Value,
                drink.Kind == DrinkKind.Vodka ? _config.VodkaStrength : _config.BeerStrength);

            // A man who drinks always has the point in his pocket.
            _hasKnife.Value = true;
            ObserversDrankRpc();

            if (bottle.TryGetComponent(out NetworkedPhysicsProp prop))
            {
                // The bottle is sent back to its home pose rather than consumed.
                prop.ServerRestore(drink.Home, drink.HomeRotation);
            }
        }

        [ServerRpc]
        private void ServerToggleKnifeRpc()
        {
            // Refused while down or before any knife was gained.
            if (_hasKnife.Value && State == FighterState.Fine)
            {
                _knifeOut.Value = !_knifeOut.Value;
            }
        }

        // --- TIMERS ----------------------------------------------------------

        private void ServerTick(float deltaTime)
        {
            // While down, the timer runs and regen is paused. Drunkenness wears off in every
            // state.
            if (State != FighterState.Fine)
            {
                _downLeft.Value = Mathf.Max(0f, _downLeft.Value - deltaTime);
                if (_downLeft.Value <= 0f)
                {
                    // A dead body comes back with ReviveHealth, and a knocked-out one with
                    // KnockoutRecoverHealth.
                    ServerRecover(State == FighterState.Dead ? _config.ReviveHealth : _config.KnockoutRecoverHealth);
                }
            }
            else if (_health.Value < MaxHealth)
            {
                // Regen runs only while standing and below max. It receives the time since the
                // last hit.
                _health.Value = CombatRules.Regen(_health.Value, Time.time - _lastHitTime, deltaTime, _config);
            }

            if (_drunk.Value > 0f)
            {
                // Example: Drunk 0.6 with a SoberPerSecond of 0.1 reaches zero after 6 seconds.
                _drunk.Value = Mathf.Max(0f, _drunk.Value - _config.SoberPerSecond * deltaTime);
            }
        }

        /// <summary>
        /// The shared way back up, used by the down timer, the revive RPC and
        /// ServerClearSpiritDown.
        /// </summary>
        private void ServerRecover(float health)
        {
            _spiritDown = false;
            _state.Value = (byte)FighterState.Fine; // set before the owner's GetUp RPC below
            // Health is capped at MaxHealth, whatever amount is passed in.
            _health.Value = Mathf.Min(MaxHealth, health);
            _downLeft.Value = 0f;
            // Restarts the time since the last hit, so regen after getting up starts from zero
            // elapsed time.
            _lastHitTime = Time.time;

            if (Owner.IsValid)
            {
                TargetGetUpRpc(Owner);
            }
        }

        private static string NameOf(PlayerCombat fighter)
        {
            // Falls back to "#" plus the owner id when no player name is set.
            return fighter.TryGetComponent(out NetworkPlayer player) && !string.IsNullOrEmpty(player.PlayerName)
                ? player.PlayerName
                : $"#{fighter.OwnerId}";
        }

        // --- RPCS -----------------------------------------------------------

        [TargetRpc]
        private void TargetHoldDownRpc(FishNet.Connection.NetworkConnection connection, float seconds)
        {
            if (_ragdoll != null)
            {
                // Uses the receiving client's clock, so the ragdoll stays down for the given
                // length from the moment the RPC arrives.
                _ragdoll.HoldDownUntil = Time.time + seconds;
            }
        }

        [TargetRpc]
        private void TargetGetUpRpc(FishNet.Connection.NetworkConnection connection)
        {
            if (_ragdoll != null)
            {
                _ragdoll.GetUpNow();
            }
        }

        /// <summary>The swing, played for everyone who is around to see it — the
        /// attacker has already moved their own arm locally, so only observers.</summary>
        [ObserversRpc(ExcludeOwner = true)]
        private void ObserversAttackRpc(bool knife)
        {
            // Observers play the same swing and effect that OwnerTick already played on the owner.
            PlayAttack(knife);
            CombatEffects.Swing(transform.position + Vector3.up * 1.3f, knife);
        }

        /// <summary>Took the hit: reacting arm, sound and blood for everyone.</summary>
        [ObserversRpc]
        private void ObserversGotHitRpc(bool knife)
        {
            if (_animator != null && _animator.isActiveAndEnabled)
            {
                _animator.SetTrigger(CombatAnimatorParams.GotHitHash);
            }

            // Blood pops from the middle of the body — the character pivot can
            // sit at the feet depending on the rig.
            CombatEffects.Hit(transform.position + Vector3.up * 1.3f, knife);

            // Only the owner's first-person hands flinch. Other clients see just the body trigger
            // and the effect.
            if (IsOwner && _viewModel != null)
            {
                _viewModel.PlayHit();
            }
        }

        [ObserversRpc]
        private void ObserversDrankRpc()
        {
            CombatEffects.Drink(transform.position + Vector3.up * 1.6f);
        }

        // --- VIEW -----------------------------------------------------------

        private void PlayAttack(bool knife)
        {
            if (!knife)
            {
                // Flips only for punches, so a stab leaves the next punch's variant unchanged.
                _punchIndex = 1 - _punchIndex;
            }

            // First-person hands animate only on the body played locally.
            if (IsLocalView && _viewModel != null)
            {
                if (knife)
                {
                    _viewModel.PlayStab();
                }
                else
                {
                    _viewModel.PlayPunch(_punchIndex == 1);
                }
            }

            // The third-person body animates on every copy that has an active animator.
            if (_animator == null || !_animator.isActiveAndEnabled)
            {
                return;
            }

            if (knife)
            {
                _animator.SetTrigger(CombatAnimatorParams.StabHash);
            }
            else
            {
                _animator.SetInteger(CombatAnimatorParams.PunchIndexHash, _punchIndex);
                _animator.SetTrigger(CombatAnimatorParams.PunchHash);
            }
        }

        /// <summary>First-person hands next to the camera, local player with the
        /// camera free only (no ragdoll, not seated, nothing held).</summary>
        private void UpdateViewModel()
        {
            // Built lazily and tried again on later calls while the prefab or camera is missing.
            // An instance without FirstPersonViewModel is destroyed.
            if (_viewModel == null)
            {
                if (_config.FirstPersonPrefab == null || _camera == null || _camera.ViewCamera == null)
                {
                    return;
                }

                GameObject instance = Object.Instantiate(_config.FirstPersonPrefab, _camera.ViewCamera.transform, false);
                instance.name = "FirstPersonView";
                _viewModel = instance.GetComponent<FirstPersonViewModel>();
                if (_viewModel == null)
                {
                    Object.Destroy(instance);
                    return;
                }

                _viewModel.Bind(_camera.ViewCamera, _body);
            }

            // Hands are shown only in plain first person, with the fighter standing, not
            // ragdolled, not seated and holding nothing.
            bool wanted = !_camera.IsThirdPerson
                && !_camera.IsChasing
                && !_camera.InCabin
                && !_camera.IsFocused
                && State == FighterState.Fine
                && (_ragdoll == null || !_ragdoll.IsDown)
                && (_seat == null || !_seat.IsSeated)
                && (_grabber == null || !_grabber.IsHolding);
            _viewModel.SetWanted(wanted);
            _viewModel.SetKnife(KnifeOut);
        }

        private void ShowKnife()
        {
            // Nothing is built until a knife is first drawn, so bodies that never draw one carry
            // no blade object.
            if (_knife == null)
            {
                if (!KnifeOut)
                {
                    return; // Nobody's hand has a blade until it's drawn
                }

                _knife = BuildKnife();
            }

            // The first person has its own blade out in front of the camera —
            // the body one would draw on top of it.
            bool shown = KnifeOut && !(IsOwner && _viewModel != null && _viewModel.Visible);
            // SetActive is called only when the visibility actually changes.
            if (_knife != null && _knife.gameObject.activeSelf != shown)
            {
                _knife.gameObject.SetActive(shown);
            }
        }

        /// <summary>The authored held-knife prefab when one is set, the old
        /// code-built pair otherwise; in the right hand when the rig is humanoid.</summary>
        private Transform BuildKnife()
        {
            // Uses the right-hand bone only on a humanoid rig. Otherwise the blade is parented to
            // the body.
            Transform hand = _animator != null && _animator.isHuman
                ? _animator.GetBoneTransform(HumanBodyBones.RightHand)
                : null;
            Transform parent = hand != null ? hand : transform;

            if (_config.KnifeHeldPrefab != null)
            {
                GameObject instance = Object.Instantiate(_config.KnifeHeldPrefab, parent, false);
                instance.name = "Knife";
                if (hand == null)
                {
                    // Without a hand bone, the prefab is placed at a fixed offset from the body
                    // pivot.
                    instance.transform.localPosition = new Vector3(0.35f, 1.1f, 0.3f);
                }

                return instance.transform;
            }

            Transform root = new GameObject("Knife").transform;
            root.SetParent(parent, false);
            root.localPosition = hand != null ? new Vector3(0f, 0.08f, 0.02f) : new Vector3(0.35f, 1.1f, 0.3f);

            // Looks up the render pipeline shader first and falls back to Standard if it is not
            // found.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");

            // Handle and blade built from plain cubes.
            Part(root, "Handle", new Vector3(0f, 0f, 0f), new Vector3(0.03f, 0.1f, 0.03f), new Material(shader) { color = new Color(0.1f, 0.08f, 0.06f) });
            Part(root, "Blade", new Vector3(0f, 0.13f, 0f), new Vector3(0.012f, 0.16f, 0.035f), new Material(shader) { color = new Color(0.8f, 0.82f, 0.85f) });
            return root;
        }

        private static void Part(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            // The cube's collider is removed so the visual blade takes no part in physics or
            // raycasts.
            Object.Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.GetComponent<Renderer>().sharedMaterial = material;
        }
    }
}
