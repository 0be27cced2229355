/*
 * Shows a chat overlay and routes keyboard input while the player types. Each frame Update looks
 * up an ITextChat through ServiceLocator. If there is none, it closes the chat and hides the
 * overlay. Otherwise it builds the UI on first use, handles keys, then redraws the history slots.
 * Open and Close are a matched pair: Open acquires UiInputFocus and the typing hold with this
 * component as owner, and Close releases both. The two frame stamps let key handling and
 * OwnsEscape tell whether a press belongs to the chat.
 */
using MineRex.Core;
using MineRex.UiKit;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MineRex.UI
{
    /// <summary>
    /// Небольшой плавающий текстовый чат в левом нижнем углу.
    ///
    /// Enter открывает поле ввода; пока чат открыт, ChatView держит UiInputFocus и режим набора текста,
    /// поэтому нажатия в поле не уходят в управление персонажем. Enter отправляет сообщение, Escape закрывает чат.
    /// </summary>
    public sealed class ChatView : MonoBehaviour
    {
        /// <summary>
        /// Sets both the number of label slots Build creates and the cap on history lines Refresh
        /// draws.
        /// </summary>
        const int   VisibleLines = 8;
        const float Width        = 520f;
        const float InputHeight  = 44f;
        const int   StackOrder   = 100;

        ITextChat  _chat;
        RectTransform _root;      // вертикальная колонка строк и поля ввода снизу-слева
        RectTransform _inputPanel;
        TMP_InputField _field;
        TextMeshProUGUI[] _lines;
        CanvasGroup[]     _groups;

        // Кадры, в которые Return и Escape открывали/закрывали чат: по этим кадрам решается,
        // была ли клавиша "нашей" в текущем кадре
        int _openedFrame = -1;
        /// <summary>
        /// Starting at -10 keeps OwnsEscape false from the first frame, since frameCount minus -10
        /// is always more than 1.
        /// </summary>
        int _closedFrame = -10;

        bool _open;
        public bool IsOpen  // Чат открыт
        {
            get => _open;
        }

        /// <summary>Чат владеет Escape, пока открыт, и ещё один кадр после закрытия, чтобы то же нажатие
        /// не открыло паузу.</summary>
        public bool OwnsEscape => _open || (Time.frameCount - _closedFrame) <= 1;
        public TMP_InputField Field => _field; // Поле ввода чата

        /// <summary>Сколько строк стопки истории реально показано сейчас.</summary>
        public int VisibleLineCount
        {
            get
            {
                // Counts slots that Refresh left active; before Build has run _lines is null and
                // the count is 0.
                int v = 0;
                if (_lines != null) foreach (var l in _lines)
                        if (l != null && l.gameObject.activeSelf) v++;
                return v;
            }
        }

        void Update()
        {
            // Without a chat service, Close runs first so the focus and typing hold taken by Open
            // are handed back, and the overlay is hidden. Build is never reached in this case.
            if (!ServiceLocator.TryGet(out _chat))
            {
                if (_open) Close();
                SetRootShown(false);
                return;
            }
            // The UI is created lazily, on the first frame a chat service exists.
            if (_root == null) Build();

            HandleKeys();
            Refresh();
        }

        void HandleKeys()
        {
            var k = Keyboard.current;
            if (k == null) return;

            // Main Enter and numpad Enter both count as the send/open key.
            bool sendKey = k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame;

            if (_open)
            {
                // Клавиша, которая открыла чат в этом же кадре, не должна отправиться или закрыться
                if (Time.frameCount == _openedFrame) return;

                if (sendKey)
                {
                    // Send runs before Close because Close empties the field. The text goes out
                    // exactly as typed, including an empty string.
                    _chat.Send(_field.text);
                    Close();
                }
                else if (k.escapeKey.wasPressedThisFrame)
                {
                    Close();
                }
                else if (!_field.isFocused && Time.frameCount > _openedFrame + 2)
                {
                    // Некоторый UI/игровой код мог перевести selected GameObject назад — возвращаем в поле
                    FocusField();
                }
            }
            else if (sendKey && !UiInputFocus.IsBlocking())
            {
                // Opening happens only when UiInputFocus.IsBlocking() returns false, so Enter
                // pressed while another holder owns input does not open the chat.
                Open();
            }
        }

        /// <summary>
        /// Clears the previous text, shows the input panel, and takes input focus and the typing
        /// hold in that order, then puts the caret into the field.
        /// </summary>
        void Open()
        {
            _open        = true;
            _openedFrame = Time.frameCount;
            _field.text  = string.Empty;
            _inputPanel.gameObject.SetActive(true); // Поле ввода показано
            UiInputFocus.GetOrCreate().Acquire(this);
            UiInputFocus.HoldTyping(this);
            FocusField();
        }

        void FocusField()
        {
            // Marks the field as selected in the EventSystem before activating it, so navigation
            // and keyboard events go to the field.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(_field.gameObject);
            _field.ActivateInputField();
        }

        void Close()
        {
            _open        = false;
            _closedFrame = Time.frameCount;
            // The _field check lets Close run before Build has created the widgets; the focus
            // release below still happens in that case.
            if (_field != null)
            {
                _field.DeactivateInputField();
                _field.text = string.Empty;
                _inputPanel.gameObject.SetActive(false);
            }

            // Clears the selection only if the chat field still holds it, leaving any selection
            // set by other UI alone.
            if (EventSystem.current != null && _field != null
                && EventSystem.current.currentSelectedGameObject == _field.gameObject)
                EventSystem.current.SetSelectedGameObject(null);

            UiInputFocus.GetOrCreate().Release(this);
            UiInputFocus.ReleaseTyping(this);
        }

        void OnDisable()
        {
            // Disabling the component while open would otherwise keep the focus and typing hold
            // taken by Open.
            if (_open) Close();
        }

        void OnDestroy()
        {
            // The root is parented under the HUD layer rather than under this object, so it must
            // be destroyed explicitly.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        }

        void Refresh()
        {
            // Walks history from newest to oldest and stops at the first line that ChatFade hides.
            // The break skips the shown++ step, so shown counts only drawn lines.
            var history = _chat.History;
            float now = Time.unscaledTime;
            int shown = 0;
            for (int i = history.Count - 1; i >= 0 && shown < VisibleLines; shown++, i--)
            {
                var line = history[i];
                float age = now - line.ReceivedAt;
                if (!ChatFade.IsVisible(age, _open)) break;

                // Fills slots from the bottom up. The newest line goes to slot 7, the next to slot
                // 6, and so on.
                int slot = VisibleLines - 1 - shown; // новые снизу, старые выше
                var t = _lines[slot];
                t.gameObject.SetActive(true);

                string txt = line.Describe();
                // Sets TMP_Text.text only when the text changes.
                if (t.text != txt) t.text = txt; // установка TMP_Text.text даже тем же текстом пересчитывает геометрию
                t.color = line.Kind == ChatKind.Player ? UiTheme.Text : UiTheme.Accent;
                // While closed, a line aged 11 s gets (12 - 11) / 2 = 0.5. At 12 s or older it
                // reaches 0, and past 12 s IsVisible stops the loop. While open, alpha is always
                // 1.
                _groups[slot].alpha = ChatFade.Alpha(age, _open);
            }

            // Hides the upper slots that got no line. With shown = 2, slots 0 to 5 are turned off.
            for (int slot = 0; slot < VisibleLines - shown; slot++) _lines[slot].gameObject.SetActive(false);

            // The overlay stays up while open even with empty history, so the input panel remains
            // reachable.
            SetRootShown(_open || shown > 0);
        }

        void SetRootShown(bool shown)
        {
            // Calls SetActive only when the state actually changes.
            if (_root != null && _root.gameObject.activeSelf != shown) _root.gameObject.SetActive(shown);
        }

        void Build()
        {
            var ui = UiCanvas.GetOrCreate();
            _root = new GameObject("Chat", typeof(RectTransform)).GetComponent<RectTransform>();
            _root.SetParent(ui.Layer(UiLayer.Hud), false);

            // Children are added as Line0–Line7 and then Input, so the input sits at the bottom
            // and Line7 (the newest) sits just above it.
            var v = _root.gameObject.AddComponent<VerticalLayoutGroup>();   // прошлые строки — над текущей, поле ввода внизу
            v.spacing              = 2f;
            v.childAlignment       = TextAnchor.LowerLeft;
            v.childControlWidth    = true;
            v.childControlHeight   = true;
            v.childForceExpandWidth  = true;
            v.childForceExpandHeight = false;

            var layout = _root.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = Width;
            layout.minWidth       = Width;

            _lines  = new TextMeshProUGUI[VisibleLines];
            _groups = new CanvasGroup[VisibleLines];
            for (int i = 0; i < VisibleLines; i++)
            {
                var t = UiBuilder.OverlayLabel(_root, "Line" + i, 22f, TextAlignmentOptions.BottomLeft);
                t.textWrappingMode = TextWrappingModes.Normal;
                t.fontStyle        = FontStyles.Normal;
                _lines[i] = t;
                _groups[i] = t.gameObject.AddComponent<CanvasGroup>();
                t.gameObject.SetActive(false);
            }

            BuildInput();
            // Registers the root in the bottom-left stack at StackOrder. It starts inactive until
            // Refresh finds something to show.
            ui.BottomLeft.Add(_root, StackOrder);
            _root.gameObject.SetActive(false);
        }

        void BuildInput()
        {
            // Builds a sliced-card panel holding a masked viewport, inset 14 px horizontally and 6
            // px vertically. The text and the dimmed italic placeholder are stretched inside the
            // viewport, and a TMP_InputField is wired to them.
            _inputPanel = new GameObject("Input", typeof(RectTransform)).GetComponent<RectTransform>();
            _inputPanel.SetParent(_root, false);
            var bg = _inputPanel.gameObject.AddComponent<Image>();
            bg.sprite = UiSkin.Card;
            bg.type   = Image.Type.Sliced;
            var layout = _inputPanel.gameObject.AddComponent<LayoutElement>();
            layout.minHeight = InputHeight;

            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            viewport.SetParent(_inputPanel, false);
            UiBuilder.Stretch(viewport);
            viewport.offsetMin = new Vector2(14f, 6f);
            viewport.offsetMax = new Vector2(-14f, -6f);

            var text = UiBuilder.Label(viewport, "Text", 22f, TextAlignmentOptions.MidlineLeft);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            UiBuilder.Stretch(text.rectTransform);

            var placeholder = UiBuilder.Label(viewport, "Placeholder", 22f, TextAlignmentOptions.MidlineLeft);
            placeholder.textWrappingMode = TextWrappingModes.NoWrap;
            placeholder.fontStyle = FontStyles.Italic;
            placeholder.color     = new Color(UiTheme.Text.r, UiTheme.Text.g, UiTheme.Text.b, 0.45f);
            placeholder.text      = Loc.T("chat.placeholder");
            UiBuilder.Stretch(placeholder.rectTransform);

            _field = _inputPanel.gameObject.AddComponent<TMP_InputField>();
            _field.targetGraphic   = bg;
            _field.textViewport    = viewport;
            _field.textComponent   = text;
            _field.placeholder     = placeholder;
            _field.lineType        = TMP_InputField.LineType.SingleLine;
            // Caps input at 200 characters. With rich text off, typed tags appear as literal text.
            _field.characterLimit  = 200;
            _field.richText        = false;
            _field.caretColor      = UiTheme.Accent;
            _field.caretWidth      = 3;
            _field.selectionColor  = new Color(UiTheme.Accent.r, UiTheme.Accent.g, UiTheme.Accent.b, 0.35f);
            _field.transition      = Selectable.Transition.None;

            _inputPanel.gameObject.SetActive(false);
        }
    }
}
