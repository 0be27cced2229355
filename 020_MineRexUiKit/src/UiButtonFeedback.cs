using MineRex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MineRex.UiKit
{
    /// <summary>
    /// 단추에 더하는 꾸미개 — 누를 때·가리킬 때 소리를 내고, 골라진 단추에 테두리를 두른다.
    ///
    /// 못 쓰는 단추는 글을 흐리게 한다. 상태별 바탕은 붓칠 면의 스프라이트가 맡는다.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiButtonFeedback : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler
    {
        // 누를 때의 소리는 또렷하게, 가리킬 때는 같은 결을 얕게.
        const float ClickVolume = 0.5f;
        const float HoverVolume = 0.2f;

        Button _button;
        TMP_Text _label;
        Outline _outline;
        bool _enabledState;
        /// <summary>
        /// -1 means no sound chosen yet, so any sound may come first.
        /// </summary>
        int _lastClick = -1;          // 누를 때 고른 소리 — 같은 소리가 잇달아 나지 않게.
        int _lastHover = -1;          // 가리킬 때 고른 소리 — 같은 소리가 잇달아 나지 않게.

        public void Configure(Button button, TMP_Text label)
        {
            _button = button;
            _label = label;
            _outline = gameObject.AddComponent<Outline>();
            // The outline stays off until the button is both selected and interactable.
            _outline.effectColor = Core.UiTheme.Accent;
            _outline.effectDistance = new Vector2(2f, -2f);
            _outline.enabled = false;
            // This listener joins onClick after the caller's, so the click sound plays on every
            // press, with or without onClick.
            _button.onClick.AddListener(PlayClick);
            Apply();
        }

        // 누를 때 소리(SfxLibrary.UiClick).
        void PlayClick()
        {
            SfxLibrary library = Sfx.Library;
            if (library != null)
                Sfx.Play2D(Sfx.Pick(library.UiClick, ref _lastClick), ClickVolume);
        }

        // 가리킬 때의 소리(UiHover) — 못 씀 칸은 소리 없이(누를 수 없는 칸이 손짓하지 않도록).
        public void OnPointerEnter(PointerEventData data)
        {
            SfxLibrary library = Sfx.Library;
            // Disabled buttons make no hover sound, so a button that cannot be pressed does not
            // invite a click.
            if (library != null && _button != null && _button.IsInteractable())
                Sfx.Play2D(Sfx.Pick(library.UiHover, ref _lastHover), HoverVolume);
        }

        /// <summary>
        /// Button has no event for interactable changing, so it is checked once per frame and Apply
        /// runs only when the value flips.
        /// </summary>
        void LateUpdate()
        {
            // 누를 수 있는지가 바뀌면 글 빛과 테두리를 다시 맞춘다.
            if (_button != null && _enabledState != _button.IsInteractable())
                Apply();
        }

        void Apply()
        {
            _enabledState = _button.IsInteractable();
            // Disabled caption fades to 0.45 alpha; the disabled sprite handles the background.
            _label.alpha = _enabledState ? 1f : 0.45f;
            // Outline shows only when interactable and the current EventSystem has this exact
            // object selected.
            _outline.enabled = _enabledState
                && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        }

        public void OnSelect(BaseEventData data)
        {
            // OnSelect can come before Configure; Apply needs both the button and the caption.
            if (_button != null)
                Apply();
        }

        public void OnDeselect(BaseEventData data)
        {
            if (_outline != null)
                _outline.enabled = false;
        }

        void OnDisable()
        {
            // A hidden button drops its outline, so it does not reappear with a stale focus ring.
            if (_outline != null)
                _outline.enabled = false;
        }
    }
}
