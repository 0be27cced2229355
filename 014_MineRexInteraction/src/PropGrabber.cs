/*
 * Picks up, carries, throws and drops props, and plays impact sounds when props hit things. Grab
 * either joins the prop to an invisible kinematic hand body through a spring-driven
 * ConfigurableJoint, or, for single-holder props held in view, makes the prop kinematic with its
 * colliders off and pins it to the hold anchor every LateUpdate. FixedUpdate moves the hand to the
 * hold point, measures how far the grab point trails behind it, and releases the prop past a break
 * distance; that trailing distance also feeds the carry-speed and leash values. Release undoes the
 * grab, finds a free spot for in-view tools, and queues the holder's self-collision ignores so
 * FixedUpdate can restore them later. The impact-sound component scales volume by collision speed
 * and limits how often it plays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Удержание и перенос интерактивных объектов: предметов (мяч, доска) и орудий
    /// (мольберт, пульверизатор).
    ///
    /// Объект держит RIGID-РУКА (невидимый объект с кинематическим Rigidbody): та движется
    /// в точку удержания и тянет предмет через ConfigurableJoint. Орудия, которые держат
    /// в поле зрения, не тянутся рукой, а ставятся кинематически у якоря удержания.
    /// </summary>
    public sealed class PropGrabber : MonoBehaviour
    {
        [SerializeField] private GrabConfig _config;

        /// <summary>Откуда считается точка удержания (глаза: наклон камеры).</summary>
        [Tooltip("Откуда считается точка удержания (глаза: наклон камеры)")]
        [SerializeField] private Transform _holdOrigin;

        /// <summary>
        /// Kinematic, interpolated body on its own root GameObject, created in Awake. It is the
        /// joint's connected body, is moved to HoldPoint each FixedUpdate and is destroyed in
        /// OnDestroy.
        /// </summary>
        private Rigidbody _hand;
        /// <summary>
        /// Holder colliders that a held prop must not collide with. Awake fills them from this
        /// object's colliders unless CreateProxy has already set them.
        /// </summary>
        private Collider[] _ownColliders;
        private ConfigurableJoint _joint;
        /// <summary>
        /// The prop's angular damping from before the grab, restored when the last holder releases
        /// it.
        /// </summary>
        private float _savedAngularDamping;
        /// <summary>
        /// Horizontal distance from the joint's grab point to the hand. It is updated each
        /// FixedUpdate and is zero when nothing is held or the prop is held in view; it drives the
        /// tether slowdown and the leash tension.
        /// </summary>
        private float _horizontalLag;
        /// <summary>
        /// True while the prop is held kinematically at the anchor instead of by the joint; in that
        /// state _joint stays null.
        /// </summary>
        private bool _inView;

        /// <summary>Смещение предмета, удерживаемого в поле зрения, относительно якоря удержания.</summary>
        private static readonly Vector3 InViewOffset = new Vector3(0.3f, -0.28f, 0.6f);

        public GrabbableProp Held { get; private set; }
        public bool IsHoldingInView => _inView && Held != null;
        public bool IsHolding => Held != null;

        /// <summary>
        /// Множитель скорости переноса: тяжёлый предмет тормозит, при совместной переноске
        /// масса делится между держателями; натянутая нитка тормозит дополнительно.
        /// </summary>
        public float CarrySpeedMultiplier
        {
            get
            {
                // Holding nothing means no slowdown.
                if (!IsHolding)
                    return 1f;
                // The mass factor is computed from this holder's share, given the prop's carrier
                // count, and is then scaled by the tether factor from the current _horizontalLag.
                var multiplier = GrabMath.CarrySpeedMultiplier(
                    GrabMath.MassShare(Held.Body.mass, Held.CarrierCount),
                    _config.HeavyMass, _config.MinSpeedMultiplier);
                return multiplier * GrabMath.TetherMultiplier(
                    _horizontalLag, _config.TetherStartLag, _config.TetherFullLag, _config.TetherMinMultiplier);
            }
        }

        /// <summary>Горизонтальное плечо от точки захвата предмета до руки.</summary>
        public Vector3 LeashDirection { get; private set; }

        /// <summary>Натяжение нитки при совместной переноске (0, если предмет несёт один).</summary>
        public float LeashTension
        {
            get
            {
                // A lone carrier always reports zero tension, whatever the lag.
                return IsHolding && Held.CarrierCount > 1
                    ? GrabMath.LeashTension(
                        _horizontalLag, _config.TetherStartLag, _config.TetherFullLag)
                    : 0f;
            }
        }

        /// <summary>Параметры удержания.</summary>
        internal GrabConfig Config
        {
            get { return _config; }
        }

        /// <summary>Якорь удержания.</summary>
        internal Transform HoldOrigin
        {
            get { return _holdOrigin; }
        }

        /// <summary>Прокси: неактивен при создании — чтобы Awake отработал уже после назначения полей.</summary>
        internal static PropGrabber CreateProxy(string name, GrabConfig config, Collider[] ownColliders)
        {
            var go = new GameObject(name);
            // The object is created inactive so AddComponent defers Awake until SetActive(true),
            // when config, anchor and colliders are already set. Otherwise Awake would find no
            // references and disable the component.
            go.SetActive(false);
            var grabber = go.AddComponent<PropGrabber>();
            grabber._config = config;
            // The proxy's own transform is the anchor, and SetHoldPose moves it.
            grabber._holdOrigin = go.transform;
            // Any non-null array, even an empty one, stops Awake from replacing it with the
            // proxy's own colliders.
            grabber._ownColliders = ownColliders ?? Array.Empty<Collider>();
            go.SetActive(true);
            return grabber;
        }

        internal void SetHoldPose(Vector3 position, Quaternion rotation)
        {
            _holdOrigin.SetPositionAndRotation(position, rotation);
        }

        /// <summary>Точка удержания: перед якорем по направлению взгляда, со смещением по высоте.</summary>
        public Vector3 HoldPoint => _holdOrigin.position +
                                    _holdOrigin.forward * _config.HoldDistance +
                                    Vector3.up * _config.HoldHeightOffset;

        public bool CanGrab(GrabbableProp prop)
        {
            // Grabbing while already holding is allowed only as a swap: the current prop is held
            // in view and the new one is also a single-holder in-view prop. Sharing requires a
            // free slot below MaxHolders. A disabled grabber never grabs, including one that Awake
            // disabled.
            return prop != null && prop != Held &&
                   prop.PickupAllowed &&
                   enabled &&
                   prop.CarrierCount < prop.MaxHolders &&
                   (!IsHolding || (IsHoldingInView && prop.HoldInView && prop.MaxHolders == 1));
        }

        /// <summary>Взять конкретный предмет; <paramref name="grabPoint"/> — точка предмета, которую joint удерживает у руки.</summary>
        public bool Grab(GrabbableProp prop, Vector3 grabPoint)
        {
            if (!CanGrab(prop))
                return false;

            // This is reached only in the in-view swap case that CanGrab allows.
            if (IsHolding)
                Release();

            Held = prop;
            prop.AddHolder(this);
            // If another grabber already holds this prop, the body's damping is already
            // HeldAngularDamping. That holder's saved original is copied instead.
            _savedAngularDamping = prop.Body.angularDamping;
            foreach (PropGrabber other in prop.Holders)
                if (other != this && other.Held == prop) { _savedAngularDamping = other._savedAngularDamping; break; }

            // In-view path: no joint, a kinematic body and disabled colliders. The prop is placed
            // at once rather than waiting for LateUpdate.
            if (prop.HoldInView && prop.MaxHolders == 1)
            {
                _inView = true;
                prop.Body.isKinematic = true;
                SetCollidersEnabled(prop, false);
                PlaceInView();
                return true;
            }

            // The hand is teleported to the hold point first, so the joint drive starts pulling
            // toward the current hold point and not the hand's last position.
            _hand.position = HoldPoint;
            _joint = CreateJoint(prop, grabPoint);
            // Held damping replaces the prop's own while it is carried; Release restores the saved
            // value.
            prop.Body.angularDamping = _config.HeldAngularDamping;
            prop.Body.WakeUp();
            // Holder colliders are ignored while holding, so the carried prop does not push
            // against its holder.
            SetSelfCollision(prop, false);
            return true;
        }

        /// <summary>Отпустить предмет; орудие из поля зрения ставится рядом на свободное место.</summary>
        public void Release()
        {
            GrabbableProp prop = Held;
            // Captured before _inView is cleared, because the damping restore below depends on it.
            bool heldInView = _inView;
            if (prop == null)
                return;

            if (_joint != null)
            {
                // Destroy takes effect at the end of the frame; the field is cleared now.
                Destroy(_joint);
                _joint = null;
            }

            if (_inView)
            {
                _inView = false;
                // Colliders are re-enabled before placement, because the spot search skips
                // disabled colliders when it measures the tool.
                SetCollidersEnabled(prop, true);
                if (prop.Body != null)
                {
                    PlaceReleasedTool(prop);
                    // Self-collision stays ignored after placement; the timed queue below turns it
                    // back on after SelfCollisionDelay.
                    SetSelfCollision(prop, false);
                    // The body becomes dynamic and at rest, so it falls from its new spot without
                    // keeping any motion from the in-view pose.
                    prop.Body.isKinematic = false;
                    prop.Body.linearVelocity = Vector3.zero;
                    prop.Body.angularVelocity = Vector3.zero;
                }
            }

            prop.RemoveHolder(this);
            // Damping is restored only when no holder remains. A released in-view tool gets at
            // least ReleasedToolAngularDamping; for example, a saved 0.05 becomes 1.
            if (prop.Holders.Count == 0 && prop.Body != null)
                prop.Body.angularDamping = heldInView ? Mathf.Max(_savedAngularDamping, ReleasedToolAngularDamping) : _savedAngularDamping;
            // Столкновения с собственными коллайдерами восстанавливаются с задержкой.
            foreach (Collider collider in prop.Colliders)
                _pendingCollisionRestore.Add((collider, Time.time + _config.SelfCollisionDelay));

            Held = null;
            // LeashDirection is not guarded by IsHolding, so it is zeroed here together with the
            // lag.
            _horizontalLag = 0f;
            LeashDirection = Vector3.zero;
        }

        /// <summary>Бросить: отпустить и толкнуть предмет вдоль взгляда.</summary>
        public void Throw()
        {
            GrabbableProp prop = Held;
            if (prop == null)
                return;

            // Release runs first, so an in-view tool is already placed and dynamic, and a
            // joint-held prop is detached before the push.
            Release();

            Vector3 throwImpulse = _holdOrigin.forward *
                                   GrabMath.ThrowSpeed(_config.ThrowImpulse, prop.Body.mass, _config.MaxThrowSpeed);
            // VelocityChange applies the value directly as a velocity change, regardless of mass.
            // Any mass dependence and the MaxThrowSpeed limit come from GrabMath.ThrowSpeed.
            prop.Body.AddForce(throwImpulse, ForceMode.VelocityChange);
            prop.NotifyThrown(throwImpulse);
        }

        private void Awake()
        {
            // Missing references disable the component, which makes CanGrab false and stops
            // FixedUpdate; _hand is then never created.
            if (_config == null || _holdOrigin == null)
            {
                Debug.LogError("PropGrabber: не заданы ссылки.", this);
                enabled = false;
                return;
            }

            if (_ownColliders == null)
                _ownColliders = GetComponents<Collider>();

            // The hand is a separate root object, so it moves only through MovePosition and not
            // with this object's transform.
            var handGo = new GameObject(name + "_GrabHand");
            _hand = handGo.AddComponent<Rigidbody>();
            // Kinematic, so the joint cannot push it back toward the prop.
            _hand.isKinematic = true;
            _hand.interpolation = RigidbodyInterpolation.Interpolate;
        }

        private void OnDisable()
        {
            // Disabling drops the held prop, so neither a joint nor a kinematic in-view prop is
            // left behind.
            Release();
        }

        private void OnDestroy()
        {
            // The hand lives outside this hierarchy, so it must be destroyed explicitly.
            if (_hand != null)
                Destroy(_hand.gameObject);
        }

        private void FixedUpdate()
        {
            // Runs every physics step, even with nothing held, so queued self-collision restores
            // still come due after a release.
            RestoreSelfCollisions();

            if (!IsHolding)
            {
                return;
            }

            Vector3 target = HoldPoint;
            // Moving the kinematic hand with MovePosition lets the joint drive pull the grab point
            // after it.
            _hand.MovePosition(target);

            // Предмет в поле зрения не отпускается расстоянием.
            if (_inView)
            {
                // In-view props report no lag, so they never slow the carrier or tighten the
                // leash.
                LeashDirection = Vector3.zero;
                _horizontalLag = 0f;
                return;
            }

            // Разрыв: точка захвата слишком далеко от руки.
            Vector3 worldAnchor = Held.transform.TransformPoint(_joint.anchor);
            // LeashDirection is the horizontal hand-minus-anchor vector, while the break check
            // below uses the full 3D distance. Example: anchor (0,1,0) and hand (0.6,1.8,0) give
            // LeashDirection (0.6,0,0), lag 0.6 and distance 1.0, so a break distance of 0.8
            // releases the prop.
            LeashDirection = Vector3.ProjectOnPlane(_hand.position - worldAnchor, Vector3.up);
            _horizontalLag = LeashDirection.magnitude;
            // Shared carrying uses its own break distance.
            var breakAt = Held.CarrierCount > 1
                ? _config.SharedBreakDistance
                : _config.BreakDistance;
            // A prop carried via the server is never released by distance here.
            if (!Held.IsCarriedViaServer &&
                Vector3.Distance(worldAnchor, _hand.position) >
                breakAt)
            {
                Release();
            }
        }

        private ConfigurableJoint CreateJoint(GrabbableProp prop, Vector3 grabPoint)
        {
            // The joint sits on the prop with the hand as its connected body. Its anchor is the
            // grab point in prop-local space and connectedAnchor is the hand's origin, so the
            // drives pull the grab point onto the hand.
            var joint = prop.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = _hand;
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = prop.transform.InverseTransformPoint(grabPoint);
            joint.connectedAnchor = Vector3.zero;

            // All axes are free, so only the drives hold the prop; it can swing and be blocked by
            // the world instead of being locked in place.
            joint.xMotion = ConfigurableJointMotion.Free;
            joint.yMotion = ConfigurableJointMotion.Free;
            joint.zMotion = ConfigurableJointMotion.Free;
            joint.angularXMotion = ConfigurableJointMotion.Free;
            joint.angularYMotion = ConfigurableJointMotion.Free;
            joint.angularZMotion = ConfigurableJointMotion.Free;

            // The linear drives are capped by MaxHoldForce, so a heavy or obstructed prop falls
            // behind the hand, and _horizontalLag measures that gap.
            var drive = new JointDrive
            {
                positionSpring = _config.HoldSpring,
                positionDamper = _config.HoldDamper,
                maximumForce = _config.MaxHoldForce
            };
            joint.xDrive = drive;
            joint.yDrive = drive;
            joint.zDrive = drive;
            // The slerp drive keeps the default target rotation, which pulls the prop toward its
            // orientation relative to the hand at joint creation; its force is not capped.
            joint.rotationDriveMode = RotationDriveMode.Slerp;
            joint.slerpDrive = new JointDrive
            {
                positionSpring = _config.RotationSpring,
                positionDamper = _config.RotationDamper,
                maximumForce = float.MaxValue
            };

            // Prop and hand do not collide with each other.
            joint.enableCollision = false;
            joint.enablePreprocessing = false;

            return joint;
        }

        private bool IsHeldCollider(Collider candidate)
        {
            // RestoreSelfCollisions uses this to keep the ignores on a prop that is held again.
            var prop = Held;
            if (prop == null) return false;
            foreach (var c in prop.Colliders)
                if (c == candidate) return true;
            return false;
        }

        /// <summary>
        /// Colliders from released props, each with the time after which collisions with the
        /// holder's colliders are re-enabled. A collider released several times can appear more
        /// than once.
        /// </summary>
        private readonly List<(Collider collider, float restoreTime)> _pendingCollisionRestore =
            new List<(Collider, float)>();

        private void LateUpdate()
        {
            // Runs after Update, so the in-view prop follows the anchor's final pose for the
            // frame.
            if (_inView && Held != null)
                PlaceInView();
        }

        /// <summary>Предмет в поле зрения — у якоря удержания, двигается вместе с ним (кинематика, без коллизий).</summary>
        private void PlaceInView()
        {
            // Example: the offset (0.3,-0.28,0.6) puts the prop 0.3 to the anchor's right, 0.28
            // below and 0.6 ahead, turned with the anchor.
            Vector3 position = _holdOrigin.TransformPoint(InViewOffset);
            Quaternion rotation = _holdOrigin.rotation;
            // Both body and transform are set, so the pose shows at once without waiting for a
            // physics sync.
            Held.Body.isKinematic = true;
            Held.Body.position = position;
            Held.Body.rotation = rotation;
            Held.transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// Ставит отпущенное орудие рядом с игроком на свободное место: перебирает расстояния
        /// и углы от направления взгляда. Если свободного места нет — выталкивает предмет
        /// из пересечений.
        /// </summary>
        private void PlaceReleasedTool(GrabbableProp prop)
        {
            // Pushes pending transform changes into physics, so the bounds and queries below use
            // the current pose.
            Physics.SyncTransforms();

            // The bounds are the union of all enabled solid colliders. When there is none, a 5 cm
            // box at the body position is used instead.
            var bounds = new Bounds(prop.Body.position, Vector3.one * 0.05f);
            bool first = true;
            foreach (var collider in prop.Colliders)
            {
                if (collider == null || collider.isTrigger || !collider.enabled)
                    continue;
                if (first) { bounds = collider.bounds; first = false; }
                else bounds.Encapsulate(collider.bounds);
            }
            // Offset from the body position to the bounds centre, so a candidate centre can be
            // converted back into a body position.
            var offsetToBodyCenter = bounds.center - prop.Body.position;
            // Half-size plus a 2.5 cm margin on each axis.
            var sizeWithMargin = bounds.extents + Vector3.one * 0.025f;

            var horizontal = Vector3.ProjectOnPlane(_holdOrigin.forward, Vector3.up);
            var direction = horizontal.normalized;
            // Looking straight up or down leaves almost no horizontal component. The grabber's own
            // forward is the fallback, then world forward.
            if (direction.sqrMagnitude < 0.01f)
            {
                horizontal = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                direction = horizontal.normalized;
            }
            if (direction.sqrMagnitude < 0.01f)
                direction = Vector3.forward;

            // Tries 24 spots in order: distance 0.85, then 0.55, then 1.1. At each distance it
            // tries the look direction, then ±45°, ±90°, ±135° and behind; the first clear spot
            // wins.
            foreach (var distance in new[] { 0.85f, 0.55f, 1.1f })
            foreach (var deviation in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f })
            {
                // Each candidate centre sits 0.35 below the anchor.
                var center = _holdOrigin.position +
                             Quaternion.AngleAxis(deviation, Vector3.up) * direction * distance -
                             Vector3.up * 0.35f;
                var delta = center - _holdOrigin.position;
                bool clear = true;

                // Sweeps from the anchor to the spot with a sphere whose radius is the padded
                // half-diagonal, ignoring the prop and the holder. Example: extents (0.2,0.3,0.1)
                // pad to (0.225,0.325,0.125), giving a radius of about 0.41.
                foreach (var hit in Physics.SphereCastAll(
                             _holdOrigin.position, sizeWithMargin.magnitude, delta.normalized,
                             delta.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    if (BelongsToProp(hit.collider, prop) || IsOwnCollider(hit.collider))
                        continue;
                    clear = false;
                    break;
                }

                if (!clear)
                    continue;

                // The box at the spot itself must then contain nothing but the prop; here the
                // holder's colliders do count as blockers.
                foreach (var collider in Physics.OverlapBox(
                             center, sizeWithMargin, Quaternion.identity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    if (BelongsToProp(collider, prop))
                        continue;
                    clear = false;
                    break;
                }

                if (!clear)
                    continue;

                // Body and transform are set together and synced, so the new pose is in effect
                // before Release makes the body dynamic.
                prop.Body.position = center - offsetToBodyCenter;
                prop.transform.position = prop.Body.position;
                Physics.SyncTransforms();
                return;
            }

            // Свободного места нет: выталкиваем предмет из пересечений.
            for (int pass = 0; pass < 8; pass++)
            {
                // Up to 8 passes. Each pass pushes the prop out of every overlap it finds, and the
                // loop stops early after a pass with none.
                bool overlapped = false;
                foreach (var collider in prop.Colliders)
                {
                    if (collider == null || collider.isTrigger || !collider.enabled)
                        continue;
                    foreach (var other in Physics.OverlapBox(
                                 collider.bounds.center,
                                 collider.bounds.extents + Vector3.one * 0.025f,
                                 Quaternion.identity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    {
                        // ComputePenetration gives the direction and depth that move this collider
                        // out of the other one; the push adds 2.5 cm beyond that depth.
                        if (BelongsToProp(other, prop) ||
                            !Physics.ComputePenetration(
                                collider, collider.transform.position, collider.transform.rotation,
                                other, other.transform.position, other.transform.rotation,
                                out var normal, out var depth))
                            continue;
                        prop.Body.position += normal * (depth + 0.025f);
                        prop.transform.position = prop.Body.position;
                        // Syncing after each push lets the next penetration test see the moved
                        // prop.
                        Physics.SyncTransforms();
                        overlapped = true;
                    }
                }
                if (!overlapped)
                    return;
            }
        }

        private static bool BelongsToProp(Collider candidate, GrabbableProp prop)
        {
            foreach (var collider in prop.Colliders)
                if (collider == candidate)
                    return true;
            return false;
        }

        private bool IsOwnCollider(Collider candidate)
        {
            // Anything parented under the grabber counts as its own, in addition to the listed own
            // colliders.
            if (candidate.transform.IsChildOf(transform))
                return true;
            foreach (var collider in _ownColliders)
                if (collider == candidate)
                    return true;
            return false;
        }

        private static void SetCollidersEnabled(GrabbableProp prop, bool enabled)
        {
            foreach (var collider in prop.Colliders)
            {
                // Null entries are skipped.
                if (collider != null)
                    collider.enabled = enabled;
            }
        }

        /// <summary>Включает или выключает столкновения предмета с собственными коллайдерами держателя.</summary>
        private void SetSelfCollision(GrabbableProp prop, bool collide)
        {
            // Applies the ignore to every pair of prop collider and holder collider; collide false
            // means the pair is ignored.
            foreach (var propCollider in prop.Colliders)
            foreach (var own in _ownColliders)
            {
                if (propCollider != null && own != null)
                    Physics.IgnoreCollision(propCollider, own, !collide);
            }
        }

        private void RestoreSelfCollisions()
        {
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = _pendingCollisionRestore.Count - 1; i >= 0; i--)
            {
                var pending = _pendingCollisionRestore[i];
                if (Time.time < pending.restoreTime)
                    continue;

                _pendingCollisionRestore.RemoveAt(i);
                // A due entry is removed even when it is skipped: a destroyed collider needs
                // nothing, and a collider of the currently held prop stays ignored.
                if (pending.collider == null || IsHeldCollider(pending.collider))
                    continue;

                foreach (var own in _ownColliders)
                {
                    if (own != null)
                        Physics.IgnoreCollision(pending.collider, own, false);
                }
            }
        }

        /// <summary>
        /// Minimum angular damping for an in-view tool after release.
        /// </summary>
        internal const float ReleasedToolAngularDamping = 1f;
    }

    /// <summary>
    /// Звук удара предмета: громкость по относительной скорости, набор звуков по массе,
    /// с паузой между ударами. Проигрывается локально, без сети.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class PropImpactSound : MonoBehaviour
    {
        /// <summary>
        /// Impacts below 1.8 make no sound. Volume rises linearly to 0.8 at 9 and above, and at
        /// most one sound plays per 0.12 s.
        /// </summary>
        const float MinSpeed = 1.8f, FullSpeed = 9.0f, MaxVolume = 0.8f, Cooldown = 0.12f;

        Rigidbody _body;
        /// <summary>
        /// Negative infinity lets the first impact play without waiting for the cooldown.
        /// </summary>
        float _lastTime = float.NegativeInfinity;
        /// <summary>
        /// -1 means no clip has been picked yet; Pick receives it by reference.
        /// </summary>
        int _lastClip = -1;

        void Awake()
        {
            _body = GetComponent<Rigidbody>();
        }

        void OnCollisionEnter(Collision collision)
        {
            var lib = Core.Sfx.Library;
            // Silent when there is no library or the cooldown is still running.
            if (lib == null || Time.time - _lastTime < Cooldown) return;

            float speed = collision.relativeVelocity.magnitude;
            if (speed < MinSpeed) return;

            // The sound set is chosen by the body's mass.
            var clip = Core.Sfx.Pick(lib.ImpactForMass(_body.mass), ref _lastClip);
            if (clip == null) return;

            // The cooldown starts only when a clip actually plays.
            _lastTime = Time.time;
            // Uses the first contact point, or the object's position when the collision has no
            // contacts.
            Vector3 point = collision.contactCount > 0
                ? collision.GetContact(0).point
                : transform.position;
            // Example: speed 4.5 gives a volume of 0.8 × 0.5 = 0.4. Pitch varies randomly between
            // 0.92 and 1.08.
            Core.Sfx.PlayAt(clip, point,
                MaxVolume * Mathf.Clamp01(speed / FullSpeed),
                UnityEngine.Random.Range(0.92f, 1.08f));
        }
    }
}
