using MineRex.Interaction;
using MineRex.Player;
using MineRex.UiKit;
using TMPro;
using UnityEngine;

namespace MineRex.UI
{
    /// <summary>
    /// Подсказка взаимодействия показывается как UiHint из пакета UiKit: клавиша и текст действия для объекта
    /// в фокусе, либо причина, по которой он сейчас недоступен. Подсказка стоит в общем углу подсказок.
    /// Если старая ссылка _root задана в сцене, плашку сцены мы оставляем скрытой.
    /// </summary>
    public sealed class InteractionPromptView : MonoBehaviour
    {
        /// <summary>
        /// Order 30 places this prompt after the controls hint in the shared top-left corner.
        /// </summary>
        public const int HintOrder = 30;
        const float HintWidth = 420f;

        [SerializeField] Interactor _interactor;
        [SerializeField] PlayerInputReader _input;
        [SerializeField] TMP_Text _label;
        [Tooltip("Старая плашка сцены — теперь всегда скрыта")]
        [SerializeField] GameObject _root;

        UiHint _hint;

        /// <summary>
        /// Refreshing every LateUpdate picks up binding or availability changes that raise no
        /// FocusChanged event.
        /// </summary>
        void LateUpdate() => Show(_interactor != null ? _interactor.Current : null);

        /// <summary>Подсказка взаимодействия; null, пока не создана.</summary>
        public UiHint Hint { get => _hint; }

        void OnEnable()
        {
            if (_interactor == null)
            {
                Debug.LogError("InteractionPromptView: не задан Interactor.", this);
                // Disabling here means OnDisable runs with a null interactor, which its own null
                // check handles.
                enabled = false;
                return;
            }
            if (_root != null) _root.SetActive(false);
            _interactor.FocusChanged += Show;
            Show(_interactor.Current);
        }

        void OnDisable()
        {
            if (_interactor != null) _interactor.FocusChanged -= Show;
            if (_hint != null) _hint.Hide();
        }

        void OnDestroy()
        {
            if (_hint != null) Destroy(_hint.gameObject);
        }

        void Show(IInteractable target)
        {
            if (target == null)
            {
                if (_hint != null) _hint.Hide();
                return;
            }

            // The hint is created on the first target in focus, so Hint stays null until then.
            if (_hint == null)
            {
                var ui = UiCanvas.GetOrCreate();
                _hint = UiBuilder.Hint(ui.Layer(UiLayer.Hud), "InteractionPrompt", HintWidth);
                ui.Corner(UiCorner.TopLeft).Add((RectTransform)_hint.transform, HintOrder);
            }

            string key  = _input != null ? _input.GetBindingLabel("Interact") : string.Empty;
            string text = _interactor.CurrentAvailable
                ? UiSkin.Key(key) + " — " + target.Prompt
                : _interactor.CurrentUnavailableReason;
            // Маркеры клавиш в тексте заменяются подписями текущих привязок
            text = KeyNames.Expand(text, _input != null ? _input.Actions : null);

            // Show is skipped when the text is unchanged, since this runs every frame; zero is
            // passed as the duration.
            if (!_hint.IsShown || _hint.Text != text) _hint.Show(text, 0f);
        }
    }
}
