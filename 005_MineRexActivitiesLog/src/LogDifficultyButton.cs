using MineRex.Core;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Activities.Log
{
    /// <summary>
    /// Кнопка уровня сложности в комнате.
    /// Нажатие идёт на сервер; активность проверяет, можно ли менять сложность сейчас.
    /// </summary>
    public sealed class LogDifficultyButton : MonoBehaviour, IInteractable
    {
        [SerializeField] private LogActivity _activity;

        /// <summary>
        /// The button shows a 1-based level, and falls back to 1 when no activity is set.
        /// </summary>
        public string Prompt =>
            Loc.T("log.difficulty", _activity != null ? _activity.Difficulty + 1 : 1);

        public void Configure(LogActivity activity)
        {
            _activity = activity;
        }

        public bool CanInteract(InteractionContext context)
        {
            // Presses are allowed only once the activity is running on the server and the activity
            // itself permits a change.
            return _activity != null && _activity.IsServerInitialized && _activity.CanChangeDifficulty;
        }

        public void Interact(InteractionContext context)
        {
            _activity.RequestCycleDifficulty();
        }
    }
}
