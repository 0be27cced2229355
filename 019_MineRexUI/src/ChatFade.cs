namespace MineRex.UI
{
    /// <summary>Видимость и прозрачность строк истории чата в зависимости от их возраста.</summary>
    public static class ChatFade
    {
        public const float FadeSeconds = 12f;
        public const float FadeTail    = 2f;

        /// <summary>Открытый чат показывает всё; закрытый гасит строку за FadeTail секунд до FadeSeconds.</summary>
        public static float Alpha(float age, bool open)
        {
            // Closed chat keeps full alpha until age 10 s, then fades linearly to zero at 12 s;
            // e.g. age 11 gives (12-11)/2 = 0.5.
            if (!open) return UnityEngine.Mathf.Clamp01((FadeSeconds - age) / FadeTail);
            return 1f;
        }

        /// <summary>
        /// Lines exactly FadeSeconds old still count as visible; the alpha there is already zero.
        /// </summary>
        public static bool IsVisible(float age, bool open) => open || age <= FadeSeconds;
    }
}
