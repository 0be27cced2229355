/*
 * A button on the host's console asks the shaman activity for the next case, or for the next
 * location when one flag is set. Its prompt names the current choice when there is one. It finds
 * the activity by itself if none is assigned, and it allows a press only when the activity's
 * server side is up and the activity says the case may change.
 */
using MineRex.Core;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Кнопка на пульте ведущего: следующее дело или переход в другую локацию.
    /// </summary>
    public sealed class ShamanCaseButton : MonoBehaviour, IInteractable
    {
        [SerializeField] ShamanActivity _activity;
        [Tooltip("Кнопка меняет локацию (иначе — дело)")]
        [SerializeField] bool _changeLocation;

        /// <summary>
        /// The lookup uses the runner for this button's scene and caches its ShamanActivity
        /// component. If there is no runner or no component, it stays null and the lookup runs
        /// again on the next access.
        /// </summary>
        ShamanActivity Activity
        {
            get
            {
                if (_activity == null)
                {
                    var runner = ActivityRoom.RunnerIn(gameObject.scene.name);
                    _activity = runner != null ? runner.GetComponent<ShamanActivity>() : null;
                }
                return _activity;
            }
        }

        public bool ChangesLocation => _changeLocation;

        public string Prompt
        {
            get
            {
                var a = Activity;
                // Until the activity is network-spawned, the chosen case is not read, so the
                // prompt falls back to the short text with no title or location.
                var chosen = a != null && a.IsNetworkSpawned ? a.ChosenCase : null;
                // The same flag picks both the prompt text and the request sent by Interact.
                if (_changeLocation)
                    return chosen == null
                        ? Loc.T("shaman.button.location_short")
                        : Loc.T("shaman.button.location", Loc.T("shaman.location." + ShamanCaseChoice.LocationOf(chosen)));
                return chosen == null
                    ? Loc.T("shaman.button.case_short")
                    : Loc.T("shaman.button.case", chosen.Title);
            }
        }

        /// <summary>
        /// For buttons set up in code, this replaces both inspector values.
        /// </summary>
        public void Configure(ShamanActivity activity, bool changeLocation = false)
        {
            _activity = activity;
            _changeLocation = changeLocation;
        }

        public bool CanInteract(InteractionContext context)
        {
            var a = Activity;
            // This is false while no activity is found, before its server side is initialized, or
            // while CanChangeCase is false.
            return a != null && a.IsServerInitialized && a.CanChangeCase;
        }

        public void Interact(InteractionContext context)
        {
            if (_changeLocation) Activity.RequestNextLocation();
            else Activity.RequestNextCase();
        }
    }
}
