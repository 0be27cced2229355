using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Activities
{
    /// <summary>
    /// Кнопка старта игры в лобби. Стоит на сцене рядом с зоной: на сервере запускает
    /// обратный отсчёт, если участников не меньше MinPlayers.
    /// </summary>
    public sealed class ActivityStartButton : MonoBehaviour, IInteractable
    {
        private const string StartPrompt = "начать игру";

        [SerializeField] private ActivityRunner _runner;

        /// <summary>
        /// The runner is resolved lazily by scene name and then cached in the serialized field, so
        /// the lookup happens at most once after it succeeds.
        /// </summary>
        private ActivityRunner Runner =>
            _runner != null ? _runner : _runner = ActivityRoom.RunnerIn(gameObject.scene.name);

        public string Prompt => StartPrompt;

        /// <summary>
        /// Every condition is re-read on each call, so the button greys out as soon as the lobby
        /// empties below the minimum or leaves the Lobby state.
        /// </summary>
        public bool CanInteract(InteractionContext context)
        {
            var runner = Runner;
            return runner != null &&
                   runner.IsNetworkSpawned &&
                   runner.IsServerInitialized &&
                   runner.State == ActivityState.Lobby &&
                   runner.Participants.Count >= runner.Rules.MinPlayers;
        }

        public void Interact(InteractionContext context)
        {
            // CanInteract is not checked again here, so the runner must tolerate a request that
            // arrives after the state has moved on.
            Runner.RequestStartByHost();
        }
    }
}
