using MineRex.Interaction;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Сетевая синхронизация игрока.
    /// </summary>
    /// <remarks>
    /// Владелец шлёт серверу своё состояние, сервер рассылает его остальным наблюдателям:
    /// - позиция синхронизируется <see cref="NetworkTransform"/>, сервер проверяет её скорость;
    /// - поворот, скорость бега, вертикальная скорость, флаги анимаций, эмоции, посадка и
    ///   рэгдолл — снимками этого компонента;
    /// - удары по игроку сервер пересылает владельцу, толчки владельца проверяет и применяет сервер.
    /// Чужие модели не считают физику и не двигаются сами: только догоняют пришедшее состояние.
    /// </remarks>
    public sealed class PlayerNetworkSync : NetworkBehaviour, IPushRouter
    {
        [SerializeField] private PlayerNetworkConfig _config;
        [SerializeField] private PlayerAnimationConfig _animationConfig;
        [SerializeField] private PlayerMovement _movement;
        [SerializeField] private PlayerCamera _camera;
        [SerializeField] private PlayerEmotes _emotes;
        [SerializeField] private RagdollController _ragdoll;
        [SerializeField] private Animator _animator;
        [Tooltip("Модель — поворачивается по горизонтали за взглядом")]
        [SerializeField] private Transform _model;
        [SerializeField] private NetworkTransform _networkTransform;
        [SerializeField] private PlayerPush _push;

        // Параметры аниматора для эмоций.
        private static readonly int EmoteIndexHash = Animator.StringToHash("EmoteIndex");
        /// <summary>
        /// Emote start goes through a trigger, so it is cleared on exit to keep a pending start
        /// from firing later.
        /// </summary>
        private static readonly int IsEmotingHash = Animator.StringToHash("IsEmoting");
        private static readonly int EmoteStartHash = Animator.StringToHash("EmoteStart");
        private Rigidbody _body;
        private NetworkObject _networkObject;
        private PlayerSeat _seat;

        /// <summary>
        /// Сидит ли владелец — со стороны сервера.
        /// </summary>
        private bool _serverSeated;
        private float _sendTimer;
        private PlayerSnapshot _remote;
        private bool _hasRemote;
        private bool _remoteEmoting;
        private int _remoteEmoteIndex = -1;
        /// <summary>
        /// Server copy of the owner's latest snapshot; validation reads its ragdoll flag and
        /// IsCrouching reads it on the server.
        /// </summary>
        private PlayerSnapshot _lastServerSnapshot;
        private float _validationGraceUntil;
        /// <summary>
        /// Negative infinity lets the first correction go out without waiting for the cooldown.
        /// </summary>
        private float _lastCorrectionTime = float.NegativeInfinity;
        /// <summary>
        /// Zero means the first push is accepted as soon as the server starts.
        /// </summary>
        private float _serverPushReadyTime;
        private Vector3 _expectedTeleport;
        /// <summary>
        /// Negative infinity means no teleport is expected until ExpectTeleport is called.
        /// </summary>
        private float _expectedTeleportUntil = float.NegativeInfinity;

        /// <summary>
        /// Допуск к прибытию при ожидаемом переходе по точке, м.
        /// </summary>
        private const float TeleportArrivalTolerance = 1.5f;

        /// <summary>
        /// Сказать серверу, что сейчас будет переход по точке.
        /// </summary>
        /// <remarks>
        /// Иначе сервер увидит такой прыжок как нарушение скорости и вернёт игрока назад.
        /// Пока идёт ожидание, прибытие в эту точку принимается.
        /// </remarks>
        public void ExpectTeleport(Vector3 position, float seconds)
        {
            // Only one expected point is kept; a second call replaces the first and restarts the
            // wait.
            _expectedTeleport = position;
            _expectedTeleportUntil = Time.time + seconds;
        }

        /// <summary>
        /// Сколько раз сервер ловил этого игрока на нарушении.
        /// </summary>
        public int Violations { get; private set; }

        /// <summary>
        /// Пришло ли хоть одно состояние от владельца.
        /// </summary>
        public bool HasRemoteState => _hasRemote;

        /// <summary>
        /// Сидит ли владелец — со стороны сервера. Пока сидит, скорость его движения не проверяется.
        /// </summary>
        public bool ServerSeated
        {
            get => _serverSeated;
            set
            {
                // Grace starts only on the change from seated to standing, so repeated sets to
                // false do not keep extending it.
                if (_serverSeated && !value)
                {
                    // Встал с сиденья — сервер не должен счесть это нарушением.
                    _validationGraceUntil = Time.time + _config.GraceAfterRagdoll;
                }

                _serverSeated = value;
            }
        }

        /// <summary>Куда смотрит игрок — на сервере, по последнему снимку владельца.</summary>
        public float ServerYaw => _lastServerSnapshot.Yaw;

        /// <summary>
        /// Присел ли игрок: у владельца — по движению, на сервере — по последнему снимку
        /// владельца, у наблюдателей — по пришедшему состоянию.
        /// </summary>
        public bool IsCrouching => IsNetworkSpawned && !IsOwner
            ? (IsServerInitialized ? _lastServerSnapshot.Crouching : _remote.Crouching)
            : _movement != null && _movement.IsCrouching;

        private bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        public override void Awake()
        {
            _body = GetComponent<Rigidbody>();
            _networkObject = GetComponent<NetworkObject>();
            TryGetComponent(out _seat);
            if (_ragdoll != null)
            {
                // Удары по сетевому игроку решает RouteImpact.
                _ragdoll.ImpactRouter = RouteImpact;
            }

            if (_push != null)
            {
                _push.Router = this;
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();

            if (_networkTransform != null)
            {
                // Subscribed only on the server, since only the server checks client movement; the
                // matching unsubscribe is in OnStopServer.
                _networkTransform.OnDataReceived += ValidateClientData;
            }
        }

        public override void OnStopServer()
        {
            base.OnStopServer();

            if (_networkTransform != null)
            {
                _networkTransform.OnDataReceived -= ValidateClientData;
            }
        }

        private void Update()
        {
            if (!IsNetworkSpawned)
            {
                return;
            }

            if (IsOwner)
            {
                TickSend(Time.deltaTime);
            }
            else if (_hasRemote)
            {
                // Remote models stay still until the first snapshot arrives, so they do not turn
                // toward a default yaw of zero.
                ApplyContinuous(Time.deltaTime);
            }
        }

        /// <summary>
        /// Снять текущее состояние владельца для отправки.
        /// </summary>
        public PlayerSnapshot Capture()
        {
            bool emoting = _emotes != null && _emotes.IsEmoting;
            return new PlayerSnapshot
            {
                Yaw = _seat != null && _seat.VehicleSeat != null
                    ? _seat.VehicleSeat.eulerAngles.y
                    : _camera != null ? _camera.Yaw : _model.eulerAngles.y,
                Speed = _seat != null && _seat.IsSeated ? 0f : _movement.HorizontalSpeed,
                VerticalSpeed = _seat != null && _seat.IsSeated ? 0f : _movement.Velocity.y,
                // Сидящий игрок считается стоящим на земле.
                Grounded = _seat != null && _seat.IsSeated || _movement.IsGrounded,
                Crouching = _movement.IsCrouching
                    || (_seat != null && _seat.IsSeated && !_seat.UsesPose),
                Seated = _seat != null && _seat.IsSeated,
                Emoting = emoting,
                EmoteIndex = (byte)(emoting ? _emotes.CurrentEmote : 0),
                Ragdolled = _ragdoll != null && _ragdoll.IsRagdolled,
                HipsPosition = _ragdoll != null ? _ragdoll.HipsPosition : transform.position,
                HipsRotation = _ragdoll != null ? _ragdoll.HipsRotation : Quaternion.identity
            };
        }

        /// <summary>
        /// Принять состояние владельца и сразу показать его посадку.
        /// </summary>
        public void ApplySnapshot(PlayerSnapshot snapshot)
        {
            _remote = snapshot;
            _hasRemote = true;

            // Посадку чужого игрока показывает пришедшее состояние.
            if (_seat != null)
            {
                _seat.ApplyRemoteSeated(snapshot.Seated);
            }

            if (_ragdoll != null && _ragdoll.IsRemote)
            {
                // На удалённой копии падение ведёт пришедшее состояние:
                // иначе рэгдолл решал бы сам, когда встать.
                // Сидящего в машине рэгдолл не роняет.
                if (snapshot.Ragdolled && (_seat == null || _seat.VehicleSeat == null))
                {
                    if (_ragdoll.IsRagdolled)
                    {
                        // Уже лежит — вести бёдра к пришедшей цели.
                        _ragdoll.SetRemoteHips(snapshot.HipsPosition, snapshot.HipsRotation);
                    }
                    else
                    {
                        _ragdoll.RemoteKnockdown(
                            snapshot.HipsPosition,
                            snapshot.HipsRotation);
                    }
                }
                else if (_ragdoll.IsRagdolled)
                {
                    _ragdoll.RemoteGetUp();
                }
            }

            ApplyEmote(snapshot);
        }

        private void TickSend(float deltaTime)
        {
            _sendTimer += deltaTime;
            // The timer is reset to zero rather than reduced, so a long frame sends once instead
            // of catching up with a burst.
            if (_sendTimer < _config.SendInterval)
            {
                return;
            }

            _sendTimer = 0f;
            ServerReceiveSnapshot(Capture());
        }

        [ServerRpc]
        private void ServerReceiveSnapshot(
            PlayerSnapshot snapshot,
            Channel channel = Channel.Unreliable)
        {
            // Grace starts on the first snapshot after getting up, since getting up moves the body
            // to the ground; while ragdolled, validation uses the ragdoll speed limits.
            if (!snapshot.Ragdolled && _lastServerSnapshot.Ragdolled)
            {
                _validationGraceUntil = Time.time + _config.GraceAfterRagdoll;
            }

            _lastServerSnapshot = snapshot;
            ObserversReceiveSnapshot(snapshot);
        }

        /// <summary>
        /// The owner already has its own state, so it is left out of the relay.
        /// </summary>
        [ObserversRpc(ExcludeOwner = true)]
        private void ObserversReceiveSnapshot(
            PlayerSnapshot snapshot,
            Channel channel = Channel.Unreliable)
            => ApplySnapshot(snapshot);

        /// <summary>
        /// Повернуть модель и двинуть анимацию до догоняющего состояния. Каждый кадр.
        /// </summary>
        private void ApplyContinuous(float deltaTime)
        {
            if (_ragdoll != null && _ragdoll.IsDown)
            {
                // Пока игрок лежит, его модель ведёт рэгдолл, а не поворот и анимация:
                // иначе она встала бы сама и пошла, когда он ещё лежит.
                return;
            }

            // Frame-rate-independent blend: at speed 15 and 1/60 s, t is about 0.22 of the
            // remaining angle each frame.
            float t = 1f - Mathf.Exp(-_config.YawLerpSpeed * deltaTime);
            // В машине модель повёрнута по сиденью, иначе — по пришедшему углу.
            Quaternion target = Quaternion.Euler(0f,
                _seat != null && _seat.VehicleSeat != null
                    ? _seat.VehicleSeat.eulerAngles.y
                    : _remote.Yaw, 0f);
            _model.rotation = Quaternion.Slerp(_model.rotation, target, t);

            _animator.SetFloat(
                PlayerAnimatorParams.SpeedHash, _remote.Speed, _animationConfig.SpeedDampTime, deltaTime);
            // Only speed is damped; vertical speed and flags apply at once so jumps and landings
            // are not delayed.
            _animator.SetFloat(PlayerAnimatorParams.VerticalSpeedHash, _remote.VerticalSpeed);
            _animator.SetBool(PlayerAnimatorParams.IsGroundedHash, _remote.Grounded);
            _animator.SetBool(PlayerAnimatorParams.IsCrouchingHash, _remote.Crouching);
        }

        /// <summary>
        /// Поставить или снять эмоцию по пришедшему состоянию.
        /// </summary>
        private void ApplyEmote(PlayerSnapshot snapshot)
        {
            // Restarts on a change of emote index too, not only when emoting starts.
            if (snapshot.Emoting && (!_remoteEmoting || snapshot.EmoteIndex != _remoteEmoteIndex))
            {
                // Началась или сменилась эмоция — запустить её.
                _animator.SetInteger(EmoteIndexHash, snapshot.EmoteIndex);
                _animator.SetBool(IsEmotingHash, true);
                _animator.SetTrigger(EmoteStartHash);
            }
            else if (!snapshot.Emoting && _remoteEmoting)
            {
                // Эмоция закончилась — выйти из неё и сбросить триггер входа.
                _animator.SetBool(IsEmotingHash, false);
                _animator.ResetTrigger(EmoteStartHash);
            }

            _remoteEmoting = snapshot.Emoting;
            // -1 never equals a byte index, so the next emote always counts as a change.
            _remoteEmoteIndex = snapshot.Emoting ? snapshot.EmoteIndex : -1;
        }

        // --- серверная проверка скорости ---

        /// <summary>
        /// Сервер: проверить, с какой скоростью клиент сдвинулся между двумя принятыми состояниями.
        /// </summary>
        /// <remarks>
        /// Если шаг длиннее допустимого за прошедшие тики, сервер обрезает принятую позицию,
        /// считает нарушение и не чаще <see cref="PlayerNetworkConfig.CorrectionCooldown"/>
        /// возвращает клиента на обрезанную позицию.
        /// </remarks>
        private void ValidateClientData(NetworkTransform.TransformData previous, NetworkTransform.TransformData next)
        {
            // A host's own player is not checked, and neither is an object without a valid owner.
            if (!IsServerInitialized || IsOwner || !Owner.IsValid || !_config.ValidateMovement)
            {
                return;
            }

            // Tick 0 marks no real previous sample; equal or reversed ticks would give zero or
            // negative elapsed time.
            if (previous == null || next == null || previous.Tick == 0U || next.Tick <= previous.Tick)
            {
                return;
            }

            if (_serverSeated || Time.time < _validationGraceUntil)
            {
                return;
            }

            bool ragdolled = _lastServerSnapshot.Ragdolled;
            // A matching arrival is accepted once, and the expectation is then cleared.
            if (Time.time < _expectedTeleportUntil
                && Vector3.Distance(next.Position, _expectedTeleport)
                    <= _config.SlackDistance + TeleportArrivalTolerance)
            {
                // Ожидаемый переход по точке — не нарушение скорости.
                _expectedTeleportUntil = float.NegativeInfinity;
                return;
            }

            float elapsed = (float)TimeManager.TicksToTime(next.Tick - previous.Tick);
            float maxSpeed = ragdolled
                ? _config.RagdollMaxSpeed
                : _movement.Config.SprintSpeed * (1f + _config.SpeedTolerance);
            float maxUpSpeed = ragdolled ? _config.RagdollMaxUpSpeed : _config.MaxUpSpeed;
            if (!MovementValidation.Clamp(
                    previous.Position, next.Position, elapsed, maxSpeed, maxUpSpeed,
                    _config.SlackDistance, out Vector3 corrected))
            {
                return;
            }

            // The clamped position replaces the received one even when the correction RPC is
            // skipped for cooldown.
            next.Position = corrected;
            Violations++;
            if (Time.time - _lastCorrectionTime < _config.CorrectionCooldown)
            {
                return;
            }

            _lastCorrectionTime = Time.time;
            Debug.LogWarning(string.Format(
                "[Net] Сервер: игрок клиента #{0} двигался быстрее допустимого — возвращаю на {1}. Нарушений: {2}.",
                Owner.ClientId, corrected, Violations), this);
            TargetCorrectPosition(Owner, corrected);
        }

        [TargetRpc]
        private void TargetCorrectPosition(NetworkConnection connection, Vector3 position)
        {
            transform.position = position;
            // A kinematic body is left to follow the transform; a dynamic one loses horizontal
            // velocity but keeps vertical, so a fall continues.
            if (_body != null && !_body.isKinematic)
            {
                _body.position = position;
                _body.linearVelocity = new Vector3(0f, _body.linearVelocity.y, 0f);
            }
        }

        // --- удары: куда идёт удар, решает ImpactRouting, владельцу — отдельным RPC ---

        private bool RouteImpact(Vector3 impulse)
        {
            if (!IsNetworkSpawned)
            {
                return false;
            }

            // A true result means the hit was handled over the network and must not be applied
            // locally; false lets the ragdoll apply it here.
            switch (ImpactRouting.Decide(true, IsServerInitialized, IsOwner, Owner.IsValid))
            {
                case ImpactRoute.Local:
                    return false;
                case ImpactRoute.SendToOwner:
                    TargetReceiveImpact(Owner, impulse);
                    return true;
                default:
                    return true;
            }
        }

        [TargetRpc]
        private void TargetReceiveImpact(NetworkConnection connection, Vector3 impulse)
            => _ragdoll.ReceiveImpactLocal(impulse);

        /// <inheritdoc />
        /// <remarks>
        /// Только на клиенте без сервера: сетевой предмет, который держит другой игрок,
        /// толкать нельзя.
        /// </remarks>
        public bool IsRemotelyPushable(Collider target)
        {
            // A host or server applies pushes directly, so only a pure client routes them.
            if (!IsNetworkSpawned || IsServerInitialized)
            {
                return false;
            }

            NetworkedPhysicsProp prop = target.GetComponentInParent<NetworkedPhysicsProp>();
            return prop != null && prop.IsNetworkSpawned && !prop.IsHeldByOther;
        }

        /// <inheritdoc />
        public bool TryRoute(Collider target, Vector3 impulse, Vector3 point)
        {
            if (!IsNetworkSpawned || IsServerInitialized)
            {
                return false;
            }

            NetworkObject networkObject = target.GetComponentInParent<NetworkObject>();
            // A push on the pusher's own network object is never sent to the server.
            if (networkObject == null || !networkObject.IsSpawned || networkObject == _networkObject)
            {
                return false;
            }

            ServerPush(networkObject, impulse, point);
            return true;
        }

        [ServerRpc]
        private void ServerPush(NetworkObject target, Vector3 impulse, Vector3 point)
        {
            // Repeats the client's checks, since the RPC can arrive with any arguments.
            if (target == null || !target.IsSpawned || target == _networkObject || _push == null)
            {
                return;
            }

            PlayerPushConfig config = _push.Config;
            float reach = config.Range + config.Radius + _config.PushReachSlack;

            // Отклонить толчок из-за пределов досягаемости, раньше перезарядки
            // или с негодным импульсом.
            if (!PushValidation.IsPlausible(
                    transform.position, point, reach, Time.time, _serverPushReadyTime)
                || !PushValidation.IsFinite(impulse))
            {
                return;
            }

            // Точка толчка должна быть рядом и с самим толкаемым объектом.
            if (!PushValidation.IsTargetPlausible(
                    NetworkObjectLike.From(target), point, reach))
            {
                return;
            }

            // The cooldown starts only after a push has passed every check, so rejected pushes do
            // not delay the next one.
            _serverPushReadyTime = Time.time + config.Cooldown * _config.PushCooldownTolerance;
            // Caps the impulse at the sprint push strength whatever the client sent.
            impulse = Vector3.ClampMagnitude(impulse, config.SprintImpulse);

            // Толкаемый объект может принимать удар своим компонентом (например,
            // рэгдолл в дочернем объекте); иначе импульс идёт в его тело.
            IImpactReceiver receiver = target.GetComponentInChildren<IImpactReceiver>();
            if (receiver != null)
            {
                receiver.ReceiveImpact(impulse);
            }
            else if (target.TryGetComponent(out Rigidbody body) && !body.isKinematic)
            {
                body.AddForceAtPosition(impulse, point, ForceMode.Impulse);
            }
        }
    }
}
