using MineRex.Core;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Stadium
{
    /// <summary>
    /// A physical button on the console: every control of the stadium radio is a button you
    /// walk up to and press. Each one carries a single <see cref="StadiumAction"/>.
    /// </summary>
    public sealed class StadiumButton : MonoBehaviour, IInteractable
    {
        [SerializeField] private StadiumMusic _music;
        [SerializeField] private StadiumAction _action;

        public StadiumAction Action => _action;

        /// <summary>
        /// The localisation key is built from the action name in lower case, so renaming an enum
        /// member changes its key.
        /// </summary>
        public string Prompt => Loc.T("stadium.btn." + _action.ToString().ToLowerInvariant());

        public void Configure(StadiumMusic music, StadiumAction action)
        {
            _music = music;
            _action = action;
        }

        public bool CanInteract(InteractionContext context)
        {
            // Buttons only offer an interaction when the radio reports it can be controlled.
            return _music != null && _music.CanControl;
        }

        public void Interact(InteractionContext context)
        {
            if (_music == null) return;
            // Without a config the step falls back to 0.1, the same as the config default.
            float step = _music.Config != null ? _music.Config.VolumeStep : 0.1f;
            switch (_action)
            {
                // Each button only sends a request, and the StadiumMusic component decides what
                // actually happens.
                case StadiumAction.PlayPause: _music.RequestTogglePlay(); break;
                case StadiumAction.Next: _music.RequestStep(+1); break;
                case StadiumAction.Previous: _music.RequestStep(-1); break;
                case StadiumAction.VolumeUp: _music.RequestVolumeBy(step); break;
                case StadiumAction.VolumeDown: _music.RequestVolumeBy(-step); break;
            }
        }
    }
}
