using MineRex.Core;
using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Место, куда можно сесть. Не несёт состояния — его знает <see cref="SeatingArea"/>.
    /// </summary>
    public sealed class SeatSpot : MonoBehaviour, IInteractable
    {
        [SerializeField] private SeatingArea _area;
        [SerializeField] private int _index;

        /// <summary>Куда садится корень персонажа (на высоте корня стоящего: сидячая поза опускает таз сама)</summary>
        [Tooltip("Куда садится корень персонажа (на высоте корня стоящего: сидячая поза опускает таз сама)")]
        [SerializeField] private Transform _sitPoint;

        /// <summary>Куда встаёт персонаж</summary>
        [Tooltip("Куда встаёт персонаж")]
        [SerializeField] private Transform _exitPoint;

        public int Index => _index;
        public Transform SitPoint => _sitPoint;
        public Transform ExitPoint => _exitPoint;
        public string Prompt => Loc.T("seat.sit");

        /// <summary>Настраивает место из кода.</summary>
        public void Configure(SeatingArea area, int index, Transform sitPoint, Transform exitPoint)
        {
            _area = area;
            _index = index;
            _sitPoint = sitPoint;
            _exitPoint = exitPoint;
        }

        public bool CanInteract(InteractionContext context) =>
            _area != null && _area.CanSit(_index, context.Interactor);

        public void Interact(InteractionContext context)
        {
            // Only a request: whether and when the player sits is left to SeatingArea.
            if (_area != null) _area.RequestSit(_index);
        }
    }
}
