using TMPro;
using UnityEngine;

namespace MineRex.UiKit
{
    /// <summary>큰 글자 가운데 배너 — 카운트다운(4→3→2→1→GO!)과 '결과 발표…'에 쓴다. 기본은 감추어 둔다.</summary>
    public sealed class UiBanner : MonoBehaviour
    {
        /// <summary>
        /// Set only by Init; Show before Init has no label to write to.
        /// </summary>
        TextMeshProUGUI _label;

        internal void Init(TextMeshProUGUI label)
        {
            _label = label;
            // Starts hidden, so the banner never flashes on screen before the first Show.
            gameObject.SetActive(false);
        }

        /// <summary>배너가 떠 있는지.</summary>
        public bool IsShown => gameObject.activeSelf;

        /// <summary>지금 적힌 글자 — 카운트다운이 숫자대로 바뀌는지 보려고.</summary>
        public string Text => _label != null ? _label.text : string.Empty;

        /// <summary>글자와 빛깔을 정하고 보인다.</summary>
        public void Show(string text, Color color)
        {
            // Reassigning the same string would still make TextMeshPro rebuild the mesh, so a
            // countdown tick with unchanged text costs nothing.
            if (_label.text != text)
                _label.text = text;
            _label.color = color;
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
        }

        public void Hide()
        {
            if (gameObject.activeSelf)
                gameObject.SetActive(false);
        }
    }
}
