using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Кнопка подлянок в зале: включает и выключает их, пока активность разрешает
    /// менять настройки; на самом сервере переключение только у хоста (RequestToggle).
    /// </summary>
    public sealed class QuizTrapsButton : MonoBehaviour, IInteractable
    {
        [SerializeField] private QuizActivity _activity;
        [SerializeField] private QuizTraps _traps;

        /// <summary>
        /// Until the activity is spawned the prompt cannot read trap state and uses the short text.
        /// </summary>
        public string Prompt =>
            _traps != null && _activity != null && _activity.IsNetworkSpawned
                ? Core.Loc.T("quiz.button.traps", Core.Loc.T(_traps.TrapsEnabled ? "common.on" : "common.off"))
                : Core.Loc.T("quiz.button.traps_short");

        /// <summary>
        /// Offered only on the server instance while options may change; the RPC checks the host
        /// again.
        /// </summary>
        public bool CanInteract(InteractionContext context)
            => _activity != null && _traps != null && _activity.IsNetworkSpawned
               && _activity.IsServerInitialized && _activity.CanChangeOptions;

        public void Interact(InteractionContext context) => _traps.RequestToggle();
    }
}
