using UnityEngine;

namespace MineRex.Cinema
{
    /// <summary>
    /// Единое игровое время фильма: сервер раз в несколько секунд присылает якорь (позицию и момент
    /// её начала), клиент доигрывает текущую минуту сам — плеер видео без кадра не отдаёт позицию,
    /// а править его каждый пакет нельзя (перемотка видимо дёргает картинку).
    /// </summary>
    public static class CinemaClock
    {
        /// <summary> Текущая позиция фильма: якорь, доигранный до текущего момента, но не дальше длительности. </summary>
        public static float Position(float anchorPosition, float secondsSinceAnchor,
                                     bool playing, float length)
        {
            // Negative elapsed time never rewinds the film, and a paused film stays at its anchor.
            // For example, anchor 100 plus 3.5 s with length 102 gives 102.
            var position = playing ? anchorPosition + Mathf.Max(0f, secondsSinceAnchor) : anchorPosition;
            // A length of 0 or less means unknown, so no end clamp is applied.
            if (length > 0f)
            {
                position = Mathf.Min(position, length);
            }
            return Mathf.Max(0f, position);
        }

        /// <summary> Нужно ли перематывать клиентский плеер, когда расхождение перешло предел. </summary>
        public static bool NeedsSeek(float current, float expected, float threshold) =>
            Mathf.Abs(current - expected) > threshold;

        /// <summary> Доля просмотренного 0..1; у фильма без длительности — 0. </summary>
        public static float Progress(float position, float length) =>
            length > 0f ? Mathf.Clamp01(position / length) : 0f;

        /// <summary> Фильм досмотрен: плеер дошёл до конца (с зазором на округления). </summary>
        public static bool IsFinished(float position, float length) =>
            length > 0f && position >= length - 0.05f;
    }
}
