/*
 * Shows a phone panel in the bottom-right HUD corner that lets the player call a mechanic service,
 * opened and closed by the Tab key, a touch button, the Escape key, scene changes or its own close
 * button. Opening takes UI input focus and holds Escape, and closing gives focus back but defers
 * the Escape release by a frame. The panel is built lazily on first open. While it is open, its
 * clock, status and call button are refreshed ten times a second from the mechanic service, and it
 * is shrunk in LateUpdate to fit the screen.
 */
using MineRex.Core;
using MineRex.Player;
using MineRex.UiKit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MineRex.UI
{
    /// <summary>
    /// In-world phone, toggled with Tab or the touch phone button, used to call
    /// the mechanic for a car.
    /// </summary>
    public sealed class MobilePhone : MonoBehaviour
    {
        RectTransform _panel;
        TMPro.TextMeshProUGUI _clock, _status;
        Button _call;
        /// <summary>
        /// Frame on or after which the Escape hold is released; -1 means no release is pending.
        /// </summary>
        int _releaseEscapeFrame = -1;
        bool _open;

        public bool IsOpen => _open;

        static bool InWorld => SceneManager.GetActiveScene().name == "WorldNew"
            || SceneManager.GetActiveScene().name == "World";

        InputAction _toggle;
        MobileTouchControls _touch;
        /// <summary>
        /// Unscaled time of the next periodic refresh, so the display keeps updating while the game
        /// is paused.
        /// </summary>
        float _refreshAt;

        void OnEnable()
        {
            SceneManager.activeSceneChanged += SceneChanged;
            // The action is created per enable and disposed in OnDisable, so enable and disable
            // can repeat without stacking handlers.
            _toggle = new InputAction("Phone", type: InputActionType.Button, binding: "<Keyboard>/tab");
            _toggle.performed += TogglePhone;
            _toggle.Enable();
        }

        void TogglePhone(InputAction.CallbackContext context)
        {
            Toggle();
        }

        public void Toggle()
        {
            // While a text field has focus, Tab is ignored entirely, so the phone can neither open
            // nor close. Closing is otherwise always allowed, but opening also needs a world scene
            // and no blocking UI.
            if (UiInputFocus.IsTyping) return;
            if (_open) Close();
            else if (InWorld && !UiInputFocus.IsBlocking()) Open();
        }

        void SceneChanged(Scene previous, Scene next)
        {
            Close();
        }

        void Update()
        {
            // Runs even when the phone is closed, because Close only schedules the release. For
            // example, closing on frame 50 releases the hold here on frame 51, so the hold stays
            // in place for the rest of the frame in which Escape closed the phone.
            if (_releaseEscapeFrame >= 0 && Time.frameCount >= _releaseEscapeFrame)
            {
                UiInputFocus.ReleaseEscape(this);
                _releaseEscapeFrame = -1;
            }
            // The touch controls may register with the service locator after this component is
            // enabled, so the lookup is retried every frame until it succeeds. This happens before
            // the closed check, so the touch button can open the phone.
            if (_touch == null && ServiceLocator.TryGet<MobileTouchControls>(out var touch))
            {
                _touch = touch;
                _touch.PhonePressed += OnPhonePressed;
            }

            var keyboard = Keyboard.current;
            if (!_open) return;
            // Leaving the world scene or pressing Escape closes the phone. The frame's refresh is
            // then skipped.
            if (!InWorld || keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                Close();
                return;
            }
            if (Time.unscaledTime >= _refreshAt)
            {
                _refreshAt = Time.unscaledTime + 0.1f;
                Refresh();
            }
        }

        void OnPhonePressed()
        {
            Toggle();
        }

        public void Open()
        {
            // Re-checks the gates from Toggle so that direct callers cannot open the phone outside
            // the world or over blocking UI.
            if (_open || !InWorld || UiInputFocus.IsBlocking()) return;
            if (_panel == null) Build();
            _open = true;
            _panel.gameObject.SetActive(true);
            UiInputFocus.GetOrCreate().Acquire(this);
            UiInputFocus.HoldEscape(this);
            Refresh();
        }

        public void Close()
        {
            if (!_open) return;
            _open = false;
            if (_panel != null) _panel.gameObject.SetActive(false);
            UiInputFocus.GetOrCreate().Release(this);
            // The Escape hold is not released here; Update releases it one frame later.
            _releaseEscapeFrame = Time.frameCount + 1;
        }

        void OnDisable()
        {
            SceneManager.activeSceneChanged -= SceneChanged;
            if (_toggle != null)
            {
                _toggle.performed -= TogglePhone;
                _toggle.Disable();
                _toggle.Dispose();
                _toggle = null;
            }
            if (_touch != null)
            {
                _touch.PhonePressed -= OnPhonePressed;
                _touch = null;
            }
            // Update will not run while disabled, so the pending deferred release is done now and
            // cleared.
            Close();
            UiInputFocus.ReleaseEscape(this);
            _releaseEscapeFrame = -1;
        }

        void OnDestroy()
        {
            // The panel is parented under the shared HUD layer rather than under this object, so
            // it must be destroyed explicitly.
            if (_panel != null) Destroy(_panel.gameObject);
        }

        void Build()
        {
            var layer = UiCanvas.GetOrCreate().Layer(UiLayer.Hud);
            _panel = UiBuilder.Panel(layer.transform, "MobilePhone");
            var frame = _panel.GetComponent<Image>();
            frame.sprite = UiSkin.Card;

            // Keep an optical edge around the frame, offset as if lit from the
            // top left.
            var outline = _panel.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.22f, 0.22f, 0.25f);
            outline.effectDistance = new Vector2(4, -4);
            // Keep the socket in the bottom-right corner, slightly above the edge.
            _panel.anchorMin = _panel.anchorMax = new Vector2(1, 0);
            _panel.pivot = new Vector2(1, 0);
            // These margins (32 horizontally, 36 vertically) are subtracted twice each in
            // LateUpdate as 64 and 72.
            _panel.anchoredPosition = new Vector2(-32, 36);
            _panel.sizeDelta = new Vector2(400, 0);
            var group = _panel.GetComponent<VerticalLayoutGroup>();
            group.padding = new RectOffset(24, 24, 24, 24);
            group.spacing = 18;

            _clock = UiBuilder.Label(_panel, "Clock", 20, TMPro.TextAlignmentOptions.MidlineLeft);
            var title = UiBuilder.Label(_panel, "Title", 40, TMPro.TextAlignmentOptions.MidlineLeft);
            title.text = Loc.T("phone.title");
            title.fontStyle = TMPro.FontStyles.Bold;
            var contacts = UiBuilder.Label(_panel, "Contacts", 20, TMPro.TextAlignmentOptions.MidlineLeft);
            contacts.text = Loc.T("phone.contacts");
            contacts.color = UiTheme.Accent;
            var mechanic = UiBuilder.Label(_panel, "Mechanic", 28, TMPro.TextAlignmentOptions.MidlineLeft);
            mechanic.text = Loc.T("phone.mechanic.name");
            mechanic.fontStyle = TMPro.FontStyles.Bold;
            var car = UiBuilder.Label(_panel, "Car", 20, TMPro.TextAlignmentOptions.MidlineLeft);
            car.text = Loc.T("phone.mechanic.car");
            car.color = UiTheme.TextDim;
            _status = UiBuilder.Label(_panel, "Status", 20, TMPro.TextAlignmentOptions.TopLeft);
            _status.gameObject.AddComponent<LayoutElement>().minHeight = 100;
            // Refreshes straight after the request so the button turns non-interactable and shows
            // the calling label without waiting for the next 0.1 s tick.
            _call = UiBuilder.Button(_panel, "CallMechanic", Loc.T("phone.call"), () =>
            {
                if (ServiceLocator.TryGet<IMechanicService>(out var service)) service.RequestCar();
                Refresh();
            });
            UiBuilder.Primary(_call, true);
            // Touch users have no Escape key, so the phone has its own close button.
            UiBuilder.Button(_panel, "ClosePhone", Loc.T("phone.close"), Close);
            var hint = UiBuilder.Label(_panel, "Hint", 17.6f, TMPro.TextAlignmentOptions.Center);
            hint.text = Loc.T("phone.hint");
            hint.color = UiTheme.TextDim;
        }

        void LateUpdate()
        {
            // Shrink the phone to fit small viewports; never enlarge it.
            if (!_open) return;
            var parent = (RectTransform)_panel.parent;
            // Fits the panel inside the parent minus the doubled margins. For example, with a
            // 264-wide parent the width ratio is (264-64)/400 = 0.5, so the scale is 0.5. A large
            // screen gives a ratio above 1, which is capped at 1, and tiny screens are floored at
            // 0.30. The height is divided by at least 1 to avoid dividing by zero.
            var scale = Mathf.Min(1f,
                Mathf.Min((parent.rect.width - 64f) / 400f, (parent.rect.height - 72f) / Mathf.Max(1f, _panel.rect.height)));
            _panel.localScale = Vector3.one * Mathf.Max(0.30f, scale);
        }

        void Refresh()
        {
            _clock.text = System.DateTime.Now.ToString("HH:mm") + "   ·   " + Loc.T("phone.brand");
            var hasService = ServiceLocator.TryGet<IMechanicService>(out var service);
            var cooldown = hasService ? service.CooldownRemaining : 0f;
            // Without a mechanic service, the status shows the unavailable text and the button
            // stays disabled. The remaining cooldown is rounded up, so 2.3 seconds shows as 3.
            _status.text = Loc.T(hasService ? service.StatusKey : "phone.mechanic.unavailable");
            if (cooldown > 0f) _status.text += "\n" + Loc.T("phone.mechanic.wait", Mathf.CeilToInt(cooldown));
            // A call is possible only with a service, no pending request and no remaining
            // cooldown.
            _call.interactable = hasService && !service.IsPending && cooldown <= 0f;
            _call.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = Loc.T(hasService && service.IsPending
                ? "phone.mechanic.calling" : "phone.call");
        }
    }
}
