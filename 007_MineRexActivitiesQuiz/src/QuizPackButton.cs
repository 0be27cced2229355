/*
 * An interactable that shows the selected pack's title and, when used, asks the activity to move
 * to the next pack; it only accepts use on the server instance and while options can be changed.
 */
using MineRex.Core;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Activities.Quiz
{
    /// <summary>Кнопка «пакет вопросов» в комнате хоста. Смена — у всех.</summary>
    public sealed class QuizPackButton : MonoBehaviour, IInteractable
    {
        [SerializeField] private QuizActivity _activity;

        /// <summary>
        /// The short label covers both an unspawned activity and one with no pack title.
        /// </summary>
        public string Prompt =>
            _activity != null && _activity.IsNetworkSpawned && !string.IsNullOrEmpty(_activity.SelectedPackTitle)
                ? Loc.T("quiz.button.pack", _activity.SelectedPackTitle)
                : Loc.T("quiz.button.pack_short");

        public bool CanInteract(InteractionContext context) =>
            _activity != null && _activity.IsNetworkSpawned && _activity.IsServerInitialized
            && _activity.CanChangeOptions;

        public void Interact(InteractionContext context) => _activity.RequestNextPack();
    }
}
