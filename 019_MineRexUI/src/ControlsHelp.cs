/*
 * Helps the player learn the controls through a timed corner hint and an F1 card. Update watches
 * which PlayerInputReader the ServiceLocator returns. When that changes, it closes any open card
 * and restarts the 30-second hint timer. F1 and Toggle build the card from the static Groups
 * table, asking KeysOf to turn each row into key labels from the "Player" action map. The card is
 * rebuilt on every open, so it always reflects current bindings. DebugPanelsToggle, in the same
 * file, flips the debug panels on F3 unless UiInputFocus is blocking.
 */
using System;
using System.Collections.Generic;
using MineRex.Core;
using MineRex.Player;
using MineRex.UiKit;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MineRex.UI
{
    /// <summary>
    /// Подсказка управления по F1.
    ///
    /// После появления игрока в углу на время показывается короткая подсказка, а F1 открывает карточку
    /// со списком клавиш, собранным из текущих привязок карты действий "Player".
    /// </summary>
    public sealed class ControlsHelp : MonoBehaviour
    {
        /// <summary>
        /// Position in the shared top-left hint corner; it sits before the interaction prompt,
        /// which uses 30.
        /// </summary>
        public const int HintOrder = 0;
        const float  HintSeconds = 30f; // Сколько секунд видна подсказка в углу
        const float  HintWidth   = 340f;
        const float  CardWidth   = 1160f;
        const float  KeysColumnWide   = 172f; // В группе есть строка из нескольких клавиш — колонка шире, иначе ряды прыгнули бы
        const float  KeysColumnNarrow = 104f;
        const float  RowSpacing    = 10f;
        const float  KeySpacing    = 4f;
        const float  ColumnSpacing = 36f;

        /// <summary>
        /// Each entry is a heading localization key plus its rows. A row with a null action shows a
        /// fixed key instead of a binding, and Move lists composite parts.
        /// </summary>
        static readonly (string, Row[])[] Groups =
        {
            ("help.group.move", new[]
            {
                new Row("Move", "key.move", new[] { "up", "left", "down", "right" }),
                new Row("Jump", "key.jump"),
                new Row("Sprint", "key.sprint"),
                new Row("Crouch", "key.crouch"),
                new Row(null, "help.look", key: "help.mouse"),
                new Row("ToggleView", "key.toggle_view"),
            }),
            ("help.group.actions", new[]
            {
                new Row("Interact", "key.interact"),
                new Row("Throw", "key.throw"),
                new Row("Push", "key.push"),
                new Row("Ragdoll", "key.ragdoll"),
                new Row("Emote", "key.emote"),
            }),
            ("help.group.social", new[]
            {
                new Row("PushToTalk", "key.push_to_talk"),
                new Row(null, "help.chat", key: "Enter"),
                new Row(null, "phone.help", key: "Tab"),
                new Row(null, "help.pause", key: "Esc"),
                new Row(null, "help.leave_game", key: "Backspace"),
                new Row(null, "help.debug", key: "F3"),
            }),
        };

        PlayerInputReader _reader;
        /// <summary>
        /// Unscaled-time deadline for the corner hint; 0 means no hint.
        /// </summary>
        float _hintUntil;
        bool  _open;
        UiHint        _hint;
        RectTransform _card;

        /// <summary>Подсказка всё ещё видна.</summary>
        public bool IsHintShown => _hint != null && _hint.IsShown;

        /// <summary>F1-карточка сейчас показана.</summary>
        public bool IsOpen => _open;

        /// <summary>Открывает или закрывает F1-карточку; тот же код вызывается по F1.</summary>
        public void Toggle()
        {
            // Does nothing until a reader with an action asset exists.
            if (_reader == null || _reader.Actions == null) return;
            _open     = !_open;
            _hintUntil = 0f; // Если игрок уже открыл справку, досвечивать подсказку поверх неё незачем
            if (_open) BuildCard();
            else if (_card != null) Destroy(_card.gameObject);
        }

        void Update()
        {
            // The reader may be null. Comparing it with the cached one catches it appearing,
            // disappearing or being replaced.
            ServiceLocator.TryGet(out PlayerInputReader reader);
            if (reader != _reader)
            {
                _reader = reader;
                if (_open) { _open = false; if (_card != null) Destroy(_card.gameObject); }
                // For example, if a reader appears at unscaled time 5 s, the hint lasts until 35
                // s.
                _hintUntil = reader != null ? Time.unscaledTime + HintSeconds : 0f;
            }
            if (_reader != null && Keyboard.current != null && Keyboard.current.f1Key.wasPressedThisFrame) Toggle();

            // The hint shows only while a reader exists, the card is closed and the deadline has
            // not passed.
            bool show = _reader != null && !_open && Time.unscaledTime < _hintUntil;
            if (show && _hint == null) BuildHint();
            if (_hint != null && show != _hint.IsShown)
            {
                // Show or Hide runs only on a state change. The duration passed is the time left:
                // at 10 s with a deadline of 35 s, that is 25 s.
                if (show) _hint.Show(UiHint.AsList(Loc.T("help.hint")), _hintUntil - Time.unscaledTime);
                else _hint.Hide();
            }
        }

        void OnDestroy()
        {
            if (_hint != null) Destroy(_hint.gameObject);
            if (_card != null) Destroy(_card.gameObject);
        }

        void BuildHint()
        {
            var ui = UiCanvas.GetOrCreate();
            _hint = UiBuilder.Hint(ui.Layer(UiLayer.Hud), "ControlsHint", HintWidth);
            // Общий угол с подсказкой взаимодействия: подсказки складываются по порядку,
            // а не наезжают друг на друга
            ui.Corner(UiCorner.TopLeft).Add((RectTransform)_hint.transform, HintOrder);
        }

        void BuildCard()
        {
            var ui = UiCanvas.GetOrCreate();
            _card = UiBuilder.Panel(ui.Layer(UiLayer.Windows), "ControlsHelp");
            _card.GetComponent<Image>().sprite = UiSkin.Card;
            UiBuilder.AnchorCenter(_card, CardWidth);

            var pad = _card.GetComponent<VerticalLayoutGroup>();
            pad.padding = new RectOffset(36, 36, 28, 32);
            pad.spacing = 22f;

            // ---- Заголовок + закрытие
            var header = UiBuilder.Row(_card, "Header");
            var title = UiBuilder.Label(header, "Title", 32f);
            title.text       = Loc.T("help.title");
            title.fontStyle  = FontStyles.Bold;
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            UiBuilder.Keycap(header, "F1");
            var close = UiBuilder.Label(header, "Close", 20f);
            close.text  = Loc.T("help.close");
            close.color = UiTheme.TextDim;

            // ---- Три колонки
            var columns = UiBuilder.Row(_card, "Columns");
            var cl = columns.GetComponent<HorizontalLayoutGroup>();
            cl.spacing = ColumnSpacing;
            cl.childAlignment = TextAnchor.UpperLeft;
            cl.childForceExpandWidth = true;
            // With throwIfNotFound false, a missing map gives null, which KeysOf handles through
            // map?.
            var map = _reader.Actions.FindActionMap("Player", false);
            foreach ((string head, Row[] rows) in Groups)
            {
                var column = UiBuilder.Column(columns, head, RowSpacing);
                column.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

                var heading = UiBuilder.Label(column, "Heading", 20f);
                heading.text       = Loc.T(head).ToUpperInvariant();
                heading.color      = UiTheme.Accent;
                heading.fontStyle  = FontStyles.Bold;
                heading.characterSpacing = 4f;

                // A column in which any row has Parts uses the wide key cell for every row, so the
                // action labels line up.
                float keysWidth = Array.Exists(rows, static r => r.Parts != null) ? KeysColumnWide : KeysColumnNarrow;
                foreach (var row in rows)
                {
                    string[] keys = KeysOf(map, row);
                    // Rows with no keyboard binding are left off the card entirely.
                    if (keys.Length == 0) continue;

                    var line = UiBuilder.Row(column, row.Label);
                    var keyRow = UiBuilder.Row(line, "Keys");
                    keyRow.GetComponent<HorizontalLayoutGroup>().spacing = KeySpacing;
                    var layout = keyRow.gameObject.AddComponent<LayoutElement>();
                    layout.minWidth = keysWidth;
                    layout.preferredWidth = keysWidth;
                    layout.flexibleWidth  = 0f;
                    foreach (string key in keys) UiBuilder.Keycap(keyRow, key);

                    var action = UiBuilder.Label(line, "Action", 20f);
                    action.text = Loc.T(row.Label);
                    action.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                }
            }
        }

        /// <summary>Подписи клавиш строки: фиксированная клавиша или клавиатурные привязки действия из карты.</summary>
        static string[] KeysOf(InputActionMap map, Row row)
        {
            // Fixed keys starting with "help." are localized, while others such as "Enter" are
            // shown as written.
            if (row.Key != null) return new[] { row.Key.StartsWith("help.") ? Loc.T(row.Key) : row.Key };

            var action = map?.FindAction(row.Action, false);
            if (action == null) return Array.Empty<string>();

            // A plain action is searched once with a null part. Move searches four parts and can
            // yield up to four keycaps.
            string[] parts = row.Parts ?? new[] { (string)null };
            var keys = new List<string>(parts.Length);
            foreach (string part in parts)
            {
                int i = KeyRebinder.FindKeyboardBinding(action, part);
                // A negative index means that part has no keyboard binding, so it is skipped.
                if (i < 0) continue;
                keys.Add(KeyNames.Of(action.bindings[i]));
            }
            return keys.ToArray();

        }

        /// <summary>
        /// Action names an entry in the "Player" map and Label is the localization key for the
        /// description text.
        /// </summary>
        readonly struct Row
        {
            public Row(string action, string label, string[] parts = null, string key = null)
            {
                Action = action;
                Label  = label;
                Parts  = parts;
                Key    = key;
            }

            public string Action { get; }
            public string Label  { get; }
            /// <summary>Части составной привязки (например, up/left/down/right), если у действия несколько клавиш.</summary>
            public string[] Parts { get; }
            /// <summary>Фиксированная подпись вместо привязки (например, «мышь»); ключи help.* переводятся.</summary>
            public string Key { get; }

        }
    }

    /// <summary>
    /// F3 переключает отладочные панели, если ввод не занят полем интерфейса.
    /// </summary>
    public sealed class DebugPanelsToggle : MonoBehaviour
    {
        void Update()
        {
            var k = Keyboard.current;
            // F3 is ignored while UiInputFocus reports blocking, for example while the chat is
            // typing.
            if (k != null && k.f3Key.wasPressedThisFrame && !UiInputFocus.IsBlocking()) DebugPanels.Toggle();
        }
    }
}
