/*
 * An interactable button whose kind picks the rite it requests from the activity found through its
 * parent location. Drum and bell kinds are passed on as strikes, while silence and drive have
 * their own requests.
 */
using MineRex.Core;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Кнопка обряда: барабан, колокольчик, тишина или отъезд.
    /// </summary>
    public sealed class ShamanRiteButton : MonoBehaviour, IInteractable
    {
        public const string Silence = "silence";
        public const string Drive = "drive";

        [Tooltip("drum, bell, silence или drive")]
        [SerializeField] private string _kind = "drum";

        private ShamanLocation _location;

        public bool IsDriveButton => _kind == Drive;
        public string Prompt => Loc.T("shaman.button." + _kind);

        private ShamanActivity Activity => _location != null ? _location.Game : null;

        public void Configure(string kind) => _kind = kind;

        public bool CanInteract(InteractionContext context)
        {
            ShamanActivity game = Activity;
            // Needs a spawned activity with no outcome yet; while horror is active only the drive
            // button works.
            return game != null && (!game.HorrorActive || _kind == Drive) &&
                   game.IsNetworkSpawned && game.Outcome == 0;
        }

        public void Interact(InteractionContext context)
        {
            ShamanActivity game = Activity;
            if (game == null) return;

            // Any kind other than silence or drive is sent as a strike with that kind's name.
            if (_kind == Silence) game.RequestSilence();
            else if (_kind == Drive) game.RequestDriveAway();
            else game.RequestStrike(_kind);
        }

        private void Awake() => _location = GetComponentInParent<ShamanLocation>();
    }
}
