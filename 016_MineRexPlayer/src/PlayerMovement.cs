using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Контроллер игрока: горизонтальное движение, бег, присед, прыжок, парение над землёй.
    /// </summary>
    /// <remarks>
    /// Тело — динамический Rigidbody без трения со стенами; уклон и горка гасятся не удержанием,
    /// а пружиной высоты (<see cref="ProbeGround"/>). Так обычный предмет толкает
    /// игрока физически.
    /// </remarks>
    [RequireComponent(typeof(Rigidbody), typeof(CapsuleCollider))]
    public sealed class PlayerMovement : MonoBehaviour
    {
        /// <summary>Зазор, после которого посадка считается «приседом».</summary>
        private const float CrouchEpsilon = 0.01f;

        /// <summary>Доля радиуса шара, которым ищем землю под ногами.</summary>
        private const float ProbeRadiusFactor = 0.9f;

        /// <summary>
        /// Шар под потолок — почти во весь радиус, чтобы «пролезание» совпадало с тем, что
        /// видно.
        /// </summary>
        private const float CeilingProbeRadiusFactor = 0.95f;

        [SerializeField] private PlayerMovementConfig _config;
        [SerializeField] private PlayerInputReader _input;

        /// <summary>Относительно чего считается «вперёд» (обычно камера). Пусто — сам игрок.</summary>
        [Tooltip("Относительно чего считается «вперёд» (обычно камера). Пусто — сам игрок.")]
        [SerializeField] private Transform _viewReference;

        /// <summary>Визуальная модель (временно — капсула). Масштабируется при приседе.</summary>
        [Tooltip("Визуальная модель (временно — капсула). Масштабируется при приседе.")]
        [SerializeField] private Transform _visual;

        private Rigidbody _rb;
        private CapsuleCollider _collider;
        private PhysicsMaterial _frictionless;
        private RaycastHit _groundHit;

        /// <summary>
        /// Последнее место, где игрок твёрдо стоял на земле, а не на чём-то движущемся.
        /// Им и страхуем провал под мир.
        /// </summary>
        private Vector3 _lastSafePosition;
        private bool _hasSafePosition;

        /// <summary>Расстояние от центра тела до земли под ногами.</summary>
        private float _groundDistance;

        /// <summary>Последнее место, где игрок твёрдо стоял; false — такого ещё не было.</summary>
        public bool TryGetLastSafePosition(out Vector3 position)
        {
            position = _lastSafePosition;
            return _hasSafePosition;
        }

        /// <summary>В тестах — присесть без ввода.</summary>
        internal bool ForceCrouchForTests { get; set; }

        private readonly RaycastHit[] _groundHits = new RaycastHit[8];

        private float _lastGroundedTime = float.NegativeInfinity;
        private float _jumpRequestTime = float.NegativeInfinity;
        private float _groundIgnoreUntil = float.NegativeInfinity;

        /// <summary>
        /// До какого момента огрёб ударом такой силы, что сил тронуться нет. Так толчок игрока
        /// — именно толчок: игрок отлетает заметно, а не возвращается в полную скорость сам.
        /// </summary>
        private float _staggerUntil = float.NegativeInfinity;

        /// <summary>Точка, где центр тела стоял бы над землёй под <paramref name="point"/>.</summary>
        public Vector3 GroundedPosition(Vector3 point)
        {
            // Falls back to a 1.8 m height and every layer when no config is assigned, so this can
            // be called before the component is set up.
            float half = (_config != null ? _config.StandingHeight : 1.8f) * 0.5f;
            LayerMask mask = _config != null ? _config.GroundMask : (LayerMask)~0;
            // The ray starts one metre above the point, so ground slightly above the requested
            // spot is still found; it reaches 8 m, so the lowest ground it can find is 7 m below
            // the point.
            int hit = Physics.RaycastNonAlloc(point + Vector3.up, Vector3.down, _groundHits,
                8f, mask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            Vector3 at = point;
            for (int i = 0; i < hit; i++)
            {
                RaycastHit candidate = _groundHits[i];
                // Keeps the closest hit that passes the filters below, because RaycastNonAlloc
                // does not return hits in distance order.
                if (candidate.distance >= nearest) continue;
                if (candidate.collider.transform.IsChildOf(transform)) continue;
                if (IsLightLoose(candidate.rigidbody)) continue;
                if (IsHeldProp(candidate.collider)) continue;
                nearest = candidate.distance;
                at = candidate.point;
            }
            // No ground was found: lift the point by half a height anyway, so the body's centre is
            // never placed at foot level.
            if (nearest == float.MaxValue) return point + Vector3.up * half;
            // The extra 0.05 m puts the feet just above the surface. With the default 1.8 m height
            // the centre lands 0.95 m above the hit point.
            return at + Vector3.up * (half + 0.05f);
        }

        /// <summary>Стоит ли игрок на земле (прилипание по пружине высоты).</summary>
        public bool IsGrounded { get; private set; }

        /// <summary>Сел ли игрок: текущая высота заметно ниже стоячей.</summary>
        public bool IsCrouching => _currentHeight < _config.StandingHeight - CrouchEpsilon;

        /// <summary>Натянуть поводок: направление <paramref name="away"/> и сила <paramref name="tension"/> (0–1); сила 0 — снять.</summary>
        public void SetLeash(Vector3 away, float tension)
        {
            // Only the horizontal part is kept, so the leash never pulls the player up or down.
            _leashAway = Vector3.ProjectOnPlane(away, Vector3.up);
            _leashTension = tension;
        }

        /// <summary>Дать удару эффект: сильный толчок на <paramref name="duration"/> секунд гасит управление.</summary>
        public void Stagger(float duration)
        {
            // Max keeps the longer of the current and the new stagger. A short hit never cuts off
            // a longer one that is still running.
            _staggerUntil = Mathf.Max(_staggerUntil, Time.time + duration);
        }

        /// <summary>Огрёб ли игрок сильный толчок и ещё не встал на ноги.</summary>
        public bool IsStaggered => Time.time < _staggerUntil;

        /// <summary>Текущая высота капсулы, м.</summary>
        public float CurrentHeight => _currentHeight;

        /// <summary>Конфиг параметров.</summary>
        public PlayerMovementConfig Config => _config;

        /// <summary>Выносливость бега: тратится на бег, восстанавливается без бега.</summary>
        public SprintStamina Stamina { get; } = new SprintStamina();

        /// <summary>Можно ли сейчас прыгать. Активности выключают прыжок, чтобы он не ломал их собственную механику.</summary>
        public bool JumpEnabled { get; set; } = true;

        /// <summary>Множитель скорости от активностей. 1 — как всегда.</summary>
        public float SpeedMultiplier { get; set; } = 1f;

        /// <summary>Текущая скорость центра тела.</summary>
        public Vector3 Velocity => _rb.linearVelocity;

        /// <summary>Текущая горизонтальная скорость, м/с (для анимации).</summary>
        public float HorizontalSpeed
        {
            get
            {
                Vector3 v = _rb.linearVelocity;
                return new Vector3(v.x, 0f, v.z).magnitude;
            }
        }

        private float _currentHeight;

        /// <summary>
        /// Направление «от поводка» и сила тяги.
        /// </summary>
        private Vector3 _leashAway;
        private float _leashTension;

        private void Awake()
        {
            _rb = GetComponent<Rigidbody>();
            _collider = GetComponent<CapsuleCollider>();

            // Without a config or input every FixedUpdate step would throw, so the component turns
            // itself off instead.
            if (_config == null || _input == null)
            {
                Debug.LogError("PlayerMovement: не заданы конфиг или ввод.", this);
                enabled = false;
                return;
            }

            _rb.mass = _config.Mass;
            // Rotation is frozen so the upright capsule never tips over from contacts; turning
            // comes only from the view basis in ApplyMove.
            _rb.constraints = RigidbodyConstraints.FreezeRotation;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous detection keeps a fast fall or a push from carrying the body through thin
            // colliders.
            _rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            _rb.useGravity = true;

            // Трения со стенами нет: иначе влетание в стену гасит импульс на корню.
            _frictionless = new PhysicsMaterial("PlayerFrictionless")
            {
                dynamicFriction = 0f,
                staticFriction = 0f,
                frictionCombine = PhysicsMaterialCombine.Minimum,
                bounciness = 0f,
                bounceCombine = PhysicsMaterialCombine.Minimum
            };
            // The material is created per instance and destroyed in OnDestroy, so each player owns
            // exactly one copy.
            _collider.sharedMaterial = _frictionless;

            // The height starts at standing so the collider matches the config before the first
            // physics step.
            _currentHeight = _config.StandingHeight;
            ApplyBodyShape();
        }

        private void OnEnable()
        {
            if (_input != null)
            {
                // Subscription is paired with OnDisable, so a disabled controller never records
                // jump presses.
                _input.JumpPressed += OnJumpPressed;
            }
        }

        private void OnDisable()
        {
            if (_input != null)
            {
                _input.JumpPressed -= OnJumpPressed;
            }
        }

        private void OnDestroy()
        {
            if (_frictionless != null)
            {
                Destroy(_frictionless);
            }
        }

        private void FixedUpdate()
        {
            float deltaTime = Time.fixedDeltaTime;

            // Crouch runs first, so the ground probe and the speed choice see this step's body
            // height.
            UpdateCrouch(deltaTime);
            ProbeGround();
            ApplyRideSpring();
            ApplyMove(deltaTime);
            // The jump comes after the spring, so the vertical velocity it sets replaces the
            // spring's push this step and is not damped by it.
            TryJump();
            ApplyFallGravity();
        }

        /// <summary>Нажать прыжок в обход ввода — для тестов.</summary>
        internal void PressJumpForTests()
        {
            OnJumpPressed();
        }

        private void OnJumpPressed()
        {
            _jumpRequestTime = Time.time;
        }

        /// <summary>Высота центра тела над землёй при парении: половина стоячего роста.</summary>
        private float RideHeight => _config.StandingHeight * 0.5f;

        /// <summary>Находит землю под ногами и сохраняет данные для пружины и прыжка.</summary>
        private void ProbeGround()
        {
            // This is reset every step, so a skipped probe (after a jump, or with no hit) always
            // counts as airborne.
            IsGrounded = false;

            // После прыжка игнорируем землю, чтобы не «прилипнуть» обратно прямо из прыжка.
            if (Time.time < _groundIgnoreUntil)
            {
                return;
            }

            float probeRadius = _config.Radius * ProbeRadiusFactor;
            // The sphere starts at the centre, so its bottom already sits one probe radius lower.
            // With the defaults this is 0.9 + 0.3 − 0.315 = 0.885 m.
            float castDistance = RideHeight + _config.GroundSnapDistance - probeRadius;
            if (!TryFindGround(probeRadius, castDistance, out _groundHit))
            {
                return;
            }

            // Дистанция до точки касания шара с твёрдой поверхностью снизу капсулы.
            _groundDistance = _groundHit.distance + probeRadius;
            // The player is grounded only on a walkable normal. A steeper hit still fills
            // _groundDistance, but the spring does not act on it.
            IsGrounded = MovementMath.IsWalkable(_groundHit.normal, _config.MaxSlopeAngle);
            if (IsGrounded)
            {
                _lastGroundedTime = Time.time;
                // Only static ground, with no rigidbody, becomes a rescue point, so a moving or
                // loose object is never a place to return to.
                if (_groundHit.rigidbody == null)
                {
                    _lastSafePosition = _rb.position;
                    _hasSafePosition = true;
                }
            }
        }

        /// <summary>
        /// Каст шара вместо одного луча: луч из центра промахивается мимо тонких коллайдеров.
        /// </summary>
        /// <remarks>
        /// Свой коллайдер, удерживаемые и лёгкие свободные предметы — не грунт.
        /// </remarks>
        private bool TryFindGround(float probeRadius, float castDistance, out RaycastHit ground)
        {
            ground = default;
            int hit = Physics.SphereCastNonAlloc(
                _rb.position, probeRadius, Vector3.down, _groundHits, castDistance, _config.GroundMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < hit; i++)
            {
                RaycastHit candidate = _groundHits[i];
                // The player's own collider is skipped, so the player never stands on itself.
                if (candidate.collider.attachedRigidbody == _rb) continue;
                // A distance of 0 means the sphere already overlapped this collider at the start,
                // so there is no usable contact point or normal.
                if (candidate.distance <= 0f) continue;
                if (candidate.distance >= nearest) continue;
                if (IsHeldProp(candidate.collider)) continue;
                if (IsLightLoose(candidate.rigidbody)) continue;
                nearest = candidate.distance;
                ground = candidate;
            }
            return nearest < float.MaxValue;
        }

        /// <summary>Лёгкий свободный предмет — не опора, не точка возврата.</summary>
        private bool IsLightLoose(Rigidbody body)
        {
            // Kinematic bodies always count as ground, whatever their mass; only light dynamic
            // bodies are ignored.
            return body != null && !body.isKinematic && body.mass < _config.MinGroundBodyMass;
        }

        /// <summary>Предмет, который кто-то держит, — не опора.</summary>
        private static bool IsHeldProp(Collider collider)
        {
            GrabbableProp prop = collider.GetComponentInParent<GrabbableProp>();
            if (prop == null) return false;
            // Anyone holding the prop locally is enough. Otherwise the networked flag is checked
            // for a hold by another player.
            if (prop.Holders.Count > 0) return true;
            return prop.TryGetComponent(out NetworkedPhysicsProp networked) && networked.IsHeldByOther;
        }

        /// <summary>Упругое «парение»: пружина до высоты опоры плюс демпфер против подпрыгивания.</summary>
        private void ApplyRideSpring()
        {
            if (!IsGrounded)
            {
                return;
            }

            // Скорость сближения с опорой с учётом её собственного движения.
            float approach = Vector3.Dot(Vector3.down, _rb.linearVelocity);
            Rigidbody support = _groundHit.rigidbody;
            if (support != null)
            {
                // The support's own velocity at the contact point is subtracted, so riding a
                // moving body does not read as falling toward it.
                approach -= Vector3.Dot(Vector3.down, support.GetPointVelocity(_groundHit.point));
            }

            float acceleration = MovementMath.SpringAcceleration(
                _groundDistance, RideHeight, approach,
                _config.RideSpringStrength, _config.RideSpringDamper);
            // The clamp caps the spring push: a sudden drop in distance, such as a prop sliding
            // underfoot, cannot launch the player.
            acceleration = Mathf.Clamp(acceleration, -_config.MaxRideAcceleration, _config.MaxRideAcceleration);
            _rb.AddForce(Vector3.down * acceleration, ForceMode.Acceleration);

            // Опора получает обратную силу в точке касания ноги.
            if (support != null && !support.isKinematic)
            {
                // The reaction force is the acceleration times the player's mass, so a dynamic
                // support feels the player's weight at the foot contact.
                support.AddForceAtPosition(
                    Vector3.down * (-acceleration * _rb.mass), _groundHit.point);
            }
        }

        /// <summary>Разгон к целевой горизонтальной скорости по вводу.</summary>
        private void ApplyMove(float deltaTime)
        {
            // Базис камеры «от себя»: вперёд и вправо по горизонтали.
            Transform view = _viewReference != null ? _viewReference : transform;
            Vector3 forward = Vector3.ProjectOnPlane(view.forward, Vector3.up);
            // When the view looks straight up or down its forward has almost no horizontal part,
            // so the view's up axis stands in for it.
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.ProjectOnPlane(view.up, Vector3.up);
            }
            forward.Normalize();
            // Up × forward gives the horizontal right vector of a left-handed Unity basis.
            Vector3 right = Vector3.Cross(Vector3.up, forward);

            Vector2 move = _input.Move;
            Vector3 desired = right * move.x + forward * move.y;
            // The clamp stops diagonal input from moving faster than straight input: (1,1) has
            // length 1.41 and is cut to 1.
            desired = Vector3.ClampMagnitude(desired, 1f);
            desired = MovementMath.ApplyLeash(desired, _leashAway, _leashTension);

            // Stamina limits are copied from the config every step, so changes to the config apply
            // live.
            Stamina.MaxSeconds = _config.StaminaSeconds;
            Stamina.RechargeSeconds = _config.StaminaRechargeSeconds;
            Stamina.ResumeFraction = _config.StaminaResumeFraction;
            bool sprint = Stamina.Tick(deltaTime,
                _input.SprintHeld && !IsCrouching && desired.sqrMagnitude > CrouchEpsilon);

            // Crouching always wins over sprint, and sprint wins over walk.
            float targetSpeed = IsCrouching ? _config.CrouchSpeed : sprint ? _config.SprintSpeed : _config.WalkSpeed;
            targetSpeed *= SpeedMultiplier;

            Vector3 velocity = _rb.linearVelocity;
            Vector3 current = new Vector3(velocity.x, 0f, velocity.z);
            // Being staggered gives only air control even on the ground, so a strong push is not
            // cancelled right away.
            float acceleration = IsGrounded && !IsStaggered ? _config.GroundAcceleration : _config.AirAcceleration;
            Vector3 needed = MovementMath.MoveAcceleration(current, desired * targetSpeed, acceleration, deltaTime);
            _rb.AddForce(needed, ForceMode.Acceleration);
        }

        /// <summary>Прыжок с буфером нажатия и запасом времени после схода с уступа.</summary>
        private void TryJump()
        {
            if (!JumpEnabled)
            {
                // Нажатие, сделанное под запретом, не запоминаем: иначе прыжок сорвётся в первое
                // приземление уже после активности, что игрок не нажимал.
                _jumpRequestTime = float.NegativeInfinity;
                return;
            }

            // Both windows are compared with plain subtraction; the NegativeInfinity defaults make
            // them false until a press or a landing happens.
            bool buffered = Time.time - _jumpRequestTime <= _config.JumpBufferTime;
            bool groundedRecently = IsGrounded || Time.time - _lastGroundedTime <= _config.CoyoteTime;
            if (!buffered || !groundedRecently)
            {
                return;
            }

            Vector3 velocity = _rb.linearVelocity;
            // The vertical velocity is replaced, not added to, so a jump reaches the same height
            // whether the player was rising or falling.
            velocity.y = MovementMath.JumpVelocity(_config.JumpHeight, -Physics.gravity.y);
            _rb.linearVelocity = velocity;
            // The request and the coyote time are used up, so one press or one ledge gives one
            // jump only.
            _jumpRequestTime = float.NegativeInfinity;
            _lastGroundedTime = float.NegativeInfinity;
            // The probe ignores the ground for a while, so the spring does not pull the body
            // straight back down in the first frames of the jump.
            _groundIgnoreUntil = Time.time + _config.GroundIgnoreAfterJump;
            IsGrounded = false;
        }

        /// <summary>При падении тянет сильнее — прыжок не «ватный».</summary>
        private void ApplyFallGravity()
        {
            if (!IsGrounded && _rb.linearVelocity.y < 0f)
            {
                // Unity's gravity already applies 1×, so only the extra part is added. The default
                // 1.8 gives 1.8 g while falling.
                _rb.AddForce(Physics.gravity * (_config.FallGravityMultiplier - 1f), ForceMode.Acceleration);
            }
        }

        /// <summary>Плавно ведёт высоту капсулы к цели: в приседе — к высоте приседа, иначе к стоячей.</summary>
        private void UpdateCrouch(float deltaTime)
        {
            float target = _input.CrouchHeld || ForceCrouchForTests
                ? _config.CrouchHeight
                : _config.StandingHeight;

            // Встаём, а над головой потолок — остаёмся на текущей высоте.
            if (target > _currentHeight && !HasHeadroom())
            {
                target = _currentHeight;
            }

            float next = Mathf.MoveTowards(_currentHeight, target, _config.CrouchTransitionSpeed * deltaTime);
            // The shape is not rebuilt when the height does not change, so the collider is not
            // reset every step.
            if (Mathf.Approximately(next, _currentHeight))
            {
                return;
            }

            _currentHeight = next;
            ApplyBodyShape();
        }

        /// <summary>
        /// Пусто ли над головой на стоячий рост.
        /// </summary>
        private bool HasHeadroom()
        {
            float probeRadius = _config.Radius * CeilingProbeRadiusFactor;
            // The cast reaches from the centre up to the top of a standing body, less the sphere's
            // own radius.
            float distance = RideHeight - probeRadius;
            return !Physics.SphereCast(
                _rb.position, probeRadius, Vector3.up, out _, distance,
                _config.GroundMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Применяет текущую высоту к капсуле и визуальной модели.</summary>
        private void ApplyBodyShape()
        {
            // CapsuleShape turns the current height into the collider's height and centre; the
            // step height is passed to it as well.
            MovementMath.CapsuleShape(
                _currentHeight, _config.StandingHeight, _config.StepHeight, _config.Radius,
                out float height, out float centerY);
            _collider.radius = _config.Radius;
            _collider.height = height;
            _collider.center = new Vector3(0f, centerY, 0f);

            if (_visual != null)
            {
                _visual.localScale = new Vector3(_config.Radius * 2f, _currentHeight * 0.5f, _config.Radius * 2f);
                // The model is moved so its bottom stays at the feet, RideHeight below the centre,
                // while it shrinks.
                _visual.localPosition = new Vector3(0f, -RideHeight + _currentHeight * 0.5f, 0f);
            }
        }
    }
}
