/*
 * Shows a lobby invite as a toast in the top-right corner and lets the player answer it with Y or
 * N or with two buttons. Update attaches to the lobby service's InviteReceived event once the
 * service is registered, and that event calls Offer. An offer is just a stored sender, lobby id
 * and expiry time. Each frame, Update shows or hides the panel depending on whether the offer is
 * still live. Accept leaves any running network session and returns to the main menu before
 * joining the offered lobby.
 */
using MineRex.Core;
using MineRex.UiKit;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace MineRex.UI
{
    /// <summary>
    ///     Всплывающее окно приглашения: кто зовёт и в чью лобби (документ 9).
    ///     Y принимает, N отклоняет, две кнопки — для мыши. Панель создаётся в коде:
    ///     живёт в любой сцене вместе с меню.
    /// </summary>
    public sealed class InviteToast : MonoBehaviour
    {
        /// <summary>
        /// Measured in unscaled time, so pausing or slowing the game does not stretch an offer's
        /// life.
        /// </summary>
        private const float Lifetime = 30f;

        private const float Width = 420f;
        public const int ToastOrder = 100;
        private ILobbyService _lobby;
        private float _expires;
        private string _from;
        /// <summary>
        /// Zero means no offer; Decline, Accept and expiry all reset it to zero.
        /// </summary>
        private ulong _lobbyId;

        private RectTransform _panel;
        private TextMeshProUGUI _text;

        public bool IsShown => _panel != null && _panel.gameObject.activeSelf;
        public string ToastText => _text != null ? _text.text : string.Empty;
        /// <summary>
        /// An offer counts only while it has an id and the deadline is ahead. For example, an Offer
        /// at unscaled time 100 stays live until 130.
        /// </summary>
        public bool HasOffer => _lobbyId != 0 && Time.unscaledTime < _expires;

        private void Update()
        {
            // The lobby service may be registered after this component starts, so lookup is
            // retried each frame until it succeeds; the null check keeps it to a single
            // subscription.
            if (_lobby == null && ServiceLocator.TryGet(out ILobbyService found))
            {
                _lobby = found;
                _lobby.InviteReceived += Offer;
            }

            if (!HasOffer)
            {
                _lobbyId = 0;
                SetShown(false);
                return;
            }

            SetShown(true);

            Keyboard keyboard = Keyboard.current;
            // With no keyboard, or while another UI element holds input focus, the keys are
            // ignored, so typing Y or N into a text field answers nothing; the buttons still work.
            if (keyboard == null || UiInputFocus.IsBlocking())
                return;
            // If Y and N are both pressed in the same frame, Y wins.
            if (keyboard.yKey.wasPressedThisFrame)
                Accept();
            else if (keyboard.nKey.wasPressedThisFrame)
                Decline();
        }

        /// <summary>
        /// The panel sits under the shared canvas, not under this object, so it has to be destroyed
        /// explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (_lobby != null)
                _lobby.InviteReceived -= Offer;
            if (_panel != null)
                Destroy(_panel.gameObject);
        }

        /// <summary>
        /// Update does not run while disabled, so the panel would otherwise stay on screen. The
        /// offer is kept and shows again if re-enabled before it expires.
        /// </summary>
        private void OnDisable()
        {
            SetShown(false);
        }

        /// <summary>
        /// The panel is built lazily on the first show; a hide before any build does nothing.
        /// </summary>
        private void SetShown(bool shown)
        {
            if (shown && _panel == null)
                Build();
            if (_panel == null)
                return;
            if (shown)
            {
                // The text is formatted every frame, so a language change appears on the next
                // frame. It is assigned only when it differs, to avoid setting the same string
                // every frame.
                string text = Loc.T("invite.toast", _from);
                if (_text.text != text)
                    _text.text = text;
            }

            if (_panel.gameObject.activeSelf != shown)
                _panel.gameObject.SetActive(shown);
        }

        private void Build()
        {
            UiCanvas canvas = UiCanvas.GetOrCreate();
            _panel = UiBuilder.Panel(canvas.Layer(UiLayer.Toasts), "InviteToast");
            _panel.GetComponent<UnityEngine.UI.Image>().sprite = UiSkin.HelpBox;
            _panel.gameObject.AddComponent<UnityEngine.UI.LayoutElement>().preferredWidth = Width;
            _text = UiBuilder.Label(_panel, "Text", 22f, TextAlignmentOptions.Center);
            _text.fontStyle = FontStyles.Bold;
            RectTransform row = UiBuilder.Row(_panel, "Buttons");
            row.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>().childForceExpandWidth = true;
            UnityEngine.UI.Button accept = UiBuilder.Button(row, "Accept", Loc.T("invite.accept"), Accept);
            accept.GetComponent<UnityEngine.UI.LayoutElement>().flexibleWidth = 1;
            UiBuilder.Primary(accept);
            UnityEngine.UI.Button decline = UiBuilder.Button(row, "Decline", Loc.T("invite.decline"), Decline);
            decline.GetComponent<UnityEngine.UI.LayoutElement>().flexibleWidth = 1;
            // The panel is registered with the corner container and then hidden until SetShown
            // activates it.
            canvas.Corner(UiCorner.TopRight).Add(_panel, ToastOrder);
            _panel.gameObject.SetActive(false);
        }

        /// <summary>Показать приглашение.</summary>
        public void Offer(string from, ulong lobbyId)
        {
            _from = string.IsNullOrWhiteSpace(from) ? "?" : from;
            _lobbyId = lobbyId;
            // A new offer replaces any pending one and restarts the 30-second window.
            _expires = Time.unscaledTime + Lifetime;
        }

        public void Decline()
        {
            _lobbyId = 0;
        }

        public void Accept()
        {
            // The id is read and cleared first, so a key press and a button click in one frame
            // join at most once.
            ulong id = _lobbyId;
            _lobbyId = 0;
            if (id == 0 || _lobby == null)
                return;
            // While a session is running, it is marked as left and stopped, and the main menu is
            // loaded if it is not already active.
            if (ServiceLocator.TryGet(out INetworkService network) && network.Mode != NetworkMode.Offline)
            {
                LastSessionStore.MarkLeft();
                network.Stop();
                if (SceneManager.GetActiveScene().name != "MainMenu")
                    SceneManager.LoadScene("MainMenu");
            }

            _lobby.Join(id);
        }
    }
}
