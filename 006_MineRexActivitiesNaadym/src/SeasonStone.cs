using MineRex.Core;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Камень смены сезонов: стоит в центре и по нажатию зовёт
    /// <see cref="ISeasonService.RequestToggle"/> — лето/зима у всех сразу.
    /// </summary>
    public sealed class SeasonStone : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Looked up on every access, so the stone follows the service if it is registered or
        /// replaced later. When the service is absent, the stone cannot be used.
        /// </summary>
        private static ISeasonService Season =>
            ServiceLocator.TryGet<ISeasonService>(out var season) ? season : null;

        public string Prompt => Season != null && Season.IsWinter
            ? Loc.T("season.to_summer")
            : Loc.T("season.to_winter");

        public bool CanInteract(InteractionContext context) => Season != null && Season.CanToggle;

        public void Interact(InteractionContext context)
        {
            Season?.RequestToggle();
        }
    }
}
