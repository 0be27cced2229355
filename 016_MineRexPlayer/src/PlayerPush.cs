using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Толчок — единственная «рука» персонажа. Сферический луч из глаз:
    /// цели от толщины ладони, стрелять в пиксели не надо. Тычок — это
    /// контакт: он действует только когда цель достигнута. Мимо — ничего
    /// не тратится.
    /// </summary>
    public sealed class PlayerPush : MonoBehaviour
    {
        /// <summary>
        /// At most this many sphere-cast hits are examined per push; extra hits beyond the buffer
        /// are dropped, so a crowded scene can hide the nearest target.
        /// </summary>
        private const int MaxHits = 16;

        // Поверхность, которая «держит» игрока, — не цель, а препятствие.
        private const float FloorNormalThreshold = 0.7f;

        [SerializeField] private PlayerPushConfig _config;
        [SerializeField] private PlayerInputReader _input;

        [Tooltip("Откуда и куда толкаем (глаза: наклон камеры)")]
        [SerializeField] private Transform _origin;

        [Tooltip("Необязательно")]
        [SerializeField] private RagdollController _ragdoll;

        [Tooltip("Необязательно")]
        [SerializeField] private PropGrabber _grabber;

        private readonly RaycastHit[] _hits = new RaycastHit[MaxHits];
        private float _readyTime;

        public event System.Action Pushed;

        /// <summary>
        /// Настройки дистанций и сил толчка.
        /// </summary>
        public PlayerPushConfig Config => _config;

        /// <summary>
        /// Сетевой слой может забрать толчок себе; если не забрал —
        /// удар прикладывается локально.
        /// </summary>
        public IPushRouter Router { get; set; }

        private void Awake()
        {
            if (_config == null || _input == null || _origin == null)
            {
                Debug.LogError("PlayerPush: не заданы ссылки.", this);
                enabled = false;
            }
        }

        private void OnEnable()
        {
            if (_input != null)
            {
                _input.PushPressed += OnPushPressed;
            }
        }

        private void OnDisable()
        {
            if (_input != null)
            {
                _input.PushPressed -= OnPushPressed;
            }
        }

        /// <summary>
        /// Возвращает true, если цель найдена и толчок выполнен; мимо,
        /// на паузе, в рэгдолле или с вещью в руках — false.
        /// </summary>
        public bool Push(bool strong)
        {
            if (Time.time < _readyTime
                || (_ragdoll != null && _ragdoll.IsDown)
                || (_grabber != null && _grabber.IsHolding))
            {
                return false;
            }

            Vector3 origin = _origin.position;
            Vector3 direction = _origin.forward;
            // A sphere cast that starts inside a collider reports distance 0 and a zero point,
            // which is why the contact point is recomputed below.
            int count = Physics.SphereCastNonAlloc(origin, _config.Radius, direction, _hits,
                _config.Range, _config.Mask, QueryTriggerInteraction.Ignore);

            if (!TryFindTarget(count, out RaycastHit target))
            {
                return false;
            }

            // The cooldown starts only once a target is found, so a missed push costs nothing.
            _readyTime = Time.time + _config.Cooldown;

            // Flattening the aim removes camera pitch; looking straight up or down leaves only the
            // upward bias, e.g. (0,0,0)+(0,0.2,0) normalized gives a purely vertical push.
            Vector3 impulse = Vector3.ProjectOnPlane(direction, Vector3.up);
            impulse = impulse.normalized + (Vector3.up * _config.UpwardBias);
            // Renormalizing after adding the bias keeps the magnitude exactly Impulse or
            // SprintImpulse, e.g. 40 N·s regardless of the 0.2 bias.
            impulse = impulse.normalized * (strong ? _config.SprintImpulse : _config.Impulse);
            // Distance 0 means the cast began overlapping the target, so the closest point on its
            // collider to the eyes stands in for the hit point.
            Vector3 point = target.distance > 0f ? target.point : target.collider.ClosestPoint(origin);

            // When a router accepts the push, no local force is applied, so the impact is never
            // applied twice.
            bool routed = Router != null && Router.TryRoute(target.collider, impulse, point);

            if (!routed)
            {
                ApplyLocally(target, impulse, point);
            }

            Pushed?.Invoke();
            return true;
        }

        /// <summary>
        /// Удар, не отданный сети: получателю удара, а иначе — телу,
        /// если оно не кинематическое.
        /// </summary>
        private static void ApplyLocally(RaycastHit hit, Vector3 impulse, Vector3 point)
        {
            // A receiver anywhere up the hierarchy takes priority over the rigidbody, so objects
            // with both get only ReceiveImpact.
            IImpactReceiver receiver = hit.collider.GetComponentInParent<IImpactReceiver>();

            if (receiver != null)
            {
                receiver.ReceiveImpact(impulse);
            }
            else if (hit.rigidbody != null && !hit.rigidbody.isKinematic)
            {
                hit.rigidbody.AddForceAtPosition(impulse, point, ForceMode.Impulse);
            }
        }

        private void OnPushPressed()
        {
            Push(_input.SprintHeld);
        }

        /// <summary>
        /// Ближайшая толкаемая цель, если её не перекрывает более близкое
        /// препятствие (пол препятствием не считается).
        /// </summary>
        private bool TryFindTarget(int count, out RaycastHit target)
        {
            target = default;
            float targetDistance = float.MaxValue;
            float occluderDistance = float.MaxValue;

            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _hits[i];

                // Hits on the player's own colliders are skipped so the push never targets itself.
                if (hit.transform.IsChildOf(transform))
                {
                    continue;
                }

                // This must stay in step with ApplyLocally and the router: anything counted
                // pushable here must be something one of them can act on.
                bool pushable = hit.collider.GetComponentInParent<IImpactReceiver>() != null
                    || (hit.rigidbody != null && !hit.rigidbody.isKinematic)
                    || (Router != null && Router.IsRemotelyPushable(hit.collider));

                if (!pushable)
                {
                    // Only non-floor surfaces block; a floor with a normal above 0.7 (about 45
                    // degrees) under the target does not hide it.
                    if (Vector3.Dot(hit.normal, Vector3.up) < FloorNormalThreshold)
                    {
                        occluderDistance = Mathf.Min(occluderDistance, hit.distance);
                    }

                    continue;
                }

                if (hit.distance < targetDistance)
                {
                    targetDistance = hit.distance;
                    target = hit;
                }
            }

            // A target exactly as far as an occluder still counts, so a pushable object resting
            // against a wall stays reachable.
            return targetDistance < float.MaxValue && targetDistance <= occluderDistance;
        }
    }
}
