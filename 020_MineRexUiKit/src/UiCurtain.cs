/*
 * Full-screen blackout with one text line: Init stores its label and group and hides it, then Show
 * sets text and opacity and Hide deactivates it.
 */
using TMPro;
using UnityEngine;

namespace MineRex.UiKit
{
    /// <summary>
    /// The blackout with a line of text. It is shown and hidden, never
    /// rebuilt.
    /// </summary>
    public sealed class UiCurtain : MonoBehaviour
    {
        private TextMeshProUGUI _label;
        private CanvasGroup _group;

        internal void Init(TextMeshProUGUI label, CanvasGroup group)
        {
            _label = label;
            _group = group;
            gameObject.SetActive(false);
        }

        public bool IsShown => gameObject.activeSelf;
        public string Text => _label != null ? _label.text : string.Empty;
        public float Alpha => _group != null ? _group.alpha : 0f;

        public void Show(string text, float alpha)
        {
            // Unchanged text is not reassigned, so repeated Show calls with the same line leave
            // the label alone.
            if (_label.text != text) _label.text = text;
            // 1.5 becomes 1 and -0.2 becomes 0.
            _group.alpha = Mathf.Clamp01(alpha);
            if (!gameObject.activeSelf) gameObject.SetActive(true);
        }

        public void Hide()
        {
            if (gameObject.activeSelf) gameObject.SetActive(false);
        }
    }
}
