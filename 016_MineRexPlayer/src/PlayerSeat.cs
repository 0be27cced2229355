using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Сидение в машине или в позе. Тело при этом кинематическое: игрока
    /// прибивает к сиденью в FixedUpdate и LateUpdate. У чужих игроков
    /// сиденье приходит по сети.
    /// </summary>
    public sealed class PlayerSeat : MonoBehaviour, ISeatOccupant
    {
        [Tooltip("Выключаются, пока игрок сидит: взаимодействие, толчки, эмоции, рэгдолл…")]
        [SerializeField] private Behaviour[] _disableWhileSeated = System.Array.Empty<Behaviour>();

        [SerializeField] private PlayerInputReader _input;
        [SerializeField] private PlayerMovement _movement;
        [SerializeField] private PlayerNetworkSync _sync;

        private Rigidbody _body;
        private Collider _collider;
        private Transform _seat;

        // У чужого игрока значения сюда приходят по сети, а не через код.
        private Transform _remoteVehicleSeat;
        private bool _remoteSeated;
        private bool _pose;
        private PlayerEmotes _emotes;
        private PlayerCamera _camera;
        private GameObject _crosshair;

        private const string CrosshairName = "Crosshair";
        private const float PoseForwardShift = 0.3f;
        private const float SeatYawLimit = 80f;

        // Коллайдеры кузова, с которыми столкновения игрока выключены.
        // Когда игрок уже не пересекается с ними, столкновения возвращаются.
        private readonly System.Collections.Generic.List<Collider> _vehicleCollisions = new();

        /// <summary>
        /// True both for a local seat or pose and for a seat received over the network.
        /// </summary>
        public bool IsSeated => _seat != null || _remoteVehicleSeat != null;

        /// <summary>
        /// Игрок в машине (пассажир или водитель).
        /// </summary>
        public bool InVehicle { get; private set; }
        public bool IsVehicleDriver { get; private set; }

        /// <summary>
        /// Задаёт, в машине ли игрок и водитель ли он.
        /// </summary>
        public void SetVehicleContext(bool inVehicle, bool driver)
        {
            InVehicle = inVehicle;
            IsVehicleDriver = driver;
        }

        /// <summary>
        /// Сиденье машины: пришедшее по сети, а иначе своё, если это не поза.
        /// </summary>
        public Transform VehicleSeat => _remoteVehicleSeat != null ? _remoteVehicleSeat : (_pose ? null : _seat);

        public void SetRemoteVehicleSeat(Transform seat)
        {
            if (_remoteVehicleSeat == seat)
            {
                return;
            }

            // Assigned before the collider check below, which reads both remote fields.
            _remoteVehicleSeat = seat;

            if (seat != null)
            {
                IgnoreVehicleCollisions(seat);
            }

            // Рэгдолл готовится к посадке.
            if (seat != null && TryGetComponent(out RagdollController wasStanding))
            {
                wasStanding.PrepareForSeat();
            }

            // Коллайдер включён, только пока игрок нигде не сидит.
            if (_collider != null)
            {
                // Mirrors ApplyRemoteSeated: the collider stays off while either remote signal
                // says the player is seated.
                _collider.enabled = seat == null && !_remoteSeated;
            }

            Follow();
        }

        public bool UsesPose => _seat != null;

        /// <summary>
        /// Ввод руля от игрока.
        /// </summary>
        public Vector2 DriveInput => _input != null ? _input.Move : Vector2.zero;

        public bool BrakeHeld => _input != null && _input.JumpHeld;

        public event System.Action ExitRequested;

        /// <summary>
        /// Ссылки для игрока, собранного из кода.
        /// </summary>
        public void Configure(PlayerInputReader input, PlayerMovement movement, PlayerNetworkSync sync,
            Behaviour[] disableWhileSeated)
        {
            _input = input;
            _movement = movement;
            _sync = sync;
            _disableWhileSeated = disableWhileSeated;
        }

        private void Awake()
        {
            _body = GetComponent<Rigidbody>();
            _collider = GetComponent<CapsuleCollider>();
            _emotes = GetComponentInChildren<PlayerEmotes>(true);
            _camera = GetComponentInChildren<PlayerCamera>(true);

            // Прицел ищется по имени среди дочерних объектов.
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                if (child.name == CrosshairName)
                {
                    _crosshair = child.gameObject;
                    break;
                }
            }
        }

        private void SetCrosshairVisible(bool visible)
        {
            if (_crosshair != null)
            {
                _crosshair.SetActive(visible);
            }
        }

        private void OnEnable()
        {
            if (_input != null)
            {
                _input.InteractPressed += OnInteractPressed;
                _input.JumpPressed += OnJumpPressed;
            }
        }

        private void OnDisable()
        {
            if (_input != null)
            {
                _input.InteractPressed -= OnInteractPressed;
                _input.JumpPressed -= OnJumpPressed;
            }
        }

        /// <summary>
        /// Посадка на сиденье машины, локально.
        /// </summary>
        public void SitLocal(Transform seat)
        {
            if (seat == null)
            {
                return;
            }

            // Set before Follow and SetFree so FixedUpdate and LateUpdate immediately pin the
            // player to this seat.
            _seat = seat;

            // Игрок не сталкивается с коллайдерами своей машины.
            IgnoreVehicleCollisions(seat);

            if (_camera != null)
            {
                // A seat without a child named CameraAnchor passes null to the camera.
                _camera.SetCabinAnchor(seat.Find("CameraAnchor"));
            }

            SetCrosshairVisible(false);
            // Makes the body kinematic and turns movement off before snapping to the seat, so
            // physics does not fight the snap.
            SetFree(false);
            Follow();

            if (_emotes != null)
            {
                _emotes.BeginSeatPose(1);
            }
        }

        /// <summary>
        /// Сидячая поза без машины; взгляд ограничен по повороту.
        /// </summary>
        public void SitPoseLocal(Transform seat)
        {
            if (seat == null)
            {
                return;
            }

            _pose = true;
            _seat = seat;

            SetCrosshairVisible(false);

            if (_camera != null)
            {
                // Камера смотрит туда же, куда повёрнуто сиденье.
                _camera.SetLook(seat.eulerAngles.y, 0f);
                // Limits looking to 80 degrees either side of the seat's heading.
                _camera.SetYawLimit(seat.eulerAngles.y, SeatYawLimit);
            }

            SetFree(false);
            Follow();

            if (_emotes != null)
            {
                _emotes.BeginSeatPose(1);
            }
        }

        public void SetChaseCamera(Transform vehicle, bool startInCabin = false)
        {
            if (_camera == null)
            {
                return;
            }

            if (vehicle != null)
            {
                _camera.BeginChase(vehicle, startInCabin);
            }
            else
            {
                _camera.EndChase();
            }
        }

        public void StandLocal(Vector3 exitPosition)
        {
            if (_seat == null)
            {
                return;
            }

            // Cleared first so Follow stops pinning the player before the teleport to the exit
            // point.
            _seat = null;

            SetVehicleContext(false, false);
            SetCrosshairVisible(true);

            if (_camera != null)
            {
                _camera.ClearFocus();
                _camera.SetCabinAnchor(null);
                _camera.ClearYawLimit();
                _camera.EndChase();
            }

            if (_pose)
            {
                _pose = false;
            }

            if (_emotes != null)
            {
                _emotes.EndSeatPose();
            }

            // Точка выхода опускается на землю.
            if (_movement != null)
            {
                exitPosition = _movement.GroundedPosition(exitPosition);
            }

            // Rotation is reset to identity, so the player always stands up facing world forward.
            transform.SetPositionAndRotation(exitPosition, Quaternion.identity);
            SetFree(true);

            if (_body != null)
            {
                // The body position is set as well as the transform, and velocity cleared, so the
                // physics step does not undo the teleport or carry seat motion over.
                _body.position = exitPosition;
                _body.linearVelocity = Vector3.zero;
            }
        }

        public void ServerSetSeated(bool seated)
        {
            if (_sync != null)
            {
                _sync.ServerSeated = seated;
            }
        }

        /// <summary>Состояние посадки, пришедшее по сети: сидящему коллайдер не нужен.</summary>
        public void ApplyRemoteSeated(bool seated)
        {
            if (_remoteSeated == seated)
            {
                return;
            }

            _remoteSeated = seated;

            if (_collider != null)
            {
                _collider.enabled = !seated && _remoteVehicleSeat == null;
            }
        }

        private void SetFree(bool free)
        {
            // Рэгдолл готовится к посадке.
            if (!free && TryGetComponent(out RagdollController wasStanding))
            {
                wasStanding.PrepareForSeat();
            }

            if (_movement != null)
            {
                _movement.enabled = free;
            }

            foreach (Behaviour behaviour in _disableWhileSeated)
            {
                // Emotes stay enabled while seated because they drive the seat pose; on standing,
                // everything is re-enabled.
                if (behaviour != null && (free || behaviour is not PlayerEmotes))
                {
                    behaviour.enabled = free;
                }
            }

            if (_collider != null)
            {
                _collider.enabled = free;

                if (free)
                {
                    foreach (Collider vehicle in _vehicleCollisions)
                    {
                        if (vehicle != null)
                        {
                            // Collisions with the vehicle stay ignored when standing up;
                            // FixedUpdate restores them only once the player no longer overlaps
                            // the body.
                            Physics.IgnoreCollision(_collider, vehicle);
                        }
                    }
                }
            }

            if (_body != null)
            {
                _body.isKinematic = !free;
            }
        }

        /// <summary>
        /// Прибивка к сиденью в физическом шаге. Когда игрок уже встал,
        /// столкновения с кузовом возвращаются.
        /// </summary>
        private void FixedUpdate()
        {
            Follow();

            if (IsSeated || _collider == null)
            {
                return;
            }

            // Пока игрок пересекается с кузовом, столкновения с ним не включаются —
            // иначе его выбросит.
            for (int i = _vehicleCollisions.Count - 1; i >= 0; i--)
            {
                Collider vehicle = _vehicleCollisions[i];
                // Bounds are axis-aligned boxes, so restoring collision can be delayed while the
                // boxes still touch even if the shapes do not.
                if (vehicle != null && _collider.bounds.Intersects(vehicle.bounds))
                {
                    continue;
                }

                if (vehicle != null)
                {
                    Physics.IgnoreCollision(_collider, vehicle, false);
                }

                _vehicleCollisions.RemoveAt(i);
            }
        }

        private void IgnoreVehicleCollisions(Transform seat)
        {
            // The vehicle is taken as the nearest rigidbody above the seat; a seat with none
            // ignores no collisions.
            Rigidbody owner = seat.GetComponentInParent<Rigidbody>();
            if (owner == null || _collider == null)
            {
                return;
            }

            foreach (Collider vehicle in owner.GetComponentsInChildren<Collider>())
            {
                // Triggers are left alone, and the Contains check keeps re-seating from adding
                // duplicates.
                if (vehicle != _collider && !vehicle.isTrigger && !_vehicleCollisions.Contains(vehicle))
                {
                    Physics.IgnoreCollision(_collider, vehicle);
                    _vehicleCollisions.Add(vehicle);
                }
            }
        }

        /// <summary>
        /// Прибивка к сиденью после того, как машина сдвинулась за кадр.
        /// </summary>
        private void LateUpdate()
        {
            Follow();
        }

        /// <summary>
        /// Ставит игрока на сиденье: своё или пришедшее по сети.
        /// </summary>
        internal void Follow()
        {
            Transform seat = _seat != null ? _seat : _remoteVehicleSeat;
            if (seat == null)
            {
                return;
            }

            // The player sits 0.3 m ahead of the seat transform along its forward axis.
            Vector3 position = seat.position + (seat.forward * PoseForwardShift);
            transform.position = position;

            if (_body != null)
            {
                // Без этого тело оказывается не вровень с трансформом (kinematic).
                _body.position = position;
            }
        }

        private void OnInteractPressed()
        {
            if (IsSeated)
            {
                ExitRequested?.Invoke();
            }
        }

        private void OnJumpPressed()
        {
            // В машине прыжок — тормоз; из позы прыжок поднимает.
            if (_pose)
            {
                ExitRequested?.Invoke();
            }
        }
    }
}
