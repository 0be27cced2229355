/*
 * An interactable that shows the current quiz mode and, when used, asks the activity to switch it;
 * it only accepts use on the server instance and while options can be changed.
 */
using MineRex.Core;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Activities.Quiz
{
    /// <summary>Кнопка «режим вопросов» в комнате хоста. Смена — у всех.</summary>
    public sealed class QuizModeButton : MonoBehaviour, IInteractable
    {
        [SerializeField] private QuizActivity _activity;

        /// <summary>
        /// Before the activity is spawned there is no mode to show, so the short label is used.
        /// </summary>
        public string Prompt =>
            _activity != null && _activity.IsNetworkSpawned
                ? Loc.T("quiz.button.mode", QuizActivity.DescribeMode(_activity.Mode))
                : Loc.T("quiz.button.mode_short");

        public bool CanInteract(InteractionContext context) =>
            _activity != null && _activity.IsNetworkSpawned && _activity.IsServerInitialized
            && _activity.CanChangeOptions;

        public void Interact(InteractionContext context) => _activity.RequestToggleMode();
    }
}
