using MineRex.Core;
using TMPro;
using UnityEngine;

namespace MineRex.World
{
    /// <summary>
    /// Подпись на сцене по ключу .lang: строка мира следует за сменой языка.
    /// </summary>
    [RequireComponent(typeof(TMP_Text))]
    public sealed class LocalizedText : MonoBehaviour
    {
        [Tooltip("Ключ строки в StreamingAssets/Localization/<язык>.lang")]
        [SerializeField]
        private string _key = string.Empty;

        public string Key => _key;

        /// <summary>Перевесить надпись на другую строку, чтобы сразу обновиться.</summary>
        public void SetKey(string key)
        {
            _key = key;
            Refresh();
        }

        private void OnEnable()
        {
            // Subscribed only while enabled, so disabled labels skip language changes and catch up
            // in OnEnable.
            Loc.Changed += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            Loc.Changed -= Refresh;
        }

        private void Refresh()
        {
            // An empty key leaves the text as authored; TryGetComponent allows a call while the
            // text component is missing.
            if (string.IsNullOrEmpty(_key) || !TryGetComponent(out TMP_Text text))
            {
                return;
            }

            text.text = Loc.T(_key);
        }
    }
}
