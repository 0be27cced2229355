using System;
using System.Collections.Generic;
using MineRex.Core;
using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Луч взгляда: что под прицелом в текущий момент. Владелец — локальный
    /// игрок. Компонент только смотрит и подсвечивает; при действии он снимает
    /// проверки заново у цели — кадровый кэш для взаимодействия не годится.
    ///
    /// Направление берётся из луча камеры, а досягаемость меряется от глаз
    /// до точки, куда смотрят.
    /// </summary>
    public sealed class Interactor : MonoBehaviour
    {
        private const int MaxHits = 16;

        [SerializeField] private InteractionConfig _config;

        [Tooltip("Откуда идёт луч (камера)")]
        [SerializeField] private Transform _rayOrigin;

        [Tooltip("Откуда считается досягаемость (глаза)")]
        [SerializeField] private Transform _reachOrigin;

        private readonly RaycastHit[] _hits = new RaycastHit[MaxHits];

        public bool Active { get; set; } = true;

        private IInteractable _current;
        private Vector3 _currentPoint;

        public IInteractable Current => IsAlive(_current) ? _current : null;

        /// <summary>
        /// Можно ли действовать прямо сейчас — с учётом состояния игрока.
        /// </summary>
        public bool CurrentAvailable
        {
            get
            {
                // A new context is built on every read, and it reuses the point from the last
                // Refresh.
                return Current != null && Current.CanInteract(new InteractionContext(gameObject, _currentPoint));
            }
        }

        public string CurrentUnavailableReason
        {
            get
            {
                return Current is IInteractionFeedback feedback
                    ? feedback.UnavailableReason(new InteractionContext(gameObject, _currentPoint))
                    : Loc.T("interaction.unavailable");
            }
        }

        public event Action<IInteractable> FocusChanged;

        /// <summary>
        /// Выполняет действие по тому, на что смотрят сейчас. Доступность цели
        /// проверяется заново, потому что кадровый кэш мог устареть.
        /// </summary>
        public bool TryInteract()
        {
            var target = Current;
            if (target == null)
            {
                return false;
            }

            // The check runs again here with a fresh context, since the player's state may have
            // changed since the last Refresh.
            var context = new InteractionContext(gameObject, _currentPoint);
            if (!target.CanInteract(context))
            {
                return false;
            }

            target.Interact(context);
            return true;
        }

        public void Refresh()
        {
            // When Active is false the target becomes null, and this also resets the stored point,
            // because FindTarget is never called.
            var target = Active ? FindTarget(out _currentPoint) : null;
            // Same reference but destroyed still counts as a change: the focus is dropped and
            // FocusChanged fires with the new target.
            if (ReferenceEquals(target, _current) && IsAlive(_current))
            {
                return;
            }

            // The old target loses its highlight before the field is replaced, so at most one
            // object stays lit. SetHighlight ignores null and destroyed targets.
            SetHighlight(_current, false);
            _current = target;
            SetHighlight(_current, true);
            FocusChanged?.Invoke(_current);
        }

        private void Awake()
        {
            if (_config == null || _rayOrigin == null || _reachOrigin == null)
            {
                Debug.LogError("Interactor: не заданы ссылки.", this);
                // Turning the component off stops Update, and it also runs OnDisable, so the focus
                // gets cleared.
                enabled = false;
            }
        }

        private void Update() => Refresh();

        private void OnDisable()
        {
            SetHighlight(_current, false);
            _current = null;
            // Listeners get null so any prompt for the old target is cleared while the component
            // is off.
            FocusChanged?.Invoke(null);
        }

        private IInteractable FindTarget(out Vector3 point)
        {
            point = default;

            Vector3 eye = _reachOrigin.position;
            Vector3 aim = FindAimPoint(eye) - eye;
            // If the aim point sits on the eye, aim has no usable direction and normalizing it
            // would give garbage, so the frame ends with no target.
            if (aim.sqrMagnitude < 0.0001f)
            {
                return null;
            }

            var hit = FirstForeignHit(eye, aim.normalized, _config.Reach, minDistance: 0f);
            if (hit is not { } first)
            {
                return null;
            }

            var interactable = first.collider.GetComponentInParent<IInteractable>();
            if (interactable == null)
            {
                return null;
            }

            // Предмет, который сейчас нельзя поднять, целью не становится.
            if (interactable is GrabbableProp prop && !prop.PickupAllowed)
            {
                return null;
            }

            point = first.point;
            return interactable;
        }

        /// <summary>
        /// Куда направлен взгляд: первая точка на луче камеры, до которой не
        /// мешает собственное тело. Длина луча — вдвое больше досягаемости,
        /// а если ничего не задето, берётся конец луча.
        /// </summary>
        private Vector3 FindAimPoint(Vector3 eye)
        {
            Vector3 aimOrigin = _rayOrigin.position;
            Vector3 aimDirection = _rayOrigin.forward;

            // Попадания ближе глаз (вдоль луча камеры) пропускаются.
            float beyond = Mathf.Max(0f, Vector3.Dot(eye - aimOrigin, aimDirection));
            // With Reach 2 and beyond 0.2 the ray is 4.2 long, so the aim point can lie beyond
            // reach. The reach cast from the eye then stops short of it.
            float length = beyond + _config.Reach * 2f;

            var obstacle = FirstForeignHit(aimOrigin, aimDirection, length, minDistance: beyond);
            return obstacle is { } first
                ? first.point
                : aimOrigin + aimDirection * length;
        }

        /// <summary>
        /// Ближайшее попадание не ближе minDistance, collider которого не
        /// принадлежит самому игроку. RaycastNonAlloc не сортирует результаты,
        /// поэтому они сортируются по дистанции здесь.
        /// </summary>
        private RaycastHit? FirstForeignHit(Vector3 origin, Vector3 direction, float length, float minDistance)
        {
            // At most MaxHits hits are kept, and Unity does not say which ones are dropped, so
            // with more colliders than that on the ray the nearest one can be lost.
            int count = Physics.RaycastNonAlloc(
                origin,
                direction,
                _hits,
                length,
                _config.Mask,
                QueryTriggerInteraction.Ignore);

            // Only the first count entries are sorted; the rest of the shared buffer still holds
            // hits left over from earlier casts and must not be read.
            Array.Sort(_hits, 0, count, HitDistanceComparer.Instance);

            for (int i = 0; i < count; i++)
            {
                var hit = _hits[i];
                if (hit.distance < minDistance)
                {
                    continue;
                }

                if (!hit.transform.IsChildOf(transform))
                {
                    return hit;
                }
            }

            return null;
        }

        // Отдельный IComparer без лямбды: обёртка над делегатом
        // становилась бы выделением памяти на каждый кадр.
        private sealed class HitDistanceComparer : IComparer<RaycastHit>
        {
            public static readonly HitDistanceComparer Instance = new();

            public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
        }

        private static void SetHighlight(IInteractable interactable, bool highlighted)
        {
            if (IsAlive(interactable) && interactable is Component component &&
                component.TryGetComponent(out InteractableHighlight highlight))
            {
                highlight.SetHighlighted(highlighted);
            }
        }

        /// <summary>
        /// Предмет могли только что уничтожить — сравнение Unity с null тогда
        /// даёт true, но сама ссылка не обнуляется.
        /// </summary>
        private static bool IsAlive(IInteractable interactable)
            => interactable != null &&
               (interactable is not UnityEngine.Object unityObject || unityObject != null);
    }
}
