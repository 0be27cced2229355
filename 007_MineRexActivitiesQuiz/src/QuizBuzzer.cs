/*
 * Lets a player press the buzzer at their own podium. The press is offered only while the activity
 * is network-spawned, the phase is Reading or Buzzing, and the podium's seat is the local one.
 * Pressing sends the podium index to the activity as a buzz request.
 */
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Activities.Quiz
{
    public sealed class QuizBuzzer : MonoBehaviour, IInteractable
    {
        private const string PromptText = "ответить!";

        [SerializeField] private QuizActivity _activity;
        [SerializeField] private QuizPodium _podium;

        public string Prompt => PromptText;

        public bool CanInteract(InteractionContext context)
        {
            if (_activity == null || _podium == null || !_activity.IsNetworkSpawned)
            {
                return false;
            }

            QuizPhase phase = _activity.Phase;
            return (phase == QuizPhase.Reading || phase == QuizPhase.Buzzing)
                && _activity.IsLocalSeat(_podium.Index);
        }

        public void Interact(InteractionContext context)
        {
            _activity.RequestBuzz(_podium.Index);
        }
    }
}
