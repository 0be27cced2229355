/*
 * Drives the fence gate around the activity area. Each frame it works out whether the gate should
 * be closed and, only when that differs from the last applied state, enables or disables the
 * blocking colliders and shows or hides the closed visual. Every client computes this from the
 * runners' states on its own side.
 */
using UnityEngine;

namespace MineRex.Activities
{
    /// <summary>
    /// Створки забора около площадки активностей: закрываются, пока хоть в одной активности идёт матч
    /// (отсчёт или забег), чтобы соседи не попали в зону старта.
    /// Состояние ведёт комната, видит каждый клиент — без синхронизации.
    /// </summary>
    public sealed class ActivityGate : MonoBehaviour
    {
        [Tooltip("Активности за этим забором: идёт любая — ворота закрыты")]
        [SerializeField] private ActivityRunner[] _runners = new ActivityRunner[0];

        [SerializeField] private Collider[] _blockers = new Collider[0];

        [Tooltip("Видимые створки — только когда закрыто")]
        [SerializeField] private GameObject _closedVisual;

        [Tooltip("Решение #33: вход только через круг записи — ворота не открываются никогда")]
        [SerializeField] private bool _alwaysClosed = true;

        /// <summary>
        /// Stays false until the first Update, so the starting state is applied even when it
        /// matches the default of _closed.
        /// </summary>
        private bool _applied;

        private bool _closed;

        public bool IsClosed => _closed;

        /// <summary>Настройка после спауна, не из инспектора.</summary>
        public void Configure(ActivityRunner[] runners, Collider[] blockers, GameObject closedVisual)
        {
            // These replace the inspector arrays. If a state was already applied and the computed
            // state does not change, the new blockers and visual are left as they are until it
            // does.
            _runners = runners;
            _blockers = blockers;
            _closedVisual = closedVisual;
        }

        private void Update()
        {
            // With _alwaysClosed set, which is the default, the gate closes regardless of the
            // runners.
            bool shouldClose = _alwaysClosed;
            foreach (var runner in _runners)
            {
                // Null and unspawned runners never close the gate; any one in Countdown or Running
                // does.
                shouldClose |= runner != null
                    && runner.IsNetworkSpawned
                    && (runner.State == ActivityState.Countdown || runner.State == ActivityState.Running);
            }
            if (_applied && shouldClose == _closed)
            {
                return;
            }
            _applied = true;
            _closed = shouldClose;
            foreach (var blocker in _blockers)
            {
                if (blocker != null)
                {
                    // An enabled collider blocks passage, and a disabled one opens it.
                    blocker.enabled = shouldClose;
                }
            }
            if (_closedVisual != null)
            {
                _closedVisual.SetActive(shouldClose);
            }
        }
    }
}
