using MineRex.Core;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Место рыбалки: взаимодействие забрасывает удочку или сматывает её. Доступно, только если место
    /// подходит текущему сезону и игрок не ловит на другом месте.
    /// </summary>
    public sealed class FishingSpotButton : MonoBehaviour, IInteractable
    {
        [SerializeField] private FishingService _service;
        [SerializeField] private int _spot;

        public string Prompt => Fishing ? Loc.T("fishing.button.stop") : Loc.T("fishing.button.cast");

        private bool Fishing => _service != null && _service.LocalState != FishingService.StateNone;

        // ---- только для тестов ----
        public void Configure(FishingService service, int spot)
        {
            _service = service;
            _spot = spot;
        }
        // ---- /только для тестов ----

        public bool CanInteract(InteractionContext context) =>
            _service != null
            && _service.IsNetworkSpawned
            && _service.IsSpotActive(_spot)
            && (_service.LocalState == FishingService.StateNone || _service.LocalSpot == _spot);

        public void Interact(InteractionContext context)
        {
            // Stopping is decided from the client's last known state; the server ignores a stop
            // when no cast exists.
            if (Fishing)
            {
                _service.RequestStop();
            }
            else
            {
                _service.RequestCast(_spot);
            }
        }
    }
}
