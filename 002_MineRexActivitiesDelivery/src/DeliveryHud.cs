/*
 * Shows the delivery status for the local participant and turns key presses and button clicks into
 * requests on the DeliveryActivity. Each frame, Update hides everything unless the runner is
 * spawned, the local player takes part and the state is Running or Results. In Results it shows
 * only a summary. While Running it builds a compact or a detailed text, creates the buttons
 * lazily, and sends load, cargo toggle, pull and recovery requests. The fields _wasPulling and
 * _pullNext carry the pull state from frame to frame, so a held key sends repeated pull requests
 * and its release sends one stop.
 */
using MineRex.Activities;
using MineRex.Core;
using MineRex.UiKit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MineRex.Activities.Delivery
{
    public sealed class DeliveryHud : MonoBehaviour
    {
        private const float Width = 440f;
        /// <summary>
        /// Its Update result gates RequestRecovery from the held Home key; it is fed false with
        /// zero time whenever the HUD hides.
        /// </summary>
        private readonly HoldToConfirm _recoverHold = new(1.2f);
        [SerializeField] private DeliveryActivity _activity;
        [SerializeField] private ActivityRunner _runner;
        private UiHint _hint;
        private Button _recovery;
        private Button _cargoButton;
        private Button _detailsButton;
        private bool _details;
        /// <summary>
        /// Last Delivered count seen; a rise over it starts the receipt line, shown until
        /// _receiptUntil in unscaled time.
        /// </summary>
        private int _seenDelivered;
        private float _receiptUntil;
        /// <summary>
        /// Earliest unscaled time for the next pull-on request while H is held.
        /// </summary>
        private float _pullNext;
        /// <summary>
        /// Whether H was held last frame, so that a release sends exactly one RequestPull(false).
        /// </summary>
        private bool _wasPulling;
        public bool IsShown => _hint != null && _hint.IsShown;
        /// <summary>
        /// Empty while the hint is hidden or not yet created.
        /// </summary>
        public string Text => _hint != null && _hint.IsShown ? _hint.Text : string.Empty;
        /// <summary>
        /// Sets the same references as the serialized fields, for code that builds the HUD at
        /// runtime.
        /// </summary>
        public void Configure(DeliveryActivity activity, ActivityRunner runner) { _activity = activity; _runner = runner; }

        private void OnDisable()
        {
            // Sends a pull stop if H was held when the HUD turned off, but only once the activity
            // is client-initialized.
            if (_wasPulling && _activity != null && _activity.IsClientInitialized)
                _activity.RequestPull(false);
            _wasPulling = false;
            if (_recovery != null) _recovery.gameObject.SetActive(false);
            if (_cargoButton != null) _cargoButton.gameObject.SetActive(false);
            if (_detailsButton != null) _detailsButton.gameObject.SetActive(false);
            _recoverHold.Update(false, 0f);
            if (_hint != null && _hint.IsShown) _hint.Hide();
        }

        private void OnDestroy()
        {
            // The buttons and hint are added under the shared canvas rather than under this
            // object, so they are destroyed here one by one.
            if (_recovery != null) Object.Destroy(_recovery.gameObject);
            if (_cargoButton != null) Object.Destroy(_cargoButton.gameObject);
            if (_detailsButton != null) Object.Destroy(_detailsButton.gameObject);
            if (_hint != null) Object.Destroy(_hint.gameObject);
        }

        private void Update()
        {
            if (_activity == null || _runner == null || !_runner.IsNetworkSpawned || !_runner.IsLocalParticipant || (_runner.State != ActivityState.Running && _runner.State != ActivityState.Results))
            {
                if (_recovery != null) _recovery.gameObject.SetActive(false);
                if (_cargoButton != null) _cargoButton.gameObject.SetActive(false);
                if (_detailsButton != null) _detailsButton.gameObject.SetActive(false);
                _details = false;
                _recoverHold.Update(false, 0f);
                // Resetting to zero means that if the HUD comes back with Delivered already above
                // zero, the receipt line shows once.
                _seenDelivered = 0;
                _receiptUntil = 0f;
                if (_hint != null && _hint.IsShown) _hint.Hide();
                return;
            }

            // The hint is created on the first shown frame and reused after that.
            if (_hint == null)
            {
                var canvas = UiCanvas.GetOrCreate();
                _hint = UiBuilder.Hint(canvas.Layer(UiLayer.Hud), "DeliveryHint", Width);
                _hint.Center(); _hint.SetStyle(18, false); canvas.Corner(UiCorner.BottomRight).Add((RectTransform)_hint.transform, 0);
            }
            if (_runner.State == ActivityState.Results)
            {
                _hint.Show(Loc.T("delivery.result", _activity.Delivered, _activity.Total, _activity.Broken, _activity.TeamScore));
                if (_recovery != null) _recovery.gameObject.SetActive(false);
                if (_cargoButton != null) _cargoButton.gameObject.SetActive(false);
                if (_detailsButton != null) _detailsButton.gameObject.SetActive(false);
                // A pull still held when the results appear is released here, since the Running
                // branch that would release it no longer runs.
                if (_wasPulling) { _activity.RequestPull(false); _wasPulling = false; }
                return;
            }
            // With the default ReceiptSeconds of 4, a rise from 2 to 3 delivered at time 100 keeps
            // the receipt line up until 104.
            if (_activity.Delivered > _seenDelivered) _receiptUntil = Time.unscaledTime + _activity.ReceiptSeconds;
            _seenDelivered = _activity.Delivered;
            var keyboard = Keyboard.current;
            // Each key check is skipped when no keyboard exists or UiInputFocus.IsBlocking()
            // returns true.
            if (keyboard != null && !UiInputFocus.IsBlocking() && keyboard.iKey.wasPressedThisFrame) _details = !_details;
            // CargoFeedback is passed to Loc.T as a key of its own, and the route line builds its
            // key from Difficulty; both lines appear only when UsesLocations is set.
            var detailed = Loc.T("delivery.status", _activity.Delivered, _activity.Total, _activity.Broken) + "\n"
                + Loc.T("delivery.order", _activity.Remaining, _activity.TeamScore) + "\n"
                + Loc.T("delivery.cargo.count", _activity.SecuredCount) + "\n"
                + Loc.T("delivery.pull.hint", _activity.PullerCount)
                + (string.IsNullOrEmpty(_activity.CargoFeedback) ? string.Empty : "\n" + Loc.T(_activity.CargoFeedback))
                + (Time.unscaledTime < _receiptUntil ? "\n<color=#8FE3AC>" + Loc.T("delivery.received", _activity.Delivered, _activity.Total) + "</color>" : string.Empty)
                + (_activity.UsesLocations ? "\n" + Loc.T("delivery.route." + _activity.Difficulty) + " · " + Loc.T("delivery.progress", _activity.RouteProgressKm, _activity.RouteLengthKm) : string.Empty)
                + "\n<size=75%>" + Loc.T(_activity.UsesLocations ? "delivery.expedition.hint" : "delivery.hint") + "</size>";
            var compact = Loc.T("delivery.compact", _activity.Delivered, _activity.Total, _activity.Broken, _activity.SecuredCount)
                + (_activity.UsesLocations ? "\n" + Loc.T("delivery.route." + _activity.Difficulty) + " · " + Loc.T("delivery.progress", _activity.RouteProgressKm, _activity.RouteLengthKm) : string.Empty);
            if (!string.IsNullOrEmpty(_activity.CargoFeedback)) compact += "\n" + Loc.T(_activity.CargoFeedback);
            // The load hint takes priority; the unload hint shows only when no cargo is held and
            // the route is complete.
            if (_activity.LocalHoldsCargo) compact += "\n" + Loc.T("delivery.cargo.load_hint");
            else if (_activity.UsesLocations && _activity.RouteComplete) compact += "\n" + Loc.T("delivery.cargo.unload_hint");
            if (_activity.PullerCount > 0) compact += "\n" + Loc.T("delivery.pulling", _activity.PullerCount);
            if (Time.unscaledTime < _receiptUntil) compact += "\n<color=#8FE3AC>" + Loc.T("delivery.received", _activity.Delivered, _activity.Total) + "</color>";
            // Both texts are built every frame, but only the one chosen by _details is shown.
            _hint.Show(_details ? detailed : compact);
            // The three buttons share the top-left corner, ordered recovery 0, cargo 1, details 2.
            if (_detailsButton == null)
            {
                var canvas = UiCanvas.GetOrCreate();
                _detailsButton = UiBuilder.Button(canvas.Layer(UiLayer.Hud), "DeliveryDetails", Loc.T("delivery.details"), () => _details = !_details);
                _detailsButton.GetComponent<LayoutElement>().preferredWidth = 220f;
                canvas.Corner(UiCorner.TopLeft).Add((RectTransform)_detailsButton.transform, 2);
            }
            _detailsButton.gameObject.SetActive(true);
            // The recovery button is created only for location runs, and in Running it is visible
            // only in details mode.
            if (_activity.UsesLocations && _recovery == null)
            {
                var canvas = UiCanvas.GetOrCreate();
                _recovery = UiBuilder.Button(canvas.Layer(UiLayer.Hud), "DeliveryRecovery", Loc.T("delivery.recover"), () => _activity.RequestRecovery());
                var rect = (RectTransform)_recovery.transform; rect.sizeDelta = new(320, 42); _recovery.GetComponent<LayoutElement>().preferredWidth = 320f;
                canvas.Corner(UiCorner.TopLeft).Add(rect, 0);
            }
            if (_recovery != null) _recovery.gameObject.SetActive(_activity.UsesLocations && _details);
            if (_cargoButton == null)
            {
                var canvas = UiCanvas.GetOrCreate();
                _cargoButton = UiBuilder.Button(canvas.Layer(UiLayer.Hud), "DeliveryCargo", Loc.T("delivery.cargo.toggle"), () => _activity.RequestToggleCargo());
                var rect = (RectTransform)_cargoButton.transform; rect.sizeDelta = new(320, 42); _cargoButton.GetComponent<LayoutElement>().preferredWidth = 320f;
                canvas.Corner(UiCorner.TopLeft).Add(rect, 1);
            }
            _cargoButton.gameObject.SetActive(_details);
            // F loads the held cargo only while the local player holds some; K toggles cargo
            // whatever is held.
            if (keyboard != null && !UiInputFocus.IsBlocking() && keyboard.fKey.wasPressedThisFrame && _activity.LocalHoldsCargo) _activity.RequestLoadHeldCargo();
            if (keyboard != null && !UiInputFocus.IsBlocking() && keyboard.kKey.wasPressedThisFrame) _activity.RequestToggleCargo();
            var pulling = keyboard != null && !UiInputFocus.IsBlocking() && keyboard.hKey.isPressed;
            // With the default PullHeartbeat of 0.15, holding H for one second sends about seven
            // pull-on requests, at 0, 0.15, 0.3 and so on up to 0.9.
            if (pulling && Time.unscaledTime >= _pullNext) { _activity.RequestPull(true); _pullNext = Time.unscaledTime + _activity.PullHeartbeat; }
            else if (!pulling && _wasPulling) _activity.RequestPull(false);
            _wasPulling = pulling;
            // The Home hold counts only in location runs and uses unscaled time.
            if (_recoverHold.Update(_activity.UsesLocations && keyboard != null && !UiInputFocus.IsBlocking() && keyboard.homeKey.isPressed, Time.unscaledDeltaTime))
                _activity.RequestRecovery();
        }
    }
}
