using System;
using TMPro;
using UnityEngine;

namespace MineRex.UiKit
{
    /// <summary>
    /// A line of words that may have a time limit. Gone on its own at the
    /// end, and faded through the last moments rather than snapping off.
    /// </summary>
    public sealed class UiHint : MonoBehaviour
    {
        private const float FadeSeconds = 0.4f;

        private TextMeshProUGUI _label;
        private CanvasGroup _group;
        private float _hideAt = float.PositiveInfinity;

        internal void Init(TextMeshProUGUI label, CanvasGroup group)
        {
            _label = label;
            _group = group;
            gameObject.SetActive(false);
        }

        public void SetStyle(float fontSize, bool bold)
        {
            _label.fontSize = fontSize;
            _label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
        }

        public void Center() => _label.alignment = TextAlignmentOptions.Top;

        public bool IsShown => gameObject.activeSelf;
        public string Text => _label.text;

        /// <summary>0 keeps it until Hide.</summary>
        public void Show(string text, float seconds = 0f)
        {
            if (_label.text != text) _label.text = text;
            // Unscaled time, so hints still expire while the game is paused or slowed.
            _hideAt = seconds > 0f ? Time.unscaledTime + seconds : float.PositiveInfinity;
            // Resets any fade left over from a previous timed showing.
            _group.alpha = 1f;
            gameObject.SetActive(true);
        }

        public void Hide() => gameObject.SetActive(false);

        /// <summary>Splits a " · " separated prompt into one row per line and
        /// marks the part before " — " or " - " in each row as a key.</summary>
        public static string AsList(string text)
        {
            string[] rows = text.Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < rows.Length; i++)
            {
                int sep = rows[i].IndexOf(" — ", StringComparison.Ordinal);
                if (sep < 0) sep = rows[i].IndexOf(" - ", StringComparison.Ordinal);
                // Requires sep > 0, so a row beginning with a dash gets no key markup.
                if (sep > 0)
                    rows[i] = UiSkin.Key(rows[i].Substring(0, sep)) + rows[i].Substring(sep);
            }
            return string.Join("\n", rows);
        }

        private void Update()
        {
            // With no limit this is infinity, so the hint never fades or hides.
            float left = _hideAt - Time.unscaledTime;
            if (left <= 0f)
            {
                Hide();
                return;
            }
            // Linear fade over the final 0.4 seconds; e.g. 0.1 seconds left gives alpha 0.25.
            if (left < FadeSeconds) _group.alpha = left / FadeSeconds;
        }
    }
}
