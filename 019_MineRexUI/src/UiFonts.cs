using TMPro;
using UnityEngine;

namespace MineRex.UI
{
    /// <summary>
    /// Шрифт интерфейса с кириллицей (Resources/<see cref="ResourcePath"/>): обход ставит его всем
    /// текстам TMP, а IMGUI получает исходный файл этого шрифта.
    /// </summary>
    public static class UiFonts
    {
        public const string ResourcePath = "Fonts/UiFont-ru";

        /// <summary>Шрифт TMP из ресурсов; null, если его нет.</summary>
        public static TMP_FontAsset Font => Resources.Load<TMP_FontAsset>(ResourcePath);

        /// <summary>Шрифт для GUI.skin: файл, из которого собран шрифт интерфейса.</summary>
        public static Font ImguiFont => Font != null ? Font.sourceFontFile : null;

        /// <summary>Переводит на шрифт интерфейса все тексты TMP, включая скрытые.</summary>
        public static void Sweep()
        {
            var font = Font;
            if (font == null) return;
            foreach (var text in Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (text.font != font) text.font = font;
        }
    }
}
