/*
 * Builds menu UI pieces in code: a framed help text, a dimmed caption, a styled single-line text
 * field, and a routine that empties scroll content. The builders create GameObjects under a given
 * parent, add UiBuilder labels and UiSkin sprites, and return the text component that callers fill
 * or read.
 */
using MineRex.Core;
using MineRex.UiKit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MineRex.UI
{
    /// <summary>Små menybyggere.</summary>
    internal static class MenuWidgets
    {
        /// <summary>Hjelpetekstboks med rammebilde (<see cref="UiSkin.HelpBox"/>).</summary>
        public static TextMeshProUGUI Box(Transform parent, string name, string text, Color? color = null)
        {
            // SetParent with worldPositionStays false keeps the new rect's local values instead of
            // compensating for the parent's transform.
            var box = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            box.SetParent(parent, false);
            var image = box.gameObject.AddComponent<Image>();
            image.sprite = UiSkin.HelpBox;
            // Sliced keeps the sprite's border corners unscaled while the box stretches.
            image.type = Image.Type.Sliced;
            // The label is stretched to the box width but keeps its own preferred height, which
            // the box's layout then reports upward.
            var layout = box.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(18, 18, 10, 10);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var label = UiBuilder.Label(box, "Text", 22, TextAlignmentOptions.MidlineLeft);
            label.text = text;
            // A null colour leaves the label's default colour untouched.
            if (color.HasValue)
            {
                label.color = color.Value;
            }
            return label;
        }

        /// <summary>Nedtonet hjelpetekst under en knapp.</summary>
        public static TextMeshProUGUI Caption(Transform parent, string name, string text)
        {
            var label = UiBuilder.Label(parent, name, 20, TextAlignmentOptions.MidlineLeft);
            label.text = text;
            label.color = UiTheme.TextDim;
            // The minimum height keeps an empty or short caption from collapsing in the layout.
            label.gameObject.AddComponent<LayoutElement>().minHeight = 28f;
            return label;
        }

        /// <summary>Tekstfelt på sporbildet (<see cref="UiSkin.Track"/>).</summary>
        public static TMP_InputField Input(Transform parent, string name, int limit, string placeholderText = "")
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = UiSkin.Track;
            image.type = Image.Type.Sliced;
            rect.gameObject.AddComponent<LayoutElement>().minHeight = 50f;

            // RectMask2D on the inset viewport clips text scrolled past the field's edges. The 14
            // and 6 pixel insets keep the text off the frame.
            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            viewport.SetParent(rect, false);
            UiBuilder.Stretch(viewport);
            viewport.offsetMin = new Vector2(14f, 6f);
            viewport.offsetMax = new Vector2(-14f, -6f);

            var text = UiBuilder.Label(viewport, "Text", 28, TextAlignmentOptions.MidlineLeft);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            UiBuilder.Stretch(text.rectTransform);
            var placeholder = UiBuilder.Label(viewport, "Placeholder", 28, TextAlignmentOptions.MidlineLeft);
            placeholder.textWrappingMode = TextWrappingModes.NoWrap;
            placeholder.fontStyle = FontStyles.Italic;
            // The placeholder uses the theme text colour at 40% alpha.
            placeholder.color = new Color(UiTheme.Text.r, UiTheme.Text.g, UiTheme.Text.b, 0.4f);
            placeholder.text = placeholderText;
            UiBuilder.Stretch(placeholder.rectTransform);

            // The input field is added only after the viewport, text and placeholder exist, and is
            // then pointed at each of them.
            var input = rect.gameObject.AddComponent<TMP_InputField>();
            input.targetGraphic = image;
            input.textViewport = viewport;
            input.textComponent = text;
            input.placeholder = placeholder;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.characterLimit = limit;
            input.richText = false;
            input.caretColor = UiTheme.Accent;
            input.caretWidth = 3;
            input.selectionColor = new Color(UiTheme.Accent.r, UiTheme.Accent.g, UiTheme.Accent.b, 0.35f);
            // With Transition None, the frame sprite does not tint on hover or focus.
            input.transition = Selectable.Transition.None;
            return input;
        }

        /// <summary>Fjerner alle barn av en rullevisning.</summary>
        public static void Clear(RectTransform content)
        {
            // Walks from the last child down, because unparenting shrinks the child list and
            // counting up would skip children. Destroy is deferred, so each child is first hidden
            // and detached to leave the layout at once.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                var child = content.GetChild(i);
                child.gameObject.SetActive(false);
                child.SetParent(null, false);
                Object.Destroy(child.gameObject);
            }
        }
    }
}
