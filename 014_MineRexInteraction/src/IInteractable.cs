/*
 * Interactable contract: prompt text, availability check and action, each given an
 * InteractionContext; a second interface adds an unavailability reason and a held-item flag.
 */
namespace MineRex.Interaction
{
    public interface IInteractable
    {
        string Prompt { get; }
        bool CanInteract(InteractionContext context);
        void Interact(InteractionContext context);
    }

    public interface IInteractionFeedback
    {
        string UnavailableReason(InteractionContext context);
        bool PreserveHeldItem { get; }
    }
}
